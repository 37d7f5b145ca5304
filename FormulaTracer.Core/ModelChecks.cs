/*
 * Defines the kinds of finding a model check can report, a flag set for choosing which checks to
 * run, and the content classes a check distinguishes.
 */
using System;

namespace FormulaTracer.Core
{
    /// <summary>Identifies finding categories produced by the model checker.</summary>
    public enum ModelCheckKind
    {
        ExcelError,
        BrokenReference,
        ExternalWorkbookReference,
        InconsistentFormula,
        HardcodeInterruption,
        BlankInterruption,
        ConstantFormula,
        HardcodedConstantInFormula,
        BrokenDefinedName,
        VolatileFunction,
        HiddenWorksheet,
        VeryHiddenWorksheet,
        HiddenRows,
        HiddenColumns,
        ReferenceToBlankCell
    }

    /// <summary>Selects a subset of model-check categories.</summary>
    [Flags]
    public enum ModelCheckChecks
    {
        /// <summary>
        /// Each check is a single bit, so selections combine with | and are tested with &amp;.
        /// </summary>
        None = 0,
        ExcelErrors = 1 << 0,
        BrokenReferences = 1 << 1,
        ExternalWorkbookReferences = 1 << 2,
        InconsistentFormulas = 1 << 3,
        HardcodeInterruptions = 1 << 4,
        BlankInterruptions = 1 << 5,
        ConstantFormulas = 1 << 6,
        HardcodedConstantsInFormulas = 1 << 7,
        BrokenDefinedNames = 1 << 8,
        VolatileFunctions = 1 << 9,
        HiddenStructure = 1 << 10,
        ReferencesToBlankCells = 1 << 11,
        /// <summary>
        /// Recommended, value 379, leaves out external workbook references, hardcoded constants in
        /// formulas, volatile functions, hidden structure and references to blank cells.
        /// </summary>
        Recommended =
            ExcelErrors | BrokenReferences |
            InconsistentFormulas | HardcodeInterruptions | BlankInterruptions |
            ConstantFormulas | BrokenDefinedNames,
        /// <summary>
        /// All sets all twelve single bits, value 4095.
        /// </summary>
        All =
            ExcelErrors | BrokenReferences | ExternalWorkbookReferences |
            InconsistentFormulas | HardcodeInterruptions | BlankInterruptions |
            ConstantFormulas | HardcodedConstantsInFormulas | BrokenDefinedNames |
            VolatileFunctions | HiddenStructure | ReferencesToBlankCells
    }

    /// <summary>Describes the content category used by the model checker.</summary>
    public enum ModelCheckContentKind
    {
        Empty,
        Formula,
        Constant
    }
}
