/*
 * Groups metadata column-name constants into one nested static class per rowset, each value equal
 * to its name, so callers write Metadata.CubeMetadata.BASE_CUBE_NAME and the like.
 */
namespace TalmeVio.Data.MetadataColumns
{
    /// <summary>
    /// Column names of the metadata rowsets (the dictionaries GetMembers, GetLevels, GetCubes... return), by rowset.
    /// </summary>
    public static class Metadata
    {
        public static class DbMetadata
        {
            public const string XL3_TYPE = "XL3_TYPE";
        }

        public static class CubeMetadata
        {
            public const string BASE_CUBE_NAME = "BASE_CUBE_NAME";
        }

        public static class HierMetadata
        {
            public const string HIERARCHY_UNIQUE_NAME = "HIERARCHY_UNIQUE_NAME";
        }

        public static class LevelMetadata
        {
            public const string LEVEL_UNIQUE_NAME = "LEVEL_UNIQUE_NAME";
        }

        public static class MemberMetadata
        {
            /// <summary>
            /// CAPTION and MEMBER_CAPTION are separate keys, so a row holding one does not answer a
            /// lookup by the other.
            /// </summary>
            public const string CAPTION = "CAPTION";
            public const string MEMBER_CAPTION = "MEMBER_CAPTION";
        }

        public static class ViewMetadata
        {
            public const string VIEW_NAME = "VIEW_NAME";
        }
    }
}
