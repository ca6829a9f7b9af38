namespace TalmeVio
{
    /// <summary>
    /// How conditions are combined.
    /// </summary>
    public enum LogicalTypes
    {
        And,
        Or
    }
}
