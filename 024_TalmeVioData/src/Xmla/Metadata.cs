namespace TalmeVio.Xmla
{
    /// <summary>
    /// Values of the OLAP schema rowsets' numbered columns (OLE DB for OLAP numbering) that the accessors write.
    /// </summary>
    public static class Metadata
    {
        /// <summary>LEVEL_ORIGIN: where a level comes from; 1 is a level defined in the source's own hierarchy.</summary>
        public enum Origin
        {
            PersistSource = 1
        }

        /// <summary>LEVEL_TYPE (MDLEVEL_TYPE_*).</summary>
        public enum LevelType
        {
            Regular = 0
        }

        /// <summary>PROPERTY_TYPE (MDPROP_*).</summary>
        public enum PropertyType
        {
            Member = 1
        }

        /// <summary>PROPERTY_VISIBILITY (MDPROP_VISIBLE).</summary>
        public enum PropertyVisibility
        {
            Visible = 1
        }

        /// <summary>MEMBER_TYPE (MDMEMBER_TYPE_*).</summary>
        public enum MemberType
        {
            Regular = 1
        }
    }
}
