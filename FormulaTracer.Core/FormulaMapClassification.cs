/*
 * Immutable holders for cell data used to build a formula map. FormulaMapCell keeps a cell's
 * position, its formula text in A1 and R1C1 form, its content kind and whether it has data
 * validation; null formula text becomes an empty string. FormulaMapClassification pairs such a
 * cell with a category and can only be created inside this assembly.
 */
namespace FormulaTracer.Core
{
    public sealed class FormulaMapCell
    {
        /// <summary>
        /// The content kind defaults to Formula and the validation flag to false, so callers can
        /// pass only the position and the two formula texts.
        /// </summary>
        public FormulaMapCell(
            int row,
            int column,
            string formulaA1,
            string formulaR1C1,
            FormulaMapContentKind contentKind = FormulaMapContentKind.Formula,
            bool hasDataValidation = false)
        {
            Row = row;
            Column = column;
            FormulaA1 = formulaA1 ?? string.Empty;
            FormulaR1C1 = formulaR1C1 ?? string.Empty;
            ContentKind = contentKind;
            HasDataValidation = hasDataValidation;
        }

        public int Row { get; }

        public int Column { get; }

        public string FormulaA1 { get; }

        public string FormulaR1C1 { get; }

        public FormulaMapContentKind ContentKind { get; }

        public bool HasDataValidation { get; }
    }

    public sealed class FormulaMapClassification
    {
        internal FormulaMapClassification(
            FormulaMapCell cell,
            FormulaMapCategory category)
        {
            Cell = cell;
            Category = category;
        }

        public FormulaMapCell Cell { get; }

        public FormulaMapCategory Category { get; }
    }
}
