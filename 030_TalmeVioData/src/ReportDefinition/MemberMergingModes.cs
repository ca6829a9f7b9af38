namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// The modes for merging members in SampleMemberSet_NewMethod
    /// </summary>
    public enum MemberMergingModes
    {
        /// <summary>
        /// None is zero, so an unset field means no merging.
        /// </summary>
        None,
        ByName,
        AncestorAttributes,
    }
}
