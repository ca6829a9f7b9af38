namespace TalmeVio.Model.PowerBI
{
    /// <summary>	How an embedded Power BI page is fitted to its frame; the name is passed to the embed.	</summary>
    public enum DisplayOptions
    {
        FitToPage = 0,
        FitToWidth,
        ActualSize
    }
}
