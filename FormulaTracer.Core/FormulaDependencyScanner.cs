/*
 * Turns formula text into the worksheet rectangles it refers to and tests those rectangles against
 * source areas. Each public method parses the formula with FormulaParser and walks the tree for
 * reference nodes. Each node's text goes through ResolveReference, which strips an optional sheet
 * or 3D sheet-range prefix, drops references into other workbooks, and parses the address with
 * TryParseAddress. The resulting ResolvedReference rectangles are matched with
 * DependencyArea.Intersects to find dependent cells (FindDependents) or the spans of the tokens
 * that cause a dependency (FindReferenceSpans). Worksheet names are compared without regard to
 * case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FormulaTracer.Core
{
    /// <summary>
    /// A requested source range on a worksheet.
    /// </summary>
    public sealed class DependencyArea
    {
        /// <summary>
        /// Rows and columns are 1-based and inclusive. An area must be non-empty and ordered, so
        /// A3:A1 has to be passed as rows 1..3.
        /// </summary>
        public DependencyArea(string worksheetName, int firstRow, int firstColumn,
            int lastRow, int lastColumn)
        {
            if (string.IsNullOrWhiteSpace(worksheetName))
            {
                throw new ArgumentException("Worksheet is required.", nameof(worksheetName));
            }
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

        internal bool Contains(string sheet, int row, int column)
        {
            return string.Equals(WorksheetName, sheet, StringComparison.OrdinalIgnoreCase) &&
                row >= FirstRow && row <= LastRow && column >= FirstColumn && column <= LastColumn;
        }

        /// <summary>
        /// Inclusive rectangle overlap on the same sheet. Example: area B2:C3 and reference C3:D9
        /// share cell C3, so they intersect; reference D1:D9 does not.
        /// </summary>
        internal bool Intersects(ResolvedReference reference)
        {
            return string.Equals(WorksheetName, reference.WorksheetName,
                StringComparison.OrdinalIgnoreCase) &&
                FirstRow <= reference.LastRow && LastRow >= reference.FirstRow &&
                FirstColumn <= reference.LastColumn && LastColumn >= reference.FirstColumn;
        }
    }

    public sealed class FormulaCellRecord
    {
        public FormulaCellRecord(string worksheetName, int row, int column,
            string formula, string displayFormula = null,
            string decimalSeparator = ".")
        {
            WorksheetName = worksheetName ?? throw new ArgumentNullException(nameof(worksheetName));
            Row = row;
            Column = column;
            Formula = formula ?? string.Empty;
            DisplayFormula = displayFormula ?? Formula;
            _decimalSeparator = decimalSeparator;
        }

        public string WorksheetName { get; }
        public int Row { get; }
        public int Column { get; }
        public string Formula { get; }
        private FormulaDisplayMap _presentation;
        private readonly string _decimalSeparator;

        public FormulaDisplayMap Presentation
        {
            get
            {
                // Built on first read and then cached. DisplayFormula falls back to Formula when
                // no display text was given.
                return _presentation ?? (_presentation = new FormulaDisplayMap(Formula,
                    DisplayFormula, _decimalSeparator));
            }
        }
        public string DisplayFormula { get; }
    }

    /// <summary>
    /// Encloses the actual token causing a formula-to-source dependency.
    /// </summary>
    public sealed class FormulaReferenceSpan
    {
        public FormulaReferenceSpan(int start, int length)
        {
            Start = start;
            Length = length;
        }

        public int Start { get; }
        public int Length { get; }
        /// <summary>
        /// End is exclusive: a span starting at 4 with length 2 covers characters 4 and 5.
        /// </summary>
        public int End { get { return Start + Length; } }
    }

    public sealed class FormulaDependencyReference
    {
        internal FormulaDependencyReference(string worksheetName,
            int firstRow, int firstColumn, int lastRow, int lastColumn,
            FormulaReferenceSpan span)
        {
            WorksheetName = worksheetName;
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
            Span = span;
        }

        public string WorksheetName { get; }
        public int FirstRow { get; }
        public int FirstColumn { get; }
        public int LastRow { get; }
        public int LastColumn { get; }
        public FormulaReferenceSpan Span { get; }
        public bool IsSingleCell { get { return FirstRow == LastRow && FirstColumn == LastColumn; } }
    }

    public sealed class FormulaDependencyScanner
    {
        /// <summary>
        /// Largest row and column numbers. Full-column and full-row references expand to them, and
        /// addresses beyond them are rejected.
        /// </summary>
        private const int MaximumRow = 1048576;
        private const int MaximumColumn = 16384;
        /// <summary>
        /// Three address shapes, each with optional '$' anchors: a cell or cell range such as
        /// $A$1:B2, a whole-column range such as A:C, and a whole-row range such as 1:5. Column
        /// letters are limited to three and match in either case.
        /// </summary>
        private static readonly Regex CellRange = new Regex(
            @"^\$?(?<c1>[A-Z]{1,3})\$?(?<r1>\d+)(?::\$?(?<c2>[A-Z]{1,3})\$?(?<r2>\d+))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex ColumnRange = new Regex(
            @"^\$?(?<c1>[A-Z]{1,3}):\$?(?<c2>[A-Z]{1,3})$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex RowRange = new Regex(
            @"^\$?(?<r1>\d+):\$?(?<r2>\d+)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the formula cells outside the source areas that hold at least
        /// one static reference intersecting any of the source areas.
        /// </summary>
        public IReadOnlyList<FormulaCellRecord> FindDependents(
            IEnumerable<FormulaCellRecord> formulaCells,
            IEnumerable<DependencyArea> sourceAreas,
            string currentWorkbookName,
            IReadOnlyList<string> worksheetOrder)
        {
            var sources = (sourceAreas ?? Enumerable.Empty<DependencyArea>()).ToArray();
            if (sources.Length == 0) return Array.Empty<FormulaCellRecord>();

            var result = new List<FormulaCellRecord>();
            var parser = new FormulaParser();
            foreach (var formulaCell in formulaCells ?? Enumerable.Empty<FormulaCellRecord>())
            {
                // Cells without a leading '=' are skipped. Cells lying inside a source area are
                // skipped too, so cells of the source areas themselves are never reported.
                if (formulaCell == null || !formulaCell.Formula.StartsWith("=", StringComparison.Ordinal)) continue;
                if (sources.Any(area => area.Contains(
                    formulaCell.WorksheetName, formulaCell.Row, formulaCell.Column))) continue;
                var references = EnumerateReferenceNodes(parser.Parse(formulaCell.Formula).Root);
                // A cell is kept if any of its reference tokens resolves, on any sheet of a 3D
                // range, to a rectangle that overlaps any source area. Any stops at the first hit.
                bool depends = references.Any(node =>
                    ResolveReference(node.Text, formulaCell.WorksheetName,
                        currentWorkbookName, worksheetOrder)
                        .Any(reference => sources.Any(source => source.Intersects(reference))));
                if (depends) result.Add(formulaCell);
            }
            return result;
        }

        /// <summary>
        /// Returns every static spreadsheet reference in a formula, resolved into
        /// rectangular cell ranges. Full rows and full columns use the maximum
        /// worksheet dimensions.
        /// </summary>
        public IReadOnlyList<FormulaDependencyReference> ResolveReferences(
            string formula, string formulaWorksheet, string currentWorkbookName,
            IReadOnlyList<string> worksheetOrder)
        {
            // Unlike FindReferenceSpans, this method yields no references for a formula without a
            // leading '='.
            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("=", StringComparison.Ordinal))
            {
                return Array.Empty<FormulaDependencyReference>();
            }

            var parser = new FormulaParser();
            var references = new List<FormulaDependencyReference>();
            foreach (var node in EnumerateReferenceNodes(parser.Parse(formula).Root))
            {
                // All rectangles expanded from one token share that token's span, for example one
                // rectangle per sheet of Jan:Mar!A1.
                var span = new FormulaReferenceSpan(node.Start, node.Length);
                foreach (var reference in ResolveReference(
                    node.Text, formulaWorksheet, currentWorkbookName, worksheetOrder))
                {
                    references.Add(new FormulaDependencyReference(reference.WorksheetName,
                        reference.FirstRow, reference.FirstColumn,
                        reference.LastRow, reference.LastColumn, span));
                }
            }
            return references;
        }

        /// <summary>
        /// Returns the distinct spans of every reference token whose resolved range
        /// intersects the source areas, ordered from left to right.
        /// </summary>
        public IReadOnlyList<FormulaReferenceSpan> FindReferenceSpans(
            string formula, string formulaWorksheet,
            IEnumerable<DependencyArea> sourceAreas,
            string currentWorkbookName, IReadOnlyList<string> worksheetOrder)
        {
            var sources = (sourceAreas ?? Enumerable.Empty<DependencyArea>()).ToArray();
            if (sources.Length == 0 || string.IsNullOrEmpty(formula))
            {
                return Array.Empty<FormulaReferenceSpan>();
            }

            var parser = new FormulaParser();
            var referenceNodes = EnumerateReferenceNodes(parser.Parse(formula).Root);

            return referenceNodes
                .Where(node => ResolveReference(node.Text, formulaWorksheet,
                    currentWorkbookName, worksheetOrder)
                    .Any(reference => sources.Any(source => source.Intersects(reference))))
                .Select(node => new FormulaReferenceSpan(node.Start, node.Length))
                .GroupBy(span => span.Start + ":" + span.Length, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(span => span.Start)
                .ToArray();
        }

        public bool TargetIntersects(IEnumerable<DependencyArea> sourceAreas,
            string targetWorksheet, string targetAddress)
        {
            var sources = (sourceAreas ?? Enumerable.Empty<DependencyArea>()).ToArray();
            int r1, c1, r2, c2;
            // targetAddress is a bare address such as B2 or A:A, with no sheet prefix. Anything
            // TryParseAddress rejects returns false, as does a null or empty sourceAreas.
            if (!TryParseAddress(targetAddress, out r1, out c1, out r2, out c2)) return false;
            var target = new ResolvedReference(targetWorksheet, r1, c1, r2, c2);
            return sources.Any(source => source.Intersects(target));
        }

        /// <summary>
        /// Pre-order walk: a reference node is yielded before any reference nodes beneath it, and
        /// children are visited in their stored order.
        /// </summary>
        internal static IEnumerable<FormulaNode> EnumerateReferenceNodes(FormulaNode node)
        {
            if (node == null) yield break;
            if (node.Kind == FormulaNodeKind.Reference) yield return node;
            foreach (var child in node.Children)
            {
                foreach (var nested in EnumerateReferenceNodes(child))
                {
                    yield return nested;
                }
            }
        }


        internal static IEnumerable<ResolvedReference> ResolveReference(string token,
            string formulaWorksheet, string currentWorkbookName,
            IReadOnlyList<string> worksheetOrder)
        {
            string text = (token ?? string.Empty).Trim();
            // A trailing '#', as in the spilled-range reference A1#, is removed so that the anchor
            // address is resolved.
            if (text.EndsWith("#", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 1);
            // The last '!' splits prefix from address, so a quoted sheet name that itself contains
            // '!' stays in the prefix.
            int bang = text.LastIndexOf('!');
            string sheetText = bang < 0 ? null : text.Substring(0, bang);
            string address = bang < 0 ? text : text.Substring(bang + 1);
            int r1, c1, r2, c2;
            if (!TryParseAddress(address, out r1, out c1, out r2, out c2)) yield break;

            string first = formulaWorksheet;
            string last = null;
            if (!string.IsNullOrWhiteSpace(sheetText))
            {
                // Quotes come off before the workbook check, so '[Book.xlsx]Data'!A1 yields the
                // prefix [Book.xlsx]Data.
                sheetText = Unquote(sheetText);
                int open = sheetText.LastIndexOf('[');
                int end = open < 0 ? -1 : sheetText.IndexOf(']', open + 1);
                if (open >= 0 && end > open)
                {
                    string externalWorkbook = sheetText.Substring(open + 1, end - open - 1);
                    // A bracketed workbook that differs from the current one yields nothing. If
                    // currentWorkbookName is blank, the bracket part is dropped and the reference
                    // is treated as local.
                    if (!string.IsNullOrWhiteSpace(currentWorkbookName) &&
                        !string.Equals(externalWorkbook, currentWorkbookName, StringComparison.OrdinalIgnoreCase))
                    {
                        yield break;
                    }
                    sheetText = sheetText.Substring(end + 1);
                }

                // A colon in the prefix marks a 3D range, so Jan:Mar gives first Jan and last Mar.
                // Without any prefix, the formula's own sheet is used.
                int colon = sheetText.IndexOf(':');
                first = colon < 0 ? sheetText : sheetText.Substring(0, colon);
                last = colon < 0 ? null : sheetText.Substring(colon + 1);
            }

            // Example: Jan:Mar!B2 with worksheetOrder Jan, Feb, Mar yields B2 on each of the three
            // sheets. A blank formula sheet with no prefix yields nothing.
            foreach (var worksheet in ExpandSheets(first, last, worksheetOrder))
            {
                yield return new ResolvedReference(worksheet, r1, c1, r2, c2);
            }
        }

        private static IEnumerable<string> ExpandSheets(
            string firstSheet, string lastSheet, IReadOnlyList<string> worksheetOrder)
        {
            if (string.IsNullOrWhiteSpace(lastSheet))
            {
                if (!string.IsNullOrWhiteSpace(firstSheet)) yield return firstSheet;
                yield break;
            }

            // Both ends must appear in worksheetOrder, otherwise nothing is yielded. A reversed
            // range such as Mar:Jan covers the same sheets, and names come out spelled as in
            // worksheetOrder.
            int first = IndexOfSheet(worksheetOrder, firstSheet);
            int last = IndexOfSheet(worksheetOrder, lastSheet);
            if (first < 0 || last < 0) yield break;
            int start = Math.Min(first, last);
            int end = Math.Max(first, last);
            for (int index = start; index <= end; index++) yield return worksheetOrder[index];
        }

        private static int IndexOfSheet(IReadOnlyList<string> sheets, string name)
        {
            if (sheets == null) return -1;
            for (int i = 0; i < sheets.Count; i++)
            {
                if (string.Equals(sheets[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static bool TryParseAddress(string text, out int firstRow,
            out int firstColumn, out int lastRow, out int lastColumn)
        {
            firstRow = firstColumn = lastRow = lastColumn = 0;
            // Shapes are tried in order: cell range, then whole columns (rows 1 to MaximumRow),
            // then whole rows (columns 1 to MaximumColumn). When none matches, all four values
            // stay 0 and the range check below rejects the text.
            Match match = CellRange.Match(text ?? string.Empty);
            if (match.Success)
            {
                firstColumn = ColumnNumber(match.Groups["c1"].Value);
                firstRow = ParsePositive(match.Groups["r1"].Value);
                lastColumn = match.Groups["c2"].Success
                    ? ColumnNumber(match.Groups["c2"].Value) : firstColumn;
                lastRow = match.Groups["r2"].Success
                    ? ParsePositive(match.Groups["r2"].Value) : firstRow;
            }
            else if ((match = ColumnRange.Match(text ?? string.Empty)).Success)
            {
                firstColumn = ColumnNumber(match.Groups["c1"].Value);
                lastColumn = ColumnNumber(match.Groups["c2"].Value);
                firstRow = 1;
                lastRow = MaximumRow;
            }
            else if ((match = RowRange.Match(text ?? string.Empty)).Success)
            {
                firstRow = ParsePositive(match.Groups["r1"].Value);
                lastRow = ParsePositive(match.Groups["r2"].Value);
                firstColumn = 1;
                lastColumn = MaximumColumn;
            }

            // Rejects zeros, which also come from ParsePositive on unparsable or overflowing
            // numbers, and anything past the grid limits. Reversed corners are then swapped, so
            // B5:A1 becomes rows 1..5 and columns 1..2.
            if (firstRow < 1 || firstColumn < 1 || lastRow < 1 || lastColumn < 1 ||
                firstRow > MaximumRow || lastRow > MaximumRow ||
                firstColumn > MaximumColumn || lastColumn > MaximumColumn) return false;
            if (firstRow > lastRow) Swap(ref firstRow, ref lastRow);
            if (firstColumn > lastColumn) Swap(ref firstColumn, ref lastColumn);
            return true;
        }

        private static int ColumnNumber(string text)
        {
            int result = 0;
            foreach (char letter in (text ?? string.Empty).ToUpperInvariant())
            {
                // Letters count as base 26 with no zero digit: AB is 1*26+2 = 28, and XFD is
                // 24*676+6*26+4 = 16384. Three letters reach at most 18278, so the checked
                // arithmetic does not overflow for regex-matched input.
                result = checked(result * 26 + letter - 'A' + 1);
            }
            return result;
        }

        private static int ParsePositive(string text)
        {
            int result;
            // Zero stands for invalid, covering non-numeric text, values that overflow int, and 0
            // itself.
            return int.TryParse(text, out result) && result > 0 ? result : 0;
        }

        private static string Unquote(string value)
        {
            string text = value ?? string.Empty;
            // Removes one pair of surrounding single quotes and turns doubled quotes back into
            // one, so 'It''s' becomes It's. Text that is not fully quoted is returned unchanged.
            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
            {
                text = text.Substring(1, text.Length - 2).Replace("''", "'");
            }
            return text;
        }

        private static void Swap(ref int left, ref int right)
        {
            int value = left;
            left = right;
            right = value;
        }
    }

    internal sealed class ResolvedReference
    {
        internal ResolvedReference(string worksheetName, int firstRow, int firstColumn,
            int lastRow, int lastColumn)
        {
            WorksheetName = worksheetName;
            FirstRow = firstRow;
            FirstColumn = firstColumn;
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        internal string WorksheetName { get; }
        internal int FirstRow { get; }
        internal int FirstColumn { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
    }
}
