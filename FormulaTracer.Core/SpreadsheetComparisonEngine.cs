/*
 * Compares two grids of the same size cell by cell and reports the differences as rectangular
 * blocks. Each row is first scanned into horizontal runs of differing cells, where the left cells
 * share one pattern and the right cells share another. Runs are then merged downwards when the
 * next row has a run with the same start column, width and pattern keys. The compare mode decides
 * whether values alone, or formula text and constants, decide what differs, and a tolerance can
 * loosen numeric value tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FormulaTracer.Core
{
    /// <summary>
    /// Null formula or display text becomes empty, and a cell counts as a formula only when its
    /// R1C1 text starts with "=".
    /// </summary>
    public sealed class SpreadsheetCell
    {
        public SpreadsheetCell(string formulaR1C1, string displayContent, object value)
        {
            FormulaR1C1 = formulaR1C1 ?? string.Empty;
            DisplayContent = displayContent ?? string.Empty;
            Value = value;
        }

        public string FormulaR1C1 { get; }
        public string DisplayContent { get; }
        public object Value { get; }
        public bool IsFormula
        {
            get { return FormulaR1C1.StartsWith("=", StringComparison.Ordinal); }
        }
    }

    /// <summary>
    /// Block of differing cells starting at Row and Column. Left and Right are the cells at its
    /// top-left corner, whose patterns every cell in the block shares as tested by Compare.
    /// RowCount grows while Compare merges rows. CellCount uses checked arithmetic, so an
    /// overflowing product throws OverflowException.
    /// </summary>
    public sealed class SpreadsheetDifference
    {
        internal SpreadsheetDifference(
            int row,
            int column,
            int rowCount,
            int columnCount,
            SpreadsheetCell left,
            SpreadsheetCell right)
        {
            Row = row;
            Column = column;
            RowCount = rowCount;
            ColumnCount = columnCount;
            Left = left;
            Right = right;
        }

        public int Row { get; }
        public int Column { get; }
        public int RowCount { get; internal set; }
        public int ColumnCount { get; }
        public int CellCount { get { return checked(RowCount * ColumnCount); } }
        public SpreadsheetCell Left { get; }
        public SpreadsheetCell Right { get; }
    }

    public static class SpreadsheetComparisonEngine
    {
        /// <summary>
        /// Throws when either grid is null, the shapes differ, or the tolerance is negative, NaN or
        /// infinite. The stop callback is polled every 16 rows and at column positions that are
        /// multiples of 2048.
        /// </summary>
        public static IReadOnlyList<SpreadsheetDifference> Compare(
            SpreadsheetCell[,] left,
            SpreadsheetCell[,] right,
            SpreadsheetCompareMode mode,
            bool ignoreInputs,
            double valueTolerance,
            Func<bool> stopRequested = null)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");
            var rows = left.GetLength(0);
            var columns = left.GetLength(1);
            if (right.GetLength(0) != rows || right.GetLength(1) != columns)
            {
                throw new ArgumentException("Comparison grids must have identical dimensions.");
            }
            if (valueTolerance < 0 || double.IsNaN(valueTolerance) || double.IsInfinity(valueTolerance))
            {
                throw new ArgumentOutOfRangeException("valueTolerance");
            }

            var intervals = new List<SpreadsheetDifference>();
            for (var row = 0; row < rows; row++)
            {
                if ((row & 15) == 0 && stopRequested != null && stopRequested()) throw new OperationCanceledException();
                var column = 0;
                while (column < columns)
                {
                    if ((column & 2047) == 0 && stopRequested != null && stopRequested()) throw new OperationCanceledException();
                    var first = Safe(left[row, column]);
                    var second = Safe(right[row, column]);
                    if (!Different(first, second, mode, ignoreInputs, valueTolerance))
                    {
                        column++;
                        continue;
                    }

                    // A run grows while the next cell still differs and its left and right cells
                    // match the run's first left and right cells under SamePattern.
                    var start = column++;
                    while (column < columns)
                    {
                        var candidateFirst = Safe(left[row, column]);
                        var candidateSecond = Safe(right[row, column]);
                        if (!Different(candidateFirst, candidateSecond, mode, ignoreInputs, valueTolerance) ||
                            !SamePattern(first, candidateFirst, mode, valueTolerance) ||
                            !SamePattern(second, candidateSecond, mode, valueTolerance))
                        {
                            break;
                        }
                        column++;
                    }
                    intervals.Add(new SpreadsheetDifference(row, start, 1, column - start, first, second));
                }
            }

            var result = new List<SpreadsheetDifference>();
            var activeByShape = new Dictionary<string, SpreadsheetDifference>(StringComparer.Ordinal);
            foreach (var interval in intervals)
            {
                var leftKey = PatternKey(interval.Left, mode);
                var rightKey = PatternKey(interval.Right, mode);
                // The key joins start column, width and both pattern keys. The left key's length
                // is included so different left/right splits of the same joined text cannot
                // collide.
                var key = interval.Column.ToString(CultureInfo.InvariantCulture) + ":" +
                    interval.ColumnCount.ToString(CultureInfo.InvariantCulture) + ":" +
                    leftKey.Length.ToString(CultureInfo.InvariantCulture) + ":" +
                    leftKey + rightKey;
                SpreadsheetDifference active;
                // Runs arrive in row order, so a run extends the stored block only when that block
                // ends on the row just above. Example: matching runs on rows 2, 3 and 4 become one
                // block with Row 2 and RowCount 3. A matching run on row 6 after a gap at row 5
                // starts a new block that replaces the stored one. Keys are exact text, so the
                // tolerance plays no part in this merging.
                if (activeByShape.TryGetValue(key, out active) && active.Row + active.RowCount == interval.Row)
                {
                    // The block already in result is updated in place, so no new entry is added.
                    active.RowCount++;
                    continue;
                }
                activeByShape[key] = interval;
                result.Add(interval);
            }

            return result;
        }

        /// <summary>
        /// Values mode compares only values, using the tolerance. Any other mode looks at formulas.
        /// Two constants count as equal when ignoreInputs is set, and a formula against a constant
        /// always differs. Two formulas compare their R1C1 text ignoring case, and two constants
        /// compare values exactly.
        /// </summary>
        private static bool Different(
            SpreadsheetCell left,
            SpreadsheetCell right,
            SpreadsheetCompareMode mode,
            bool ignoreInputs,
            double tolerance)
        {
            if (mode == SpreadsheetCompareMode.Values)
            {
                return !ValuesEqual(left.Value, right.Value, tolerance);
            }
            if (ignoreInputs && !left.IsFormula && !right.IsFormula) return false;
            if (left.IsFormula != right.IsFormula) return true;
            if (left.IsFormula)
            {
                return !string.Equals(left.FormulaR1C1, right.FormulaR1C1, StringComparison.OrdinalIgnoreCase);
            }
            return !ValuesEqual(left.Value, right.Value, 0);
        }

        /// <summary>
        /// Formulas mode needs the same kind of cell, then the same formula text or exactly the
        /// same constant; other modes compare values with the tolerance.
        /// </summary>
        private static bool SamePattern(
            SpreadsheetCell first,
            SpreadsheetCell second,
            SpreadsheetCompareMode mode,
            double tolerance)
        {
            if (mode == SpreadsheetCompareMode.Formulas)
            {
                if (first.IsFormula != second.IsFormula) return false;
                if (!first.IsFormula) return ValuesEqual(first.Value, second.Value, 0);
                return string.Equals(first.FormulaR1C1, second.FormulaR1C1, StringComparison.OrdinalIgnoreCase);
            }
            return ValuesEqual(first.Value, second.Value, tolerance);
        }

        /// <summary>
        /// Dates key by their OLE Automation serial, matching how ValuesEqual treats them; null and
        /// DBNull share "N:".
        /// </summary>
        private static string PatternKey(SpreadsheetCell cell, SpreadsheetCompareMode mode)
        {
            if (mode == SpreadsheetCompareMode.Formulas && cell.IsFormula)
            {
                return "F:" + cell.FormulaR1C1.ToUpperInvariant();
            }
            var value = cell.Value;
            if (value == null || value is DBNull) return "N:";
            if (value is DateTime date)
            {
                return "D:" + date.ToOADate().ToString("R", CultureInfo.InvariantCulture);
            }
            return "V:" + value.GetType().FullName + ":" +
                Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null and DBNull equal each other, and DateTime values become OLE Automation serial
        /// numbers first. With a positive tolerance two numbers compare as doubles, so 1.004 and
        /// 1.0 are equal at 0.01. Otherwise boxed Equals decides, so the int 1 and the double 1.0
        /// differ.
        /// </summary>
        private static bool ValuesEqual(object left, object right, double tolerance)
        {
            if (left == null || left is DBNull)
            {
                return right == null || right is DBNull;
            }
            if (right == null || right is DBNull) return false;
            var leftValue = left is DateTime ? ((DateTime)left).ToOADate() : left;
            var rightValue = right is DateTime ? ((DateTime)right).ToOADate() : right;
            if (tolerance > 0 && IsNumber(leftValue) && IsNumber(rightValue))
            {
                return Math.Abs(Convert.ToDouble(leftValue, CultureInfo.InvariantCulture) -
                    Convert.ToDouble(rightValue, CultureInfo.InvariantCulture)) <= tolerance;
            }
            return leftValue.Equals(rightValue);
        }

        /// <summary>
        /// Counts the integer types, single, double and decimal; char and bool are excluded.
        /// </summary>
        private static bool IsNumber(object value)
        {
            if (value == null || value is bool) return false;
            var code = Type.GetTypeCode(value.GetType());
            return code >= TypeCode.SByte && code <= TypeCode.Decimal;
        }

        /// <summary>
        /// Missing cells behave as blank constants.
        /// </summary>
        private static SpreadsheetCell Safe(SpreadsheetCell cell)
        {
            return cell ?? new SpreadsheetCell(string.Empty, string.Empty, null);
        }
    }
}
