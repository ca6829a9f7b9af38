namespace TalmeVio.Model.Import.Proclarity
{
    /// <summary>	Whether a custom calculation is an MDX member or a named set.	</summary>
    public enum CustomCalculationType
    {
        MDX = 0,
        Set
    }
}
