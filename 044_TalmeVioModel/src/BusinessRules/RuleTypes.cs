namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// The kinds of business rule; stored in workbooks as their integer value.
    /// </summary>
    public enum RuleTypes
    {
        PastYear,
        Current,
        FutureMonth,
        Actual,
        Forecast,
        Plan,
        Revenue,
        Expense,
        Total,
        Subtotal,
        Create,
        Delete,
        Upsert,
        Reset,
        Signage,
        Sentiment
    }
}
