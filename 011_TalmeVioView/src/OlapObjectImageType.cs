/*
 * Image kinds for OLAP and tabular metadata nodes: cubes, folders, dimensions, hierarchies,
 * levels, measures, members, tables and typed columns.
 */
namespace TalmeVio.View
{
    /// <summary>
    /// Values are implicit, counting from Cube at 0, so inserting or reordering members shifts
    /// every later number wherever that number is stored or compared.
    /// </summary>
    public enum OlapObjectImageType
    {
        Cube,
        DisplayFolder,
        DisplayFolderMoreFolder,
        DimensionStandard,
        DimensionMeasures,
        HierarchyUser,
        HierarchyAttribute,
        HierarchyParentchild,
        /// <summary>
        /// LevelAll is 8, then Level1 to Level12 run from 9 to 20 in order, twelve depth images in
        /// all.
        /// </summary>
        LevelAll,
        Level1,
        Level2,
        Level3,
        Level4,
        Level5,
        Level6,
        Level7,
        Level8,
        Level9,
        Level10,
        Level11,
        Level12,
        MeasureGroup,
        Measure,
        MeasureCalculated,
        Member,
        MemberCalculated,
        Kpi,
        NamedSet,
        Slicer,
        /// <summary>
        /// Table and column images, with one column variant per data type and one for aggregates.
        /// </summary>
        Table,
        Column,
        ColumnBoolean,
        ColumnDateTime,
        ColumnNumeric,
        ColumnString,
        ColumnAggregate,
        Asterisk,
        MemberProperty,
        // Used by the view-models, web pages and task panes; no earlier member stands for these.
        Unknown,
        DimensionOpen,
        Dimension_Hierarchy,
        Hierarchy_Level,
        Levels,
        ParameterDimensionMeasure,
        TabularDAXMeasure,
        TabularDisplayFolder,
        TabularHierarchy,
        TabularMetadata,
    }
}
