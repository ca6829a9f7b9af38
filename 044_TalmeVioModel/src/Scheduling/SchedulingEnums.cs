namespace TalmeVio.Model.Scheduling
{
    /// <summary>	Whether recipients of a schedule subscribe to it or may opt out.	</summary>
    public enum SubscriptionType
    {
        NoSubscription = 0,
        Opt_Out
    }

    /// <summary>	How often a schedule recurs.	</summary>
    public enum RecurrenceType
    {
        None = 0,
        Daily,
        Weekly,
        Monthly
    }

    /// <summary>	The file format a scheduled report is rendered to.	</summary>
    public enum ReportRenderType
    {
        Excel = 0,
        Pdf,
        PowerPoint,
        CommaSeparatedValues,
        TabSeparatedValues,
        EmbeddedImage
    }

    /// <summary>	Which part of the workbook a scheduled report renders.	</summary>
    public enum RenderAreaType
    {
        Sheet = 0,
        ActiveSheet,
        Multisheet,
        Book
    }
}
