namespace TalmeVio.Model
{
    /// <summary>
    /// The cell reference style of formulas.
    /// </summary>
    public enum ReferenceStyles
    {
        A1,
        R1C1
    }
}
