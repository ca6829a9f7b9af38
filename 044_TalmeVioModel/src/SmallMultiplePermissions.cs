namespace TalmeVio.Model
{
    /// <summary>	What a user may do with a small multiple chart. </summary>
    public enum SmallMultiplePermissions
    {
        /// <summary> The menus option. </summary>
        Menus,
        /// <summary> Clicking points and members to drill or select. </summary>
        DimNavigation,
        /// <summary> Opening the chart designer. </summary>
        Design,
        /// <summary> Changing the dimension on the X axis. </summary>
        XAxis,
        /// <summary> Changing the dimension on the Y axis. </summary>
        YAxis,
        /// <summary> Changing the dimension on the Z axis. </summary>
        ZAxis,
        /// <summary> Changing the dimensions not on an axis. </summary>
        FreeAxis,
        /// <summary> Moving the chart. </summary>
        AllowPositioning,
        /// <summary> Resizing the chart. </summary>
        AllowResizing,
        /// <summary> Changing the chart's data in Excel. </summary>
        IsEditableInExcel,
        /// <summary> Changing the filter context. </summary>
        AllowFilterContext,
        /// <summary> Changing the hierarchies charted. </summary>
        AllowHierarchyChanges
    }
}
