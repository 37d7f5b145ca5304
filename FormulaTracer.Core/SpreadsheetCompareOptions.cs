namespace FormulaTracer.Core
{
    /// <summary>Axis along which two worksheets are aligned.</summary>
    public enum SpreadsheetAlignmentAxis
    {
        Rows,
        Columns
    }

    /// <summary>Side on which an alignment gap is inserted.</summary>
    public enum SpreadsheetAlignmentInsertSide
    {
        /// <summary>
        /// Gap side is relative to the two sheets being compared.
        /// </summary>
        Left,
        Right
    }

    /// <summary>Selects whether formulas or values are compared.</summary>
    public enum SpreadsheetCompareMode
    {
        /// <summary>
        /// Formulas compares formula text; Values compares calculated results.
        /// </summary>
        Formulas,
        Values
    }
}
