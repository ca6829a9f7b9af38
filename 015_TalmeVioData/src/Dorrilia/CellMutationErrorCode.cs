/*
 * Error codes for rejected cell mutations: 600 to 609 name specific reasons, 0 means no reason was
 * given, and 999 marks an unrecognised error type.
 */
namespace TalmeVio.Data.Dorrilia
{
    public enum CellMutationErrorCode
    {
        NotSpecified = 0,
        InvisibleCell = 600,
        ReadOnlyCell = 601,
        InvalidCell = 602,
        UnsupportedValueType = 603,
        UnrecognisedValueType = 604,
        ValueMismatch = 605,
        EntityTypeMismatch = 606,
        ValueTypeMismatch = 607,
        UnrecognisedCurrentMemberName = 608,
        UnrecognisedMemberName = 609,
        UnknownErrorType = 999
    }
}
