namespace FormulaTracer.Core
{
    /// <summary>Direction in which formula dependencies are followed.</summary>
    public enum FormulaFlowDirection
    {
        /// <summary>
        /// Inflow follows precedents and Outflow follows dependents.
        /// </summary>
        Inflow,
        Outflow
    }
}
