/*
 * Finds which cells feed formulas in a focus area (inflow) and which formulas outside the focus
 * read from it (outflow), within a scope, then merges those cell-level links into rectangular
 * relations. Analyze resolves each formula's references through FormulaDependencyScanner, clips
 * them to the scope areas, splits them by focus membership and keys every link in a dictionary so
 * each is stored once. AggregateRelations then merges runs of copied formulas horizontally and
 * then vertically, and AggregateSharedSources joins adjacent formulas that read the same source
 * range. FormulaFlowAnalysisResult stores the merged list and counts distinct cells through
 * CountUniqueCells, a row-band sweep that counts overlapping ranges once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FormulaTracer.Core
{
    public sealed class FormulaFlowRange
    {
        /// <summary>
        /// Rows and columns are 1-based, and the last row and column must not come before the first
        /// ones; a range is never empty.
        /// </summary>
        public FormulaFlowRange(string worksheetName, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                throw new ArgumentException("Worksheet is required.", nameof(worksheetName));
            }

            // Every bound failure reports firstRow as the parameter, even when a column is the bad
            // value.
            if (firstRow < 1 || firstColumn < 1 || lastRow < firstRow || lastColumn < firstColumn)
            {
                throw new ArgumentOutOfRangeException(nameof(firstRow));
            }

            WorksheetName = worksheetName;
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public string WorksheetName { get; }

        public int FirstRow { get; }

        public int FirstColumn { get; }

        public int LastRow { get; }

        public int LastColumn { get; }

        /// <summary>
        /// The product is widened to long so that a very large area does not overflow int. For
        /// example, rows 1..3 and columns 2..4 give (2 + 1) * (2 + 1) = 9.
        /// </summary>
        public long CellCount => ((long)(LastRow - FirstRow) + 1) * ((long)(LastColumn - FirstColumn) + 1);
    }

    public sealed class FormulaFlowRelation
    {
        /// <summary>
        /// Makes the formula side a single-cell range at the formula cell's own position, so a
        /// blank worksheet name on the cell makes the range constructor throw.
        /// </summary>
        internal FormulaFlowRelation(
            FormulaFlowDirection direction,
            FormulaFlowRange source,
            FormulaCellRecord formulaCell,
            FormulaReferenceSpan referenceSpan)
            : this(
                direction,
                source,
                new FormulaFlowRange(
                    formulaCell.WorksheetName,
                    formulaCell.Row,
                    formulaCell.Column,
                    formulaCell.Row,
                    formulaCell.Column),
                formulaCell,
                referenceSpan)
        {
        }

        internal FormulaFlowRelation(
            FormulaFlowDirection direction,
            FormulaFlowRange source,
            FormulaFlowRange formulaRange,
            FormulaCellRecord formulaCell,
            FormulaReferenceSpan referenceSpan)
        {
            Direction = direction;
            Source = source;
            FormulaRange = formulaRange;
            FormulaCell = formulaCell;
            ReferenceSpan = referenceSpan;
        }

        public FormulaFlowDirection Direction { get; }

        public FormulaFlowRange Source { get; }

        /// <summary>
        /// Starts as one cell, but after merging it can cover a block of formula cells, while
        /// FormulaCell and ReferenceSpan keep those of the first merged relation.
        /// </summary>
        public FormulaFlowRange FormulaRange { get; }

        public FormulaCellRecord FormulaCell { get; }

        public FormulaReferenceSpan ReferenceSpan { get; }
    }

    public sealed class FormulaFlowAnalysisResult
    {
        internal FormulaFlowAnalysisResult(IEnumerable<FormulaFlowRelation> relations, int dynamicReferenceFormulaCount)
        {
            // A null sequence gives an empty list, and the relations are copied into an array, so
            // later changes to the input do not affect the result.
            Relations = (relations ?? Enumerable.Empty<FormulaFlowRelation>()).ToArray();
            DynamicReferenceFormulaCount = dynamicReferenceFormulaCount;
        }

        public IReadOnlyList<FormulaFlowRelation> Relations { get; }

        /// <summary>
        /// Counts formula cells whose text mentions INDIRECT or OFFSET, one count per cell no
        /// matter how often the names appear.
        /// </summary>
        public int DynamicReferenceFormulaCount { get; }

        /// <summary>
        /// Counts the union of the source ranges for one direction, so a cell read by several
        /// relations counts once.
        /// </summary>
        public long UniqueSourceCellCount(FormulaFlowDirection direction)
        {
            return FormulaFlowAnalyzer.CountUniqueCells(
                Relations
                    .Where(relation => relation.Direction == direction)
                    .Select(relation => relation.Source));
        }

        public long UniqueFormulaCellCount(FormulaFlowDirection direction)
        {
            return FormulaFlowAnalyzer.CountUniqueCells(
                Relations
                    .Where(relation => relation.Direction == direction)
                    .Select(relation => relation.FormulaRange));
        }
    }

    public sealed class FormulaFlowAnalyzer
    {
        public FormulaFlowAnalysisResult Analyze(
            IEnumerable<FormulaCellRecord> formulaCells,
            IEnumerable<DependencyArea> focusAreas,
            IEnumerable<DependencyArea> scopeAreas,
            string currentWorkbookName,
            IReadOnlyList<string> worksheetOrder,
            CancellationToken cancellationToken = default,
            Action<long, long> progress = null)
        {
            // Only formulas starting with "=" are analysed, and null records are dropped first.
            FormulaCellRecord[] formulaCellsArray = (formulaCells ?? Enumerable.Empty<FormulaCellRecord>())
                .Where(cell => cell != null && cell.Formula.StartsWith("=", StringComparison.Ordinal))
                .ToArray();
            DependencyArea[] focus = (focusAreas ?? Enumerable.Empty<DependencyArea>()).ToArray();
            DependencyArea[] scope = (scopeAreas ?? Enumerable.Empty<DependencyArea>()).ToArray();
            if (focus.Length == 0)
            {
                throw new ArgumentException("At least one focus area is required.", nameof(focusAreas));
            }

            if (scope.Length == 0)
            {
                throw new ArgumentException("At least one scope area is required.", nameof(scopeAreas));
            }

            FormulaDependencyScanner scanner = new FormulaDependencyScanner();
            // Keyed on sheet plus formula text, because references resolve against the formula's
            // own sheet, while workbook name and sheet order stay the same for the whole call.
            // Copies of the same formula text on one sheet are resolved only once.
            Dictionary<string, IReadOnlyList<FormulaDependencyReference>> cachedReferences =
                new Dictionary<string, IReadOnlyList<FormulaDependencyReference>>(StringComparer.Ordinal);
            // The case-insensitive key, built by Add, holds one link per direction, source
            // rectangle and formula cell.
            Dictionary<string, FormulaFlowRelation> result = new Dictionary<string, FormulaFlowRelation>(StringComparer.OrdinalIgnoreCase);
            int dynamicReferenceFormulaCount = 0;

            for (int index = 0; index < formulaCellsArray.Length; index++)
            {
                // Runs on indexes 0, 256, 512 and so on, so cancellation and progress are checked
                // every 256 cells rather than on every cell.
                if ((index & 0xff) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (progress != null)
                    {
                        // The total is at least 1, so a caller that divides by it never divides by
                        // zero.
                        progress(index, Math.Max(1, formulaCellsArray.Length));
                    }
                }

                FormulaCellRecord cell = formulaCellsArray[index];
                bool currentIsFocus = focus.Any(area => area.Contains(cell.WorksheetName, cell.Row, cell.Column));
                string cacheKey = cell.WorksheetName + "\n" + cell.Formula;
                if (!cachedReferences.TryGetValue(cacheKey, out IReadOnlyList<FormulaDependencyReference> references))
                {
                    references = scanner.ResolveReferences(cell.Formula, cell.WorksheetName, currentWorkbookName, worksheetOrder);
                    cachedReferences[cacheKey] = references;
                }

                // This is a plain case-insensitive text search that is separate from the scanner's
                // reference list and from the cache.
                if (ContainsDynamicReference(cell.Formula))
                {
                    dynamicReferenceFormulaCount++;
                }

                foreach (FormulaDependencyReference reference in references)
                {
                    // Only the part of each reference that lies inside a scope area takes part.
                    // The formula cell itself does not need to be in scope.
                    foreach (FormulaFlowRange directMatch in Intersections(reference, scope))
                    {
                        // A focus formula reading cells outside the focus gives inflow. A formula
                        // outside the focus reading focus cells gives outflow. A focus formula
                        // reading focus cells gives nothing, because subtraction removes those
                        // cells.
                        if (currentIsFocus)
                        {
                            foreach (FormulaFlowRange source in SubtractFocus(directMatch, focus))
                            {
                                Add(result, FormulaFlowDirection.Inflow, source, cell, reference.Span);
                            }
                        }
                        else
                        {
                            foreach (FormulaFlowRange source in Intersections(directMatch, focus))
                            {
                                Add(result, FormulaFlowDirection.Outflow, source, cell, reference.Span);
                            }
                        }
                    }
                }
            }

            if (progress != null)
            {
                // Reports completion with equal done and total values, even when no cells were
                // given.
                progress(Math.Max(1, formulaCellsArray.Length), Math.Max(1, formulaCellsArray.Length));
            }

            return new FormulaFlowAnalysisResult(AggregateRelations(result.Values), dynamicReferenceFormulaCount);
        }

        /// <summary>
        /// Runs two passes over the cell-level links and then hands the result to
        /// AggregateSharedSources. The first pass merges runs across a row, and the second merges
        /// the resulting strips down the columns. Both passes join only links whose source moves in
        /// step with the formula, the way a copied relative reference does.
        /// </summary>
        private static IReadOnlyList<FormulaFlowRelation> AggregateRelations(IEnumerable<FormulaFlowRelation> sourceRelations)
        {
            List<FormulaFlowRelation> horizontallyAggregated = new List<FormulaFlowRelation>();
            foreach (IGrouping<string, FormulaFlowRelation> horizontalGroup in
                sourceRelations.GroupBy(AggregationKey, StringComparer.OrdinalIgnoreCase))
            {
                // The key already fixes the source-to-formula offset and source size, so within
                // one formula row the links differ only by column.
                foreach (IGrouping<int, FormulaFlowRelation> formulaRowGroup in horizontalGroup.GroupBy(relation => relation.FormulaRange.FirstRow))
                {
                    FormulaFlowRelation[] ordered = formulaRowGroup
                        .OrderBy(relation => relation.FormulaRange.FirstColumn)
                        .ToArray();
                    for (int index = 0; index < ordered.Length; index++)
                    {
                        FormulaFlowRelation first = ordered[index];
                        FormulaFlowRelation last = first;
                        // Example: C1 =A1 and D1 =B1 share offset (0,-2) and size 1x1. D1's source
                        // column 2 equals 1 + width 1, so the run becomes formula C1:D1 with
                        // source A1:B1.
                        while (index + 1 < ordered.Length && CanExtendHorizontally(last, ordered[index + 1]))
                        {
                            last = ordered[++index];
                        }

                        // Merge returns first unchanged when the run has one member.
                        horizontallyAggregated.Add(Merge(first, last));
                    }
                }
            }

            List<FormulaFlowRelation> verticallyAggregated = new List<FormulaFlowRelation>();
            // The vertical key fixes the formula and source columns, the row offset and the height
            // difference, so only strips of the same shape that are stacked in a column can join.
            foreach (IGrouping<string, FormulaFlowRelation> verticalGroup in
                horizontallyAggregated.GroupBy(VerticalAggregationKey, StringComparer.OrdinalIgnoreCase))
            {
                FormulaFlowRelation[] ordered = verticalGroup
                    .OrderBy(relation => relation.FormulaRange.FirstRow)
                    .ToArray();
                for (int index = 0; index < ordered.Length; index++)
                {
                    FormulaFlowRelation first = ordered[index];
                    FormulaFlowRelation last = first;
                    // Example: formula C1:D1 from A1:B1 followed by C2:D2 from A2:B2. The formula
                    // rows are adjacent and the source moves down by the height, 1, so they become
                    // C1:D2 from A1:B2.
                    while (index + 1 < ordered.Length && CanExtendVertically(last, ordered[index + 1]))
                    {
                        last = ordered[++index];
                    }

                    verticallyAggregated.Add(Merge(first, last));
                }
            }

            return AggregateSharedSources(verticallyAggregated);
        }

        /// <summary>
        /// Joins formula blocks that read exactly the same source range, as when SUM(A1:A10) sits
        /// in C1 and D1, whose sources do not shift and so did not merge earlier. Pieces are joined
        /// first across rows that have the same row span, and then down columns that have the same
        /// column span.
        /// </summary>
        private static IReadOnlyList<FormulaFlowRelation> AggregateSharedSources(IEnumerable<FormulaFlowRelation> sourceRelations)
        {
            List<FormulaFlowRelation> horizontallyAggregated = new List<FormulaFlowRelation>();
            foreach (IGrouping<string, FormulaFlowRelation> sourceGroup in sourceRelations.GroupBy(relation =>
                SharedSourceKey(relation) + "|rows:" + relation.FormulaRange.FirstRow + ":" + relation.FormulaRange.LastRow,
                StringComparer.OrdinalIgnoreCase))
            {
                FormulaFlowRelation[] ordered = sourceGroup.OrderBy(relation => relation.FormulaRange.FirstColumn).ToArray();
                for (int index = 0; index < ordered.Length; index++)
                {
                    FormulaFlowRelation first = ordered[index];
                    FormulaFlowRelation last = first;
                    // Only adjacency of the formula blocks is checked, because the shared key
                    // already makes the sources identical. The merged source is therefore
                    // unchanged, and the formula range grows, for example C1 and D1 into C1:D1.
                    while (index + 1 < ordered.Length
                        && ordered[index + 1].FormulaRange.FirstColumn == last.FormulaRange.LastColumn + 1)
                    {
                        last = ordered[++index];
                    }

                    horizontallyAggregated.Add(Merge(first, last));
                }
            }

            List<FormulaFlowRelation> verticallyAggregated = new List<FormulaFlowRelation>();
            foreach (IGrouping<string, FormulaFlowRelation> sourceGroup in horizontallyAggregated.GroupBy(relation =>
                SharedSourceKey(relation) + "|columns:" + relation.FormulaRange.FirstColumn + ":" + relation.FormulaRange.LastColumn,
                StringComparer.OrdinalIgnoreCase))
            {
                FormulaFlowRelation[] ordered = sourceGroup.OrderBy(relation => relation.FormulaRange.FirstRow).ToArray();
                for (int index = 0; index < ordered.Length; index++)
                {
                    FormulaFlowRelation first = ordered[index];
                    FormulaFlowRelation last = first;
                    while (index + 1 < ordered.Length
                        && ordered[index + 1].FormulaRange.FirstRow == last.FormulaRange.LastRow + 1)
                    {
                        last = ordered[++index];
                    }

                    verticallyAggregated.Add(Merge(first, last));
                }
            }

            return verticallyAggregated;
        }

        /// <summary>
        /// Puts the full source rectangle into the key, so only relations reading the very same
        /// cells can be joined here.
        /// </summary>
        private static string SharedSourceKey(FormulaFlowRelation relation)
        {
            return relation.Direction + "|" +
                relation.Source.WorksheetName + "|" +
                relation.Source.FirstRow + ":" +
                relation.Source.FirstColumn + ":" +
                relation.Source.LastRow + ":" +
                relation.Source.LastColumn + "|" +
                relation.FormulaRange.WorksheetName;
        }

        /// <summary>
        /// Groups links whose source lies at the same row and column offset from the formula and
        /// has the same size. That shape is kept when a formula with relative references is filled
        /// sideways.
        /// </summary>
        private static string AggregationKey(FormulaFlowRelation relation)
        {
            return relation.Direction + "|" +
                relation.Source.WorksheetName + "|" +
                relation.FormulaRange.WorksheetName + "|" +
                (relation.Source.FirstRow - relation.FormulaRange.FirstRow) + "|" +
                (relation.Source.FirstColumn - relation.FormulaRange.FirstColumn) + "|" +
                Height(relation.Source) + "|" +
                Width(relation.Source);
        }

        private static string VerticalAggregationKey(FormulaFlowRelation relation)
        {
            return relation.Direction + "|" +
                relation.Source.WorksheetName + "|" +
                relation.FormulaRange.WorksheetName + "|" +
                relation.FormulaRange.FirstColumn + "|" +
                relation.FormulaRange.LastColumn + "|" +
                relation.Source.FirstColumn + "|" +
                relation.Source.LastColumn + "|" +
                (relation.Source.FirstRow - relation.FormulaRange.FirstRow) + "|" +
                (Height(relation.Source) - Height(relation.FormulaRange));
        }

        private static bool CanExtendHorizontally(FormulaFlowRelation left, FormulaFlowRelation right)
        {
            // The source must shift right by exactly the formula block's width and keep the same
            // rows. Absolute references, which do not shift, fail here and are left to
            // AggregateSharedSources.
            return right.FormulaRange.FirstColumn == left.FormulaRange.LastColumn + 1 &&
                right.Source.FirstColumn == left.Source.FirstColumn + Width(left.FormulaRange) &&
                right.Source.FirstRow == left.Source.FirstRow &&
                right.Source.LastRow == left.Source.LastRow;
        }

        private static bool CanExtendVertically(FormulaFlowRelation top, FormulaFlowRelation bottom)
        {
            // The mirror of the horizontal rule: the source must move down by the formula block's
            // height and keep the same columns.
            return bottom.FormulaRange.FirstRow == top.FormulaRange.LastRow + 1 &&
                bottom.Source.FirstRow == top.Source.FirstRow + Height(top.FormulaRange) &&
                bottom.Source.FirstColumn == top.Source.FirstColumn &&
                bottom.Source.LastColumn == top.Source.LastColumn;
        }

        /// <summary>
        /// Builds the bounding box of the two ends on each side. This is exact only because callers
        /// pass the ends of a run that the extend checks proved to be contiguous. Direction, sheet
        /// names, the formula cell and the span come from first.
        /// </summary>
        private static FormulaFlowRelation Merge(FormulaFlowRelation first, FormulaFlowRelation last)
        {
            if (ReferenceEquals(first, last))
            {
                return first;
            }

            return new FormulaFlowRelation(
                first.Direction,
                new FormulaFlowRange(
                    first.Source.WorksheetName,
                    Math.Min(first.Source.FirstRow, last.Source.FirstRow),
                    Math.Min(first.Source.FirstColumn, last.Source.FirstColumn),
                    Math.Max(first.Source.LastRow, last.Source.LastRow),
                    Math.Max(first.Source.LastColumn, last.Source.LastColumn)),
                new FormulaFlowRange(
                    first.FormulaRange.WorksheetName,
                    Math.Min(first.FormulaRange.FirstRow, last.FormulaRange.FirstRow),
                    Math.Min(first.FormulaRange.FirstColumn, last.FormulaRange.FirstColumn),
                    Math.Max(first.FormulaRange.LastRow, last.FormulaRange.LastRow),
                    Math.Max(first.FormulaRange.LastColumn, last.FormulaRange.LastColumn)),
                first.FormulaCell,
                first.ReferenceSpan);
        }

        private static int Height(FormulaFlowRange range)
        {
            return range.LastRow - range.FirstRow + 1;
        }

        private static int Width(FormulaFlowRange range)
        {
            return range.LastColumn - range.FirstColumn + 1;
        }

        /// <summary>
        /// Sweeps row bands on each sheet; sheet names are compared without case. FirstRow and
        /// LastRow + 1 of each range split the rows into bands, and the set of ranges covering
        /// every row of a band is the same. Each band adds the width of the union of its column
        /// intervals times its height. For example, A1:B2 and B2:C3 give 2*1 for row 1, 3*1 for row
        /// 2 and 2*1 for row 3, which is 7, so the shared cell B2 counts once.
        /// </summary>
        internal static long CountUniqueCells(IEnumerable<FormulaFlowRange> ranges)
        {
            long count = 0;
            foreach (IGrouping<string, FormulaFlowRange> worksheetGroup in (ranges ?? Enumerable.Empty<FormulaFlowRange>())
                .GroupBy(range => range.WorksheetName, StringComparer.OrdinalIgnoreCase))
            {
                FormulaFlowRange[] worksheetRanges = worksheetGroup.ToArray();
                int[] rowBoundaries = worksheetRanges
                    .SelectMany(range => new[] { range.FirstRow, range.LastRow + 1 })
                    .Distinct()
                    .OrderBy(value => value)
                    .ToArray();

                // The last boundary only closes the band before it and starts no band of its own.
                for (int segmentIndex = 0; segmentIndex + 1 < rowBoundaries.Length; segmentIndex++)
                {
                    int firstRow = rowBoundaries[segmentIndex];
                    int nextBoundary = rowBoundaries[segmentIndex + 1];
                    if (nextBoundary <= firstRow)
                    {
                        continue;
                    }

                    int[][] intervals = worksheetRanges
                        .Where(range => range.FirstRow <= firstRow && range.LastRow >= firstRow)
                        .Select(range => new[] { range.FirstColumn, range.LastColumn })
                        .OrderBy(interval => interval[0])
                        .ThenBy(interval => interval[1])
                        .ToArray();
                    // A band with no covering range is a gap between ranges and adds nothing.
                    if (intervals.Length == 0)
                    {
                        continue;
                    }

                    long horizontalCount = 0;
                    int currentFirst = intervals[0][0];
                    int currentLast = intervals[0][1];
                    for (int index = 1; index < intervals.Length; index++)
                    {
                        // Intervals that overlap or touch are joined into one run. For example,
                        // [1,2] and [2,3] become [1,3].
                        if (intervals[index][0] <= currentLast + 1)
                        {
                            currentLast = Math.Max(currentLast, intervals[index][1]);
                        }
                        else
                        {
                            horizontalCount += (long)currentLast - currentFirst + 1;
                            currentFirst = intervals[index][0];
                            currentLast = intervals[index][1];
                        }
                    }

                    horizontalCount += (long)currentLast - currentFirst + 1;
                    // The sum is checked, so an enormous total throws OverflowException instead of
                    // wrapping around.
                    count = checked(count + horizontalCount * (nextBoundary - firstRow));
                }
            }

            return count;
        }

        private static bool ContainsDynamicReference(string formula)
        {
            return formula.IndexOf("INDIRECT(", StringComparison.OrdinalIgnoreCase) >= 0
                || formula.IndexOf("OFFSET(", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void Add(
            IDictionary<string, FormulaFlowRelation> result,
            FormulaFlowDirection direction,
            FormulaFlowRange source,
            FormulaCellRecord formulaCell,
            FormulaReferenceSpan span)
        {
            // The key leaves out the reference span, so when two references in one formula hit the
            // same rectangle, only the first span is kept.
            string key = direction + "|" +
                source.WorksheetName + "|" +
                source.FirstRow + "|" +
                source.FirstColumn + "|" +
                source.LastRow + "|" +
                source.LastColumn + "|" +
                formulaCell.WorksheetName + "|" +
                formulaCell.Row + "|" +
                formulaCell.Column;
            if (result.ContainsKey(key))
            {
                return;
            }

            result[key] = new FormulaFlowRelation(direction, source, formulaCell, span);
        }

        /// <summary>
        /// Yields the clipped rectangle for each area on the reference's sheet that it overlaps.
        /// Overlapping areas can yield overlapping pieces, which Add treats as different keys
        /// unless their coordinates match exactly. The returned range takes the area's spelling of
        /// the sheet name.
        /// </summary>
        private static IEnumerable<FormulaFlowRange> Intersections(
            FormulaDependencyReference reference,
            IEnumerable<DependencyArea> areas)
        {
            foreach (DependencyArea area in areas)
            {
                if (!string.Equals(area.WorksheetName, reference.WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int firstRow = Math.Max(area.FirstRow, reference.FirstRow);
                int firstColumn = Math.Max(area.FirstColumn, reference.FirstColumn);
                int lastRow = Math.Min(area.LastRow, reference.LastRow);
                int lastColumn = Math.Min(area.LastColumn, reference.LastColumn);
                if (firstRow <= lastRow && firstColumn <= lastColumn)
                {
                    yield return new FormulaFlowRange(area.WorksheetName, firstRow, firstColumn, lastRow, lastColumn);
                }
            }
        }

        /// <summary>
        /// The same clipping as the overload above, applied to a range that was already clipped to
        /// scope, to keep only its focus part.
        /// </summary>
        private static IEnumerable<FormulaFlowRange> Intersections(
            FormulaFlowRange range,
            IEnumerable<DependencyArea> areas)
        {
            foreach (DependencyArea area in areas)
            {
                if (!string.Equals(area.WorksheetName, range.WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int firstRow = Math.Max(area.FirstRow, range.FirstRow);
                int firstColumn = Math.Max(area.FirstColumn, range.FirstColumn);
                int lastRow = Math.Min(area.LastRow, range.LastRow);
                int lastColumn = Math.Min(area.LastColumn, range.LastColumn);
                if (firstRow <= lastRow && firstColumn <= lastColumn)
                {
                    yield return new FormulaFlowRange(area.WorksheetName, firstRow, firstColumn, lastRow, lastColumn);
                }
            }
        }

        /// <summary>
        /// Removes each focus area on the same sheet in turn, replacing every remaining piece with
        /// what is left after the cut. It stops early once nothing remains, so a range fully inside
        /// the focus yields no inflow.
        /// </summary>
        private static IEnumerable<FormulaFlowRange> SubtractFocus(
            FormulaFlowRange range,
            IEnumerable<DependencyArea> focusAreas)
        {
            IReadOnlyList<FormulaFlowRange> remaining = new[] { range };
            foreach (DependencyArea focusArea in focusAreas)
            {
                if (!string.Equals(focusArea.WorksheetName, range.WorksheetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                List<FormulaFlowRange> nextRemaining = new List<FormulaFlowRange>();
                foreach (FormulaFlowRange source in remaining)
                {
                    nextRemaining.AddRange(Subtract(source, focusArea));
                }

                remaining = nextRemaining;
                if (remaining.Count == 0)
                {
                    break;
                }
            }

            return remaining;
        }

        /// <summary>
        /// Splits source minus the cut into at most four non-overlapping rectangles: full-width
        /// bands above and below, then left and right pieces limited to the cut's rows. Example:
        /// A1:C3 minus B2 gives A1:C1, A3:C3, A2 and C2. No overlap returns source unchanged.
        /// </summary>
        private static IEnumerable<FormulaFlowRange> Subtract(FormulaFlowRange source, DependencyArea cut)
        {
            int cutTop = Math.Max(source.FirstRow, cut.FirstRow);
            int cutLeft = Math.Max(source.FirstColumn, cut.FirstColumn);
            int cutBottom = Math.Min(source.LastRow, cut.LastRow);
            int cutRight = Math.Min(source.LastColumn, cut.LastColumn);

            if (cutTop > cutBottom || cutLeft > cutRight)
            {
                yield return source;
                yield break;
            }

            if (source.FirstRow < cutTop)
            {
                yield return new FormulaFlowRange(source.WorksheetName, source.FirstRow, source.FirstColumn, cutTop - 1, source.LastColumn);
            }

            if (cutBottom < source.LastRow)
            {
                yield return new FormulaFlowRange(source.WorksheetName, cutBottom + 1, source.FirstColumn, source.LastRow, source.LastColumn);
            }

            if (source.FirstColumn < cutLeft)
            {
                yield return new FormulaFlowRange(source.WorksheetName, cutTop, source.FirstColumn, cutBottom, cutLeft - 1);
            }

            if (cutRight < source.LastColumn)
            {
                yield return new FormulaFlowRange(source.WorksheetName, cutTop, cutRight + 1, cutBottom, source.LastColumn);
            }
        }
    }
}
