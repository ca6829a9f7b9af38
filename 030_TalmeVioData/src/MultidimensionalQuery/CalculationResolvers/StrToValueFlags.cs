namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
    /// <summary>
    /// Flags for the StrToValue function
    /// </summary>
    public enum StrToValueFlags
    {
        /// <summary>
        /// Parse the string in the context of the specific dimension. This is the default.
        /// </summary>
        CONSTRAINED = 0,
        /// <summary>
        /// Parse the string in the context of the entire Cube.
        /// </summary>
        UNCONSTRAINED = 1
    }
}
