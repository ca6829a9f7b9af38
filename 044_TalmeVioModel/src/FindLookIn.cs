namespace TalmeVio.Model
{
    /// <summary>	Values that represent where a find looks in. </summary>
    public enum FindLookIn
    {
        /// <summary>
        /// Formulas is fixed at 0, so a find looks in formulas unless Values is chosen.
        /// </summary>
        Formulas = 0,
        Values
    }
}
