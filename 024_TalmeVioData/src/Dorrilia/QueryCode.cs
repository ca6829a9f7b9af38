namespace TalmeVio.Data.Dorrilia
{
    /// <summary>
    /// Codes in the 100s describe query results and those in the 200s describe mutation results;
    /// Success is 0.
    /// </summary>
    public enum QueryCode
    {
        Success = 0,
        Failure = 100,
        Timeout = 101,
        QueryInvalid = 102,
        MetadataStale = 103,
        ResourceNotRecognised = 104, //eg can't find a list of that name
        ModelUnavailable = 105, //model is busy
        QueryCancelled = 106,
        QueryInProgress = 107,
        QueryMalformed = 108,
        MutationInvalid = 202,
        DataStale = 203,
        AccessDenied = 204,
        AwaitingSubmission = 205
    }
}
