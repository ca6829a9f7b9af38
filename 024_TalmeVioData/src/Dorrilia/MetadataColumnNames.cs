namespace TalmeVio.Data.Dorrilia
{
    /// <summary>
    /// Column names of the dimension and hierarchy metadata rowsets the Dorrilia accessor reads.
    /// </summary>
    internal static class DAXColumns
    {
        public const string DimName = "DIMENSION_NAME";
        public const string DefaultHierarchy = "DEFAULT_HIERARCHY";
        public const string Hierarchy_HierarchyName = "HIERARCHY_NAME";
        public const string Hierarchy_HierarchyUniqueName = "HIERARCHY_UNIQUE_NAME";
    }

    /// <summary>
    /// Column names of the cube and hierarchy metadata rowsets and of member properties.
    /// </summary>
    internal static class PropertyId
    {
        public const string CUBE_NAME = "CUBE_NAME";
        public const string HIERARCHY_NAME = "HIERARCHY_NAME";
        public const string HIERARCHY_UNIQUE_NAME = "HIERARCHY_UNIQUE_NAME";
    }
}
