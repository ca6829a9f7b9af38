namespace TalmeVio.Model
{
    /// <summary>	Values that represent drill indicator styles. </summary>
    public enum DrillIndicatorStyles
    {
        /// <summary>
        /// PlusMinus is fixed at 0, which makes it the default for an unset field.
        /// </summary>
        PlusMinus = 0,
        Arrow
    }
}
