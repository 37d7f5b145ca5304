namespace FormulaTracer.Core
{
    /// <summary>
    /// Categorie die een cel in een werkbladkaart vertegenwoordigt.
    /// </summary>
    public enum FormulaMapCategory
    {
        /// <summary>
        /// UniqueFormula is kept apart from the copied-across, copied-down and both categories.
        /// </summary>
        UniqueFormula,
        ExternalWorkbookReference,
        OtherWorksheetReference,
        FormulaWithoutReferences,
        CopiedAcross,
        CopiedDown,
        CopiedAcrossAndDown,
        DataValidation,
        Text,
        Number,
        Empty
    }

    /// <summary>
    /// Soort inhoud van een cel in een werkbladkaart.
    /// </summary>
    public enum FormulaMapContentKind
    {
        Formula,
        Text,
        Number,
        Empty
    }
}
