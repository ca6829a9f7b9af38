/*
 * Query outcome codes: 0 is success, the 100 range covers query failures and states, and the 200
 * range covers mutation, data and access outcomes.
 */
namespace TalmeVio.Data.Dorrilia
{
    public enum QueryCode
    {
        Success = 0,
        Failure = 100,
        Timeout = 101,
        QueryInvalid = 102,
        MetadataStale = 103,
        ResourceNotRecognised = 104,
        ModelUnavailable = 105,
        QueryCancelled = 106,
        QueryInProgress = 107,
        QueryMalformed = 108,

        MutationInvalid = 202,
        DataStale = 203,
        AccessDenied = 204,
        AwaitingSubmission = 205
    }
}
