using System;

namespace TalmeVio.Model
{
    /// <summary>	Handler for grid dimension events. </summary>
    public delegate void GridDimensionEventHandler(object sender, GridDimensionEventArgs e);

    /// <summary>	Handler for grid events. </summary>
    public delegate void GridEventHandler(object sender, GridEventArgs e);

    /// <summary>	Values that represent grid permissions. </summary>
    public enum GridPermissions
    {
        /// <summary> The menus option. </summary>
        Menus,
        /// <summary> Single clicking on a pivot or member cell to perform Drill or Slice operations. </summary>
        DimensionNavigation,
        /// <summary> The slicer members option. </summary>
        SlicerMembers,
        /// <summary> The column members option. </summary>
        ColumnMembers,
        /// <summary> The row members option. </summary>
        RowMembers,
        /// <summary> Double clicking on a pivot or member cell to drill into the next level (column) or next row number </summary>
        ColumnNavigation,
        /// <summary> Double clicking on a pivot or member cell to drill into the next level (row) or next column number </summary>
        RowNavigation,
        CanEditGridForm,
        CanEditGridHeader,
        CanEditGridFunctions,
        CanEditGridRows,
        CanEditGridRowFunctions,
        UserVariables,
        PivotTable,
        ManageTable,
        Deployed,
        Summaries
    }
}
