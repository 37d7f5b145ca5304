/*
 * Rewrites the cell references inside a formula so that a copy of a rectangular block of cells
 * points at the matching cells of the copy. The formula is parsed with FormulaParser, and each
 * Reference node is passed to RewriteReference. Only nodes whose text changes become Replacement
 * records, which are then spliced back into the original string, so all other characters stay as
 * they were. A reference is shifted only when it names the source worksheet, or no sheet, and lies
 * wholly inside the source rectangle. A reference that straddles the rectangle's edge, or that
 * would move off the sheet, stops the rewrite with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FormulaTracer.Core
{
    // Translates source-block references so cloned continuation formulas stay
    // attached to the block they were read from. Unqualified references into
    // the source block move by the clone offset. Qualified references
    // are moved only for the same internal workbook/sheet; external workbook
    // references and different worksheets are intentionally preserved.
    public static class FormulaBlockReferenceRewriter
    {
        /// <summary>
        /// Last valid row and column numbers on a worksheet; ShiftCell rejects any shifted cell
        /// beyond them.
        /// </summary>
        private const int MaximumRow = 1048576;
        private const int MaximumColumn = 16384;
        /// <summary>
        /// Matches a single cell or a two-cell range, with optional '$' markers and a trailing '#'
        /// spill marker. Whole-row and whole-column ranges such as A:C do not match and are left
        /// unchanged.
        /// </summary>
        private static readonly Regex Address = new Regex(
            @"^(?<c1abs>\$?)(?<c1>[A-Z]{1,3})(?<r1abs>\$?)(?<r1>\d+)" +
            @"(?::(?<c2abs>\$?)(?<c2>[A-Z]{1,3})(?<r2abs>\$?)(?<r2>\d+))?(?<spill>#?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// The source bounds are inclusive one-based row and column numbers, and the offsets are
        /// added to every shifted corner.
        /// </summary>
        public static string RewritePreservingInternalReferences(
            string formula, string sourceWorkbook, string sourceWorksheet,
            int sourceFirstRow, int sourceFirstColumn,
            int sourceLastRow, int sourceLastColumn,
            int rowOffset, int columnOffset)
        {
            // Text that is empty or does not start with '=' is a constant rather than a formula,
            // so it is returned unchanged.
            if (string.IsNullOrEmpty(formula) || formula[0] != '=') return formula;

            FormulaParseResult parsed = new FormulaParser().Parse(formula);
            // A formula with parse problems is rejected instead of being rewritten from a partial
            // tree.
            if (!parsed.IsComplete)
                throw new InvalidOperationException(
                    "The formula could not be parsed safely for preserving internal references.");

            List<Replacement> replacements = new List<Replacement>();
            foreach (FormulaNode reference in EnumerateReferences(parsed.Root))
            {
                string updated = RewriteReference(reference.Text, sourceWorkbook, sourceWorksheet,
                    sourceFirstRow, sourceFirstColumn, sourceLastRow, sourceLastColumn,
                    rowOffset, columnOffset);
                if (!string.Equals(updated, reference.Text, StringComparison.Ordinal))
                    replacements.Add(new Replacement(reference.Start, reference.Length, updated));
            }
            // When nothing changed, the same string object that came in is returned.
            if (replacements.Count == 0) return formula;

            // Node offsets already count the leading '=', because the parser shifts them, so they
            // index directly into formula.
            StringBuilder result = new StringBuilder(formula);
            // Splicing from the highest Start downward keeps the offsets of the replacements not
            // yet applied valid, even when the new text has a different length, as when B9 becomes
            // B10.
            foreach (Replacement replacement in replacements.OrderByDescending(item => item.Start))
            {
                result.Remove(replacement.Start, replacement.Length);
                result.Insert(replacement.Start, replacement.Text);
            }
            return result.ToString();
        }

        private static string RewriteReference(
            string token, string sourceWorkbook, string sourceWorksheet,
            int sourceFirstRow, int sourceFirstColumn, int sourceLastRow, int sourceLastColumn,
            int rowOffset, int columnOffset)
        {
            string reference = token ?? string.Empty;
            int separator = reference.LastIndexOf('!');
            // The qualifier is everything before the last '!', for example 'Sheet 1' in 'Sheet
            // 1'!B5. References to other sheets or workbooks return before the address is parsed.
            string qualifier = separator < 0 ? null : reference.Substring(0, separator);
            string address = separator < 0 ? reference : reference.Substring(separator + 1);
            if (!IsSourceWorksheet(qualifier, sourceWorkbook, sourceWorksheet)) return reference;

            Match match = Address.Match(address);
            if (!match.Success) return reference;
            int row1 = ParsePositive(match.Groups["r1"].Value);
            int column1 = ColumnNumber(match.Groups["c1"].Value);
            int row2 = match.Groups["r2"].Success ? ParsePositive(match.Groups["r2"].Value) : row1;
            int column2 = match.Groups["c2"].Success ? ColumnNumber(match.Groups["c2"].Value) : column1;
            // ParsePositive gives 0 for row 0 or for digits too large for an int, and such a token
            // is then left alone.
            if (row1 == 0 || column1 == 0 || row2 == 0 || column2 == 0) return reference;

            // Overlap test on inclusive rectangles. A reference entirely outside the source block
            // is kept, because it points at cells that are not copied.
            bool overlaps = row1 <= sourceLastRow && row2 >= sourceFirstRow &&
                column1 <= sourceLastColumn && column2 >= sourceFirstColumn;
            if (!overlaps) return reference;
            // Example with source rows 5 to 10 and columns B to D (2 to 4): $B5:C7 is fully inside
            // and, with rowOffset 6, becomes $B11:C13. B4:B6 overlaps the block but starts above
            // row 5, so it throws.
            bool fullyInside = row1 >= sourceFirstRow && row2 <= sourceLastRow &&
                column1 >= sourceFirstColumn && column2 <= sourceLastColumn;
            if (!fullyInside)
                throw new InvalidOperationException("A formula reference crosses the boundary of the copied block: " + token);

            string start = ShiftCell(match, "c1", "r1", rowOffset, columnOffset);
            // A single cell has no second group, so only its start is shifted and no ':' is added.
            string end = match.Groups["r2"].Success
                ? ":" + ShiftCell(match, "c2", "r2", rowOffset, columnOffset) : string.Empty;
            // The qualifier is kept before, and the '#' spill marker after, the shifted address.
            return (qualifier == null ? string.Empty : qualifier + "!") + start + end + match.Groups["spill"].Value;
        }

        /// <summary>
        /// Returns true for an unqualified reference. It also returns true when the unquoted
        /// qualifier names the source sheet and either names the source workbook in brackets or
        /// names no workbook at all. Both names are compared ignoring case; '[Book.xlsx]Sheet 1'
        /// splits into book Book.xlsx and sheet Sheet 1.
        /// </summary>
        private static bool IsSourceWorksheet(string qualifier, string sourceWorkbook,
            string sourceWorksheet)
        {
            if (string.IsNullOrWhiteSpace(qualifier)) return true;
            string sheet = Unquote(qualifier);
            if (sheet.IndexOf(':') >= 0) return false; // 3-D sheet ranges are ambiguous for one duplication.
            string book = sourceWorkbook ?? string.Empty;
            // The text after the ']' that follows the last '[' is taken as the sheet name.
            int open = sheet.LastIndexOf('[');
            int close = open < 0 ? -1 : sheet.IndexOf(']', open + 1);
            if (open >= 0 && close > open)
            {
                book = sheet.Substring(open + 1, close - open - 1);
                sheet = sheet.Substring(close + 1);
            }
            return string.Equals(book, sourceWorkbook ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(sheet, sourceWorksheet ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Adds the offsets to one corner and keeps its '$' markers as they were, so absolute and
        /// relative parts move alike; with rowOffset 6, $B$5 becomes $B$11. The checked addition
        /// throws OverflowException if the result leaves the int range.
        /// </summary>
        private static string ShiftCell(Match match, string columnGroup, string rowGroup,
            int rowOffset, int columnOffset)
        {
            int row = checked(ParsePositive(match.Groups[rowGroup].Value) + rowOffset);
            int column = checked(ColumnNumber(match.Groups[columnGroup].Value) + columnOffset);
            if (row < 1 || row > MaximumRow || column < 1 || column > MaximumColumn)
                throw new InvalidOperationException("A duplicated formula reference would be outside the worksheet.");
            return match.Groups[columnGroup + "abs"].Value + ColumnName(column) +
                match.Groups[rowGroup + "abs"].Value + row;
        }

        /// <summary>
        /// Pre-order walk over the whole tree. The caller sorts replacements itself, so the
        /// visiting order does not affect the result.
        /// </summary>
        private static IEnumerable<FormulaNode> EnumerateReferences(FormulaNode node)
        {
            if (node == null) yield break;
            if (node.Kind == FormulaNodeKind.Reference) yield return node;
            foreach (FormulaNode child in node.Children)
                foreach (FormulaNode reference in EnumerateReferences(child))
                    yield return reference;
        }

        /// <summary>
        /// Strips one pair of enclosing single quotes and turns each doubled quote inside into a
        /// single one, so 'It''s' becomes It's.
        /// </summary>
        private static string Unquote(string value)
        {
            string result = value ?? string.Empty;
            if (result.Length >= 2 && result[0] == '\'' && result[result.Length - 1] == '\'')
                result = result.Substring(1, result.Length - 2).Replace("''", "'");
            return result;
        }

        /// <summary>
        /// Returns 0 for anything that is not a positive int, and callers treat 0 as invalid.
        /// </summary>
        private static int ParsePositive(string value)
        {
            int result;
            return int.TryParse(value, out result) && result > 0 ? result : 0;
        }

        /// <summary>
        /// Reads letters as base 26 with no zero digit: A is 1, Z is 26, and AB is 1*26 + 2 = 28.
        /// </summary>
        private static int ColumnNumber(string value)
        {
            int result = 0;
            string text = (value ?? string.Empty).ToUpperInvariant();
            foreach (char character in text) result = checked(result * 26 + character - 'A' + 1);
            return result;
        }

        /// <summary>
        /// Inverse of ColumnNumber; subtracting one before each step accounts for the missing zero
        /// digit. For 28: 27 % 26 gives 'B', 27 / 26 leaves 1, then 0 % 26 gives 'A', so the result
        /// is AB. A value of 0 or less gives an empty string.
        /// </summary>
        private static string ColumnName(int value)
        {
            string result = string.Empty;
            while (value > 0) { value--; result = ((char)('A' + (value % 26))) + result; value /= 26; }
            return result;
        }

        /// <summary>
        /// One pending splice: the Length characters at Start are replaced with Text.
        /// </summary>
        private sealed class Replacement
        {
            internal Replacement(int start, int length, string text)
            { Start = start; Length = length; Text = text; }
            internal int Start { get; }
            internal int Length { get; }
            internal string Text { get; }
        }
    }
}
