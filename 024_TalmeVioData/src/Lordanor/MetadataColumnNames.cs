/*
 * Holds string constants for Lordanor metadata columns, each value equal to its own name, split
 * between Columns (cube, catalog and dimension rows) and MdStrings (member, level and property
 * rows). The classes keep no state and run no code. Each value is the literal key text, so
 * changing a value changes which column it names.
 */
namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// Column names of the cube, catalog and dimension metadata rowsets the Lordanor accessor builds.
    /// </summary>
    internal static class Columns
    {
        /// <summary>
        /// Names are kept in alphabetical order; a new one belongs in that order, with its value
        /// equal to its name.
        /// </summary>
        public const string CATALOG_NAME = "CATALOG_NAME";
        public const string CUBE_CAPTION = "CUBE_CAPTION";
        public const string CUBE_NAME = "CUBE_NAME";
        public const string CUBE_TYPE = "CUBE_TYPE";
        public const string DATE_MODIFIED = "DATE_MODIFIED";
        public const string DEFAULT_HIERARCHY = "DEFAULT_HIERARCHY";
        public const string DESCRIPTION = "DESCRIPTION";
        public const string DIMENSION_CAPTION = "DIMENSION_CAPTION";
        public const string DIMENSION_NAME = "DIMENSION_NAME";
        public const string DIMENSION_ORDINAL = "DIMENSION_ORDINAL";
        public const string DIMENSION_TYPE = "DIMENSION_TYPE";
        /// <summary>
        /// These two texts are also declared in MdStrings with the same values, so changing one
        /// class alone would make the two disagree about the same column.
        /// </summary>
        public const string DIMENSION_UNIQUE_NAME = "DIMENSION_UNIQUE_NAME";
        public const string HIERARCHY_UNIQUE_NAME = "HIERARCHY_UNIQUE_NAME";
        public const string IS_DRILLTHROUGH_ENABLED = "IS_DRILLTHROUGH_ENABLED";
        public const string IS_WRITE_ENABLED = "IS_WRITE_ENABLED";
        public const string LAST_DATA_UPDATE = "LAST_DATA_UPDATE";
        public const string ROLES = "ROLES";
        public const string XL3_CATALOG_CAPTION = "XL3_CATALOG_CAPTION";
    }

    /// <summary>
    /// Column names of the member, level and property metadata rowsets the Lordanor accessor builds.
    /// </summary>
    internal static class MdStrings
    {
        /// <summary>
        /// Alphabetical like Columns. Being const, each value is copied into the code that uses it
        /// at build time, so a changed value needs that code rebuilt.
        /// </summary>
        public const string CHILDREN_CARDINALITY = "CHILDREN_CARDINALITY";
        public const string DATA_TYPE = "DATA_TYPE";
        public const string DIMENSION_UNIQUE_NAME = "DIMENSION_UNIQUE_NAME";
        public const string HIERARCHY_UNIQUE_NAME = "HIERARCHY_UNIQUE_NAME";
        public const string LEVEL_NUMBER = "LEVEL_NUMBER";
        public const string LEVEL_UNIQUE_NAME = "LEVEL_UNIQUE_NAME";
        public const string MEMBER_CAPTION = "MEMBER_CAPTION";
        public const string MEMBER_KEY = "MEMBER_KEY";
        public const string MEMBER_NAME = "MEMBER_NAME";
        public const string MEMBER_ORDINAL = "MEMBER_ORDINAL";
        public const string MEMBER_TYPE = "MEMBER_TYPE";
        public const string MEMBER_UNIQUE_NAME = "MEMBER_UNIQUE_NAME";
        public const string PARENT_UNIQUE_NAME = "PARENT_UNIQUE_NAME";
        public const string PROPERTY_CAPTION = "PROPERTY_CAPTION";
        public const string PROPERTY_IS_VISIBLE = "PROPERTY_IS_VISIBLE";
        public const string PROPERTY_NAME = "PROPERTY_NAME";
        public const string PROPERTY_TYPE = "PROPERTY_TYPE";
        public const string PROPERTY_VISIBILITY = "PROPERTY_VISIBILITY";
        /// <summary>
        /// Like XL3_CATALOG_CAPTION in Columns, this is the only XL3_-prefixed name in its class.
        /// </summary>
        public const string XL3_HAS_CHILDREN = "XL3_HAS_CHILDREN";
    }
}
