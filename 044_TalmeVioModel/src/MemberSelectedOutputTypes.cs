namespace TalmeVio.Model
{
    /// <summary>	What a selected member writes to its output cell.	</summary>
    public enum MemberSelectedOutputTypes
    {
        UniqueName = 0,
        Caption
    }
}
