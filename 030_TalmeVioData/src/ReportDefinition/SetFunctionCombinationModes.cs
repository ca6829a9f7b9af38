namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Values start at 1, so default(SetFunctionCombinationModes) is 0 and names no mode. Code that
    /// reads an unset field must handle 0 separately.
    /// </summary>
    public enum SetFunctionCombinationModes
    {
        // These values are deliberate
        //  any changes will affect compatibility
        Union = 1,
        Intersection = 2,
        Exclude = 3,
        UnionAll = 4,  // For some servers only, UnionAll removes the Distinct Function call in the SQL.
        // UnionAll should only be used
        // If the user is using an additional distinct on
        //  calculated columns ( Member/Set )
        //   "COUNT(DISTINCT [Channel].[Channel].&[Auction])"
        Pipe = 5,  // Filter then rank: each set function works on the result of the one before.
    }
}
