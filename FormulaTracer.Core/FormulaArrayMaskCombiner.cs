/*
 * Turns formula results into zero-based two-dimensional grids, turns grids of booleans or 0/1
 * numbers into boolean masks, and combines masks cell by cell with a logical AND. In that AND, a
 * mask of one row or one column is repeated across a larger target shape. NormalizeValues output
 * can feed TryConvertValuesToMask, whose masks can be flipped by Negate and sized with
 * TryGetBroadcastSize before TryCombine merges them. The normalizing, converting, sizing and
 * combining methods reject grids above MaximumCellCount cells, computing the cell count in long
 * arithmetic so large row and column counts cannot wrap around before the check.
 */
using System;
using System.Collections.Generic;

namespace FormulaTracer.Core
{
    public static class FormulaArrayMaskCombiner
    {
        /// <summary>
        /// Cell cap of 10,000,000 checked by the normalizing, converting, sizing and combining
        /// methods.
        /// </summary>
        public const int MaximumCellCount = 10000000;

        /// <summary>
        /// A non-array is wrapped as a 1×1 grid. An empty array, an array over the cap, or one of
        /// rank above 2 gives null. Both array paths re-base the source's lower bounds to zero.
        /// </summary>
        public static object[,] NormalizeValues(
            object value,
            int vectorRows = 1,
            int vectorColumns = 0)
        {
            var array = value as Array;
            if (array == null)
            {
                return new object[,] { { value } };
            }

            if (array.Length == 0 || array.LongLength > MaximumCellCount)
            {
                return null;
            }

            // A one-dimensional array is laid out row by row as vectorRows × columns, and the
            // shape must be a single row or a single column whose cell count equals the array
            // length. Example: 4 items with vectorRows 4 and vectorColumns 1 give a 4×1 grid, and
            // item 2 lands at [2, 0]; with the defaults (1, 0) the same items form a 1×4 row.
            if (array.Rank == 1)
            {
                // Zero for vectorColumns means the array length, which only passes the shape check
                // when vectorRows is 1.
                var columns = vectorColumns == 0 ? array.Length : vectorColumns;
                if (vectorRows <= 0 || columns <= 0 ||
                    (vectorRows != 1 && columns != 1) ||
                    (long)vectorRows * columns != array.Length)
                {
                    return null;
                }

                var fixedVector = new object[vectorRows, columns];
                // Reads from the array's own first index so arrays not based at zero still copy in
                // order.
                var firstVectorIndex = array.GetLowerBound(0);
                for (var index = 0; index < array.Length; index++)
                {
                    fixedVector[index / columns, index % columns] =
                        array.GetValue(firstVectorIndex + index);
                }

                return fixedVector;
            }

            if (array.Rank != 2)
            {
                return null;
            }

            var rows = array.GetLength(0);
            var columnsCount = array.GetLength(1);
            var values = new object[rows, columnsCount];
            var firstRow = array.GetLowerBound(0);
            var firstColumn = array.GetLowerBound(1);

            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columnsCount; column++)
                {
                    values[row, column] = array.GetValue(firstRow + row, firstColumn + column);
                }
            }

