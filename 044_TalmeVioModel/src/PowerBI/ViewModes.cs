namespace TalmeVio.Model.PowerBI
{
    /// <summary>	The mode a Power BI report is shown in.	</summary>
    public enum ViewModes
    {
        View = 0
    }
}
