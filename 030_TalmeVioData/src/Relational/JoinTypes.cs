namespace TalmeVio.Data.Relational
{
    /// <summary>Enumeration of indicating a type of relational join.</summary>
    public enum JoinTypes
    {
        Inner = 0,
        LeftOuter = 1,
        RightOuter = 2,
        FullOuter = 3,
        Cross = 4,
    }
}
