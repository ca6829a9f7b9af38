namespace TalmeVio.Model
{
    /// <summary>	Values that represent directions. </summary>
    public enum Directions
    {
        /// <summary>
        /// Horizontal is the first member, so it is the default value.
        /// </summary>
        Horizontal,
        Vertical,
        Unordered
    }
}