            return values;
        }

        /// <summary>
        /// A combined cell is true only when every mask is true at its matching position; a mask
        /// with one row or one column supplies that single row or column for all target rows or
        /// columns. Example: target 3×2 with masks A (3×1) and B (1×2) gives combined[2, 1] = A[2,
        /// 0] &amp;&amp; B[0, 1]. Fails with combined null on a null or empty list, a non-positive
        /// or oversize target, or any mask that neither matches nor has extent 1 in a dimension.
        /// </summary>
        public static bool TryCombine(
            IReadOnlyList<bool[,]> masks,
            int targetRows,
            int targetColumns,
            out bool[,] combined)
        {
            combined = null;
            var cells = (long)targetRows * targetColumns;
            if (masks == null || masks.Count == 0 || targetRows <= 0 ||
                targetColumns <= 0 || cells > MaximumCellCount)
            {
                return false;
            }

            // Every mask is checked before the result array is allocated.
            foreach (var mask in masks)
            {
                if (!CanBroadcast(mask, targetRows, targetColumns))
                {
                    return false;
                }
            }

            combined = new bool[targetRows, targetColumns];
            for (var row = 0; row < targetRows; row++)
            {
                for (var column = 0; column < targetColumns; column++)
                {
                    var matched = true;
                    foreach (var mask in masks)
                    {
                        var sourceRow = mask.GetLength(0) == 1 ? 0 : row;
                        var sourceColumn = mask.GetLength(1) == 1 ? 0 : column;
                        if (!mask[sourceRow, sourceColumn])
                        {
                            matched = false;
                            // The first false mask settles the cell; later masks are not read.
                            break;
                        }
                    }

                    combined[row, column] = matched;
                }
            }

            return true;
        }

        /// <summary>
        /// Each dimension pair must be equal or contain a 1, which takes the other's size: 1×5 with
        /// 4×1 gives 4×5, while 3×2 with 2×2 fails on rows. Non-positive sizes fail. On a dimension
        /// failure both outs are reset to 0; when only the product exceeds the cap the method
        /// returns false with rows and columns still set.
        /// </summary>
        public static bool TryGetBroadcastSize(
            int leftRows,
            int leftColumns,
            int rightRows,
            int rightColumns,
            out int rows,
            out int columns)
        {
            rows = 0;
            columns = 0;
            if (!TryGetBroadcastDimension(leftRows, rightRows, out rows) ||
                !TryGetBroadcastDimension(leftColumns, rightColumns, out columns))
            {
                rows = 0;
                columns = 0;
                return false;
            }

            return (long)rows * columns <= MaximumCellCount;
        }

        /// <summary>
        /// Builds a zero-based mask from a grid of any lower bounds. A single cell that is not a
        /// boolean or a number equal to 0 or 1 fails the whole conversion and leaves mask null.
        /// </summary>
        public static bool TryConvertValuesToMask(object[,] values, out bool[,] mask)
        {
            mask = null;
            if (values == null)
            {
                return false;
            }

            var rows = values.GetLength(0);
            var columns = values.GetLength(1);
            if (rows <= 0 || columns <= 0 || (long)rows * columns > MaximumCellCount)
            {
                return false;
            }

            var firstRow = values.GetLowerBound(0);
            var firstColumn = values.GetLowerBound(1);
            var converted = new bool[rows, columns];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    if (!TryConvertBoolean(
                            values[firstRow + row, firstColumn + column],
                            out converted[row, column]))
                    {
                        return false;
                    }
                }
            }

            mask = converted;
            return true;
        }

        /// <summary>
        /// Returns a new inverted array and leaves the source unchanged; null passes through as
        /// null.
        /// </summary>
        public static bool[,] Negate(bool[,] source)
        {
            if (source == null)
            {
                return null;
            }

            var rows = source.GetLength(0);
            var columns = source.GetLength(1);
            var result = new bool[rows, columns];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    result[row, column] = !source[row, column];
                }
            }

            return result;
        }

        /// <summary>
        /// A null mask cannot broadcast, so TryCombine returns false for it instead of indexing
        /// into it.
        /// </summary>
        private static bool CanBroadcast(
            bool[,] mask,
            int targetRows,
            int targetColumns)
        {
            if (mask == null)
            {
                return false;
            }

            var rows = mask.GetLength(0);
            var columns = mask.GetLength(1);
            return (rows == targetRows || rows == 1) &&
                (columns == targetColumns || columns == 1);
        }

        /// <summary>
        /// One-dimension rule used by TryGetBroadcastSize: sizes must be positive, and equal sizes
        /// or a size of 1 decide the result.
        /// </summary>
        private static bool TryGetBroadcastDimension(
            int left,
            int right,
            out int result)
        {
            if (left <= 0 || right <= 0)
            {
                result = 0;
                return false;
            }

            if (left == right)
            {
                result = left;
                return true;
            }

            if (left == 1)
            {
                result = right;
                return true;
            }

            if (right == 1)
            {
                result = left;
                return true;
            }

            result = 0;
            return false;
        }

        /// <summary>
        /// Only booleans and the built-in numeric types convert, and numbers only when exactly 0 or
        /// 1: 1.0 gives true and 0 gives false, while 2 or 0.5 fail. Text, including text such as
        /// "TRUE", always fails.
        /// </summary>
        private static bool TryConvertBoolean(object value, out bool result)
        {
            if (value is bool)
            {
                result = (bool)value;
                return true;
            }

            if (value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong ||
                value is float || value is double || value is decimal)
            {
                double number;
                try
                {
                    number = Convert.ToDouble(value);
                }
                catch (Exception)
                {
                    result = false;
                    return false;
                }

                if (number == 0.0 || number == 1.0)
                {
                    result = number == 1.0;
                    return true;
                }
            }

            result = false;
            return false;
        }
    }
}
