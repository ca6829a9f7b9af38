namespace TalmeVio.Model
{
    /// <summary>
    /// How the members of a multidimensional report are laid out.
    /// </summary>
    public enum MultidimensionalLayouts
    {
        Compact,
        Standard,
        Outline,
        Tabular,
        List,
        PageRows,
        OlapAsSSAS
    }
}
