/*
 * Assigns each collected cell one category and returns the categories in input order, one per
 * non-null cell. Cells are first indexed by row and column, so a formula can be compared with the
 * cells directly left of it and above it. Non-formula cells are categorized from their own
 * data-validation flag and content kind. Formulas not matching a neighbour are then tested for
 * workbook brackets, a sheet marker and, through a parse, for any reference at all. Cancellation
 * is polled and progress reported every 256 cells, and progress is reported once more at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FormulaTracer.Core
{
    /// <summary>
    /// Classifies already-collected used-range cells without interpreting data values.
    /// </summary>
    public sealed class FormulaMapClassifier
    {
        /// <summary>
        /// Runs the full classification without progress reporting or cancellation polling.
        /// </summary>
        public IReadOnlyList<FormulaMapClassification> Classify(IEnumerable<FormulaMapCell> cells)
        {
            return Classify(cells, null, null);
        }

        /// <summary>Classifies cells while reporting cooperative progress and polling cancellation.</summary>
        public IReadOnlyList<FormulaMapClassification> Classify(
            IEnumerable<FormulaMapCell> cells,
            Action<int, int> reportProgress,
            Func<bool> cancellationRequested)
        {
            // A null sequence and null cells are dropped first, so a null or empty input returns
            // an empty list after a single (0, 0) progress report.
            var source = (cells ?? Enumerable.Empty<FormulaMapCell>()).Where(cell => cell != null).ToArray();
            // Two cells with the same row and column make ToDictionary throw, so positions must be
            // unique.
            var cellsByPosition = source.ToDictionary(cell => Key(cell.Row, cell.Column));
            var result = new List<FormulaMapClassification>(source.Length);
            for (var index = 0; index < source.Length; index++)
            {
                // True when index is a multiple of 256, including 0; for 600 cells the checks run
                // at 0, 256 and 512, followed by the final (600, 600) report.
                if ((index & 0xFF) == 0)
                {
                    if (cancellationRequested != null && cancellationRequested()) throw new OperationCanceledException();
                    if (reportProgress != null) reportProgress(index, source.Length);
                }
                var cell = source[index];
                FormulaMapCategory category;
                if (cell.ContentKind != FormulaMapContentKind.Formula)
                {
                    // Data validation outranks the content kind, and any kind other than text or
                    // number counts as empty.
                    category = cell.HasDataValidation ? FormulaMapCategory.DataValidation
                        : cell.ContentKind == FormulaMapContentKind.Text ? FormulaMapCategory.Text
                        : cell.ContentKind == FormulaMapContentKind.Number ? FormulaMapCategory.Number
                        : FormulaMapCategory.Empty;
                }
                else
                {
                    // Offsets are row then column, so (0, -1) is the cell to the left and (-1, 0)
                    // the cell above.
                    var matchingLeft = SameFormula(cellsByPosition, cell, 0, -1);
                    var matchingAbove = SameFormula(cellsByPosition, cell, -1, 0);
                    // A match with either neighbour is tested before the reference tests below, so
                    // a copied formula that reaches another workbook or sheet is still put in a
                    // copied category.
                    if (matchingLeft || matchingAbove)
                    {
                        category = matchingLeft && matchingAbove ? FormulaMapCategory.CopiedAcrossAndDown
                            : matchingLeft ? FormulaMapCategory.CopiedAcross
                            : FormulaMapCategory.CopiedDown;
                    }
                    else if (ContainsOutsideText(cell.FormulaA1, '[') && ContainsOutsideText(cell.FormulaA1, ']'))
                    {
                        // Both brackets must appear outside string literals; their order is not
                        // checked.
                        category = FormulaMapCategory.ExternalWorkbookReference;
                    }
                    else if (ContainsOutsideText(cell.FormulaA1, '!'))
                    {
                        // Reached only when the two brackets are not both present, so a single '!'
                        // outside string literals is enough.
                        category = FormulaMapCategory.OtherWorksheetReference;
                    }
                    else if (!HasReference(cell.FormulaA1)) category = FormulaMapCategory.FormulaWithoutReferences; else category = FormulaMapCategory.UniqueFormula;
                }
                result.Add(new FormulaMapClassification(cell, category));
            }
            if (reportProgress != null) reportProgress(source.Length, source.Length);
            return result;
        }

        /// <summary>
        /// Compares R1C1 text ignoring case, a notation in which a formula filled across or down
        /// keeps the same relative offsets; the neighbour's content kind is not checked, and an
        /// empty source formula never matches.
        /// </summary>
        private static bool SameFormula(IDictionary<long, FormulaMapCell> cells, FormulaMapCell source, int rowOffset, int columnOffset)
        {
            FormulaMapCell adjacent;
            return cells.TryGetValue(Key(source.Row + rowOffset, source.Column + columnOffset), out adjacent)
                && !string.IsNullOrEmpty(source.FormulaR1C1)
                && string.Equals(source.FormulaR1C1, adjacent.FormulaR1C1, StringComparison.OrdinalIgnoreCase);
        }
        private static bool HasReference(string formula)
        {
            // Parses the A1 text on each call; for example =1+2 has no reference, while =A1*2
            // does.
            return HasReference(new FormulaParser().Parse(formula).Root);
        }

        private static bool HasReference(FormulaNode node)
        {
            if (node == null) return false;
            // A node of Unknown kind also counts as a reference, which keeps such a formula out of
            // the no-reference category.
            if (node.Kind == FormulaNodeKind.Reference || node.Kind == FormulaNodeKind.Unknown) return true;
            // Names other than TRUE and FALSE are treated as references, so =TRUE stays
            // reference-free while a defined name does not.
            if (node.Kind == FormulaNodeKind.Name && !string.Equals(node.Text, "TRUE", StringComparison.OrdinalIgnoreCase) && !string.Equals(node.Text, "FALSE", StringComparison.OrdinalIgnoreCase)) return true;
            return node.Children.Any(HasReference);
        }
        private static bool ContainsOutsideText(string formula, char expected)
        {
            var inText = false;
            for (var index = 0; index < (formula ?? string.Empty).Length; index++)
            {
                var character = formula[index];
                if (character == '"')
                {
                    // Inside a string a doubled quote is an escaped quote and is skipped without
                    // leaving the string, so in ="a""!" the '!' stays inside the text.
                    if (inText && index + 1 < formula.Length && formula[index + 1] == '"') index++; else inText = !inText;
                    continue;
                }
                if (!inText && character == expected) return true;
            }
            return false;
        }
        /// <summary>
        /// Puts the row above bit 20 and the column in the low bits; row 3, column 2 gives 3 *
        /// 1048576 + 2 = 3145730.
        /// </summary>
        private static long Key(int row, int column) { return ((long)row << 20) | (uint)column; }
    }
}
