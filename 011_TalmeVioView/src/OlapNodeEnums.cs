namespace TalmeVio.View
{
    using System.Xml.Serialization;

    /// <summary>
    /// Enum of usually our primary object types in OLAP
    /// </summary>
    public enum OlapObjectType
    {
        Cube,
        DisplayFolder,
        Dimension,
        Hierarchy,
        Level,
        MeasureGroup,
        Measure,
        Member,
        Kpi,
        NamedSet,
        TupleSet,
        Slicer,
        Custom,
        CustomMdx,
        MemberProperty,
        TupleArray,
        Range,
        /// <summary>
        /// Lets tabular aggregate measures share the OLAP type system.
        /// </summary>
        TabularAggregateMeasure,
        // Used by the view-models, web pages and task panes; no earlier member stands for these.
        Axis,
        ReportAxis,
        Tuple,
        SlicerRef,
        CalculatedMeasure,
        LocalCalculatedMeasureGroup,
        Measures,
        MeasuresHierarchy,
        MEASURES_HIERARCHY_LEVEL,
        NamedSetFolder,
    }

    public enum SortOrder
    {
        CubeDefined,
        Alphabetical,
    }

    public enum TopBottom
    {
        Top,
        Bottom,
    }

    /// <summary>
    /// Enum of display style for dimensions in pivot tables.  The style can be
    /// either "Folder->Dimension->Hierarchy" (default) or "Folder->Hierarchy"
    /// </summary>
    public enum DimensionDisplayStyle
    {
        DimensionFolderHierarchy,
        FolderDimensionHierarchy,
    }
}
