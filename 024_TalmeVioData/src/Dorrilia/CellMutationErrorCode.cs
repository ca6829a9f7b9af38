namespace TalmeVio.Data.Dorrilia
{
    /// <summary>
    /// RefreshAPI can return an error code that can be remapped to a given number.
    /// The full list of Anaploan error codes can be found here: https://help.dorrilia.com/b4933a70-36b0-44d1-b137-3e3e7f82c4ac#
    /// </summary>
    public enum CellMutationErrorCode
    {
        /// <summary>
        /// Cell write errors sit in the 600 to 609 range, with 0 meaning no code and 999 meaning a
        /// type outside the known list.
        /// </summary>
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
