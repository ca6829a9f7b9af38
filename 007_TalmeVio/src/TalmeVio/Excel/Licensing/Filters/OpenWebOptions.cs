namespace TalmeVio.Excel.Licensing.Filters
{
    /// <summary>The state of a licence, as the licence module records it. The default is a refused request.</summary>
    public enum OpenWebOptions
    {
        RequestInvalid,
        ServerRejected,
        ServerUnavailable,
        ServerUsageExceeded,
        UsageExceeded,
        CancellationReceived,
        Evaluation,
        ValidLicense,
        Forecast,
        Viewer,
        Designer,
        BudgetAdmin
    }
}
