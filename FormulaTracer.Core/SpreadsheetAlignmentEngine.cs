/*
 * Works out which rows and columns must be inserted into one of two grids so that matching lines
 * line up, reporting each as an insert position, source start and count, columns first. Each line
 * is reduced to a short signature of its first non-empty cells, with formula references masked so
 * copied formulas still match, and trailing empty lines are dropped. A bounded Myers edit-distance
 * search finds matched line pairs, and the unequal gaps between consecutive matches become the
 * reported insertions. The stop callback is polled during signature building, the search and
 * between axes, and cancellation surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FormulaTracer.Core
{
    /// <summary>
    /// One block of lines to insert. InsertSide names the grid that receives them and
    /// InsertBeforeIndex is a position in that grid. SourceStartIndex and Count give the lines to
    /// copy from the other grid. Indices refer to the grids as passed in, since AnalyzeAxis never
    /// shifts them for earlier blocks.
    /// </summary>
    public sealed class SpreadsheetAlignmentDifference
    {
        internal SpreadsheetAlignmentDifference(
            SpreadsheetAlignmentAxis axis,
            SpreadsheetAlignmentInsertSide insertSide,
            int insertBeforeIndex,
            int sourceStartIndex,
            int count)
        {
            Axis = axis;
            InsertSide = insertSide;
            InsertBeforeIndex = insertBeforeIndex;
            SourceStartIndex = sourceStartIndex;
            Count = count;
        }

        public SpreadsheetAlignmentAxis Axis { get; }
        public SpreadsheetAlignmentInsertSide InsertSide { get; }
        public int InsertBeforeIndex { get; }
        public int SourceStartIndex { get; }
        public int Count { get; }
    }

    public static class SpreadsheetAlignmentEngine
    {
        /// <summary>
        /// A signature keeps at most 3 non-empty cells, found within the first 50 cells of the
        /// line.
        /// </summary>
        private const int SignatureDepth = 3;
        private const int SignatureBreadth = 50;

        /// <summary>
        /// Signature of one row or column; empty means no non-empty cell was found in the scanned
        /// range.
        /// </summary>
        private sealed class LineSignature
        {
            private readonly string[] _items;

            internal LineSignature(string[] items)
            {
                _items = items ?? new string[0];
            }

            internal bool IsEmpty { get { return _items.Length == 0; } }

            /// <summary>
            /// Two empty signatures match each other and nothing else. Non-empty ones match when
            /// all items are equal ignoring case, or when any text label of one also appears in the
            /// other. This lets a row whose heading text survives still match after its numbers
            /// change.
            /// </summary>
            internal bool Matches(LineSignature other)
            {
                if (other == null) return false;
                if (IsEmpty || other.IsEmpty) return IsEmpty && other.IsEmpty;
                if (_items.SequenceEqual(other._items, StringComparer.OrdinalIgnoreCase)) return true;

                return _items.Where(IsLabel)
                    .Any(item => other._items.Any(candidate =>
                        string.Equals(item, candidate, StringComparison.OrdinalIgnoreCase)));
            }

            /// <summary>
            /// A label is a text item with at least four characters after the "T:" prefix, so short
            /// text such as "ID" never links two lines on its own.
            /// </summary>
            private static bool IsLabel(string value)
            {
                return value != null && value.StartsWith("T:", StringComparison.Ordinal) &&
                    value.Length > 5;
            }
        }

        /// <summary>
        /// Columns are analyzed before rows, and the result keeps that order. maximumDistance caps
        /// the inserted plus deleted lines the search may use on one axis. An axis needing more
        /// reports no insertions rather than failing.
        /// </summary>
        public static IReadOnlyList<SpreadsheetAlignmentDifference> Analyze(
            SpreadsheetCell[,] left,
            SpreadsheetCell[,] right,
            int maximumDistance = 2000,
            Func<bool> stopRequested = null)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");
            if (maximumDistance < 1) throw new ArgumentOutOfRangeException("maximumDistance");

            var result = new List<SpreadsheetAlignmentDifference>();
            result.AddRange(AnalyzeAxis(
                left,
                right,
                SpreadsheetAlignmentAxis.Columns,
                maximumDistance,
                stopRequested));
            if (stopRequested != null && stopRequested()) throw new OperationCanceledException();
            result.AddRange(AnalyzeAxis(
                left,
                right,
                SpreadsheetAlignmentAxis.Rows,
                maximumDistance,
                stopRequested));
            return result;
        }

        /// <summary>
        /// Walks matched pairs in order, with a sentinel pair at the two effective lengths so gaps
        /// after the last match are handled too. Between consecutive matches the shorter gap's
        /// lines are paired in place, and only the excess is inserted into the side with the
        /// shorter gap. Example: cursors at 3 and 3 with the next match at (5, 8) give gaps 2 and
        /// 5, so 3 lines go into the left grid before index 5, copied from right starting at 6.
        /// </summary>
        private static IEnumerable<SpreadsheetAlignmentDifference> AnalyzeAxis(
            SpreadsheetCell[,] left,
            SpreadsheetCell[,] right,
            SpreadsheetAlignmentAxis axis,
            int maximumDistance,
            Func<bool> stopRequested)
        {
            var leftSignatures = BuildSignatures(left, axis, stopRequested);
            var rightSignatures = BuildSignatures(right, axis, stopRequested);
            var leftLength = EffectiveLength(leftSignatures);
            var rightLength = EffectiveLength(rightSignatures);
            var differences = new List<SpreadsheetAlignmentDifference>();
            var anchors = FindLongestCommonSubsequence(
                leftSignatures,
                leftLength,
                rightSignatures,
                rightLength,
                maximumDistance,
                stopRequested);
            // Null means the search hit its distance limit.
            if (anchors == null) return differences;

            var leftCursor = 0;
            var rightCursor = 0;
            foreach (var anchor in anchors.Concat(new[]
            {
                new IndexPair(leftLength, rightLength)
            }))
            {
                var leftGap = anchor.Left - leftCursor;
                var rightGap = anchor.Right - rightCursor;
                if (rightGap > leftGap)
                {
                    var common = leftGap;
                    AddDifference(
                        differences,
                        axis,
                        SpreadsheetAlignmentInsertSide.Left,
                        leftCursor + common,
                        rightCursor + common,
                        rightGap - leftGap);
                }
                else if (leftGap > rightGap)
                {
                    var common = rightGap;
                    AddDifference(
                        differences,
                        axis,
                        SpreadsheetAlignmentInsertSide.Right,
                        rightCursor + common,
                        leftCursor + common,
                        leftGap - rightGap);
                }
                // Cursors move past the matched pair; after the sentinel they point beyond the
                // end, and the loop ends there.
                leftCursor = anchor.Left + 1;
                rightCursor = anchor.Right + 1;
            }
            return differences;
        }

        private static void AddDifference(
            ICollection<SpreadsheetAlignmentDifference> target,
            SpreadsheetAlignmentAxis axis,
            SpreadsheetAlignmentInsertSide insertSide,
            int insertBefore,
            int sourceStart,
            int count)
        {
            // Equal gaps produce a zero count and add nothing.
            if (count <= 0) return;
            target.Add(new SpreadsheetAlignmentDifference(
                axis,
                insertSide,
                insertBefore,
                sourceStart,
                count));
        }

        /// <summary>
        /// Myers greedy search over diagonals k = x − y, where x indexes left and y indexes right.
        /// For each edit distance d, previous holds the furthest x reached on every diagonal at d −
        /// 1. Each diagonal takes the better of a down step from k + 1 or a right step from k − 1,
        /// then follows the run of matching lines. A copy per distance goes into trace for
        /// ReconstructMatches, and null is returned when no path ends within limit edits.
        /// </summary>
        private static IReadOnlyList<IndexPair> FindLongestCommonSubsequence(
            IReadOnlyList<LineSignature> left,
            int leftLength,
            IReadOnlyList<LineSignature> right,
            int rightLength,
            int maximumDistance,
            Func<bool> stopRequested)
        {
            var limit = Math.Min(maximumDistance, leftLength + rightLength);
            // Arrays span diagonals −limit−1 to limit+1 so index ± 1 stays inside: with limit 2,
            // offset is 3 and size is 7, covering indices 0 to 6.
            var offset = limit + 1;
            var size = limit * 2 + 3;
            var trace = new List<int[]>(limit + 1);
            var previous = Enumerable.Repeat(-1, size).ToArray();
            // Seeds diagonal 1 with x = 0 so distance 0 starts its run at (0, 0).
            previous[offset + 1] = 0;

            for (var distance = 0; distance <= limit; distance++)
            {
                // Polls the stop callback every 16 distances.
                if ((distance & 15) == 0 && stopRequested != null && stopRequested())
                {
                    throw new OperationCanceledException();
                }

                var current = (int[])previous.Clone();
                for (var diagonal = -distance; diagonal <= distance; diagonal += 2)
                {
                    var index = offset + diagonal;
                    int x;
                    // Takes the down step (x unchanged) at the lower edge or when diagonal k + 1
                    // reached further; otherwise the right step adds one to x.
                    if (diagonal == -distance || (diagonal != distance &&
                        previous[index - 1] < previous[index + 1]))
                    {
                        x = previous[index + 1];
                    }
                    else
                    {
                        x = previous[index - 1] + 1;
                    }
                    var y = x - diagonal;
                    while (x >= 0 && x < leftLength && y >= 0 && y < rightLength &&
                        left[x].Matches(right[y]))
                    {
                        x++;
                        y++;
                    }
                    current[index] = x;
                    // Both ends reached, so the path is complete at this distance.
                    if (x >= leftLength && y >= rightLength)
                    {
                        trace.Add(current);
                        return ReconstructMatches(trace, leftLength, rightLength, offset);
                    }
                }
                trace.Add(current);
                previous = current;
            }

            return null;
        }

        /// <summary>
        /// Walks back from the end point through trace, using the same choice rule as the search to
        /// find which diagonal each distance came from. The matching run on the current diagonal is
        /// emitted before jumping to the previous distance's end point. The run at distance 0 is
        /// emitted last, and the list is then reversed into ascending order.
        /// </summary>
        private static IReadOnlyList<IndexPair> ReconstructMatches(
            IReadOnlyList<int[]> trace,
            int leftLength,
            int rightLength,
            int offset)
        {
            var x = leftLength;
            var y = rightLength;
            var matches = new List<IndexPair>();
            for (var distance = trace.Count - 1; distance > 0; distance--)
            {
                var previous = trace[distance - 1];
                var diagonal = x - y;
                int previousDiagonal;
                if (diagonal == -distance || (diagonal != distance &&
                    previous[offset + diagonal - 1] < previous[offset + diagonal + 1]))
                {
                    previousDiagonal = diagonal + 1;
                }
                else
                {
                    previousDiagonal = diagonal - 1;
                }
                var previousX = previous[offset + previousDiagonal];
                var previousY = previousX - previousDiagonal;
                // Stops at the point just after the single edit step, so only diagonal moves are
                // reported as matches.
                while (x > previousX && y > previousY)
                {
                    matches.Add(new IndexPair(x - 1, y - 1));
                    x--;
                    y--;
                }
                x = previousX;
                y = previousY;
            }
            // Distance 0 has no predecessor, so its leading run from (0, 0) is emitted here.
            while (x > 0 && y > 0)
            {
                matches.Add(new IndexPair(x - 1, y - 1));
                x--;
                y--;
            }
            matches.Reverse();
            return matches;
        }

        /// <summary>
        /// Matches R1C1 references such as R[-1]C, RC or R2C3 that are not preceded by a letter,
        /// digit or underscore. Replacing each one makes formulas that differ only in their
        /// references give the same signature.
        /// </summary>
        private static readonly Regex R1C1Reference = new Regex(
            @"(?<![A-Z0-9_])R(?:\[-?\d+\]|\d*)C(?:\[-?\d+\]|\d*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matched line pair: an index in the left grid and an index in the right grid.
        /// </summary>
        private sealed class IndexPair
        {
            internal IndexPair(int left, int right)
            {
                Left = left;
                Right = right;
            }

            internal int Left { get; }
            internal int Right { get; }
        }

        private static LineSignature[] BuildSignatures(
            SpreadsheetCell[,] cells,
            SpreadsheetAlignmentAxis axis,
            Func<bool> stopRequested)
        {
            // For the rows axis the lines are rows: one signature per row, read across its
            // columns.
            var lineCount = axis == SpreadsheetAlignmentAxis.Rows
                ? cells.GetLength(0)
                : cells.GetLength(1);
            // Only the first 50 cells across a line are read, so signature cost stays bounded on
            // wide grids.
            var breadth = Math.Min(
                SignatureBreadth,
                axis == SpreadsheetAlignmentAxis.Rows
                    ? cells.GetLength(1)
                    : cells.GetLength(0));
            var result = new LineSignature[lineCount];
            for (var line = 0; line < lineCount; line++)
            {
                // Polls the stop callback every 128 lines.
                if ((line & 127) == 0 && stopRequested != null && stopRequested())
                {
                    throw new OperationCanceledException();
                }
                var items = new List<string>(SignatureDepth);
                // Stops once three non-empty items are found, so later cells do not affect the
                // signature.
                for (var position = 0; position < breadth && items.Count < SignatureDepth; position++)
                {
                    var item = SignatureContent(axis == SpreadsheetAlignmentAxis.Rows
                        ? cells[line, position]
                        : cells[position, line]);
                    if (item.Length > 0) items.Add(item);
                }
                result[line] = new LineSignature(items.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Trailing empty lines are dropped so blank rows or columns past the data create no
        /// insertions.
        /// </summary>
        private static int EffectiveLength(IReadOnlyList<LineSignature> lines)
        {
            var length = lines.Count;
            while (length > 0 && lines[length - 1].IsEmpty) length--;
            return length;
        }

        /// <summary>
        /// Each item carries a kind prefix: "F:" for formulas, "T:" for upper-cased trimmed text,
        /// and "V:" plus the .NET type name for other values. Because of these prefixes, the number
        /// 1 and the text "1" never match. Null, DBNull and whitespace give empty text, which
        /// BuildSignatures skips.
        /// </summary>
        private static string SignatureContent(SpreadsheetCell cell)
        {
            if (cell == null) return string.Empty;
            if (cell.IsFormula)
            {
                var normalized = R1C1Reference.Replace(
                    cell.FormulaR1C1.ToUpperInvariant(),
                    "#REF!");
                return "F:" + normalized;
            }
            var value = cell.Value;
            if (value == null || value is DBNull) return string.Empty;
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Trim();
            return value is string ? "T:" + text.ToUpperInvariant() : "V:" + value.GetType().FullName + ":" + text;
        }
    }
}
