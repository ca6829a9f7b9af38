using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Response containing a cellset returned in full.
    /// </summary>
    internal class CellsetResponse : Response
    {
        /// <summary>
        /// Gets or sets the cellset ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the dimensions on each axis.
        /// </summary>
        public CellsetAxis[] Axes { get; set; }

        /// <summary>
        /// Gets or sets the cell values.
        /// </summary>
        public CellsetCell[] Cells { get; set; }
    }

    /// <summary>
    /// Details of an axis.
    /// </summary>
    internal class CellsetAxis
    {
        /// <summary>
        /// Gets or sets the index of the axis. Columns = 0, Rows = 1 etc.
        /// </summary>
        public int Ordinal { get; set; }

        /// <summary>
        /// Gets or sets the number of tuples (each a row or column depending on axis).
        /// </summary>
        public int Cardinality { get; set; }

        /// <summary>
        /// Gets or sets the hierarchies that represent the dimensions on the axis.
        /// </summary>
        public Hierarchy[] Hierarchies { get; set; }

        /// <summary>
        /// Gets or sets the tuples on the axis.
        /// </summary>
        public CellsetAxisTuple[] Tuples { get; set; }
    }

    /// <summary>
    /// An axis with error code.
    /// </summary>
    internal class CellsetAxisResponse : CellsetAxis, IResponse
    {
        /// <summary>
        /// Gets or sets the error for the tuples on the axis.
        /// </summary>
        [JsonProperty("error")]
        public ErrorResponse Error { get; set; }
    }

    /// <summary>
    /// Row or column on an axis.
    /// </summary>
    internal class CellsetAxisTuple
    {
        /// <summary>
        /// Gets or sets the index of the row or column. Starting at 0 for the first row.
        /// </summary>
        public int Ordinal { get; set; }

        /// <summary>
        /// Gets or sets the members of the tuple.
        /// </summary>
        public TupleMember[] Members { get; set; }
    }

    /// <summary>
    /// Member of a tuple.
    /// </summary>
    internal class TupleMember : Member
    {
        /// <summary>
        /// Gets or sets display text (e.g. consolidation).
        /// </summary>
        public int DisplayInfo { get; set; }

        /// <summary>
        /// Gets or sets true if this consolidation member should be a above the element (i.e. Italic).
        /// </summary>
        public int DisplayInfoAbove { get; set; }
    }

    /// <summary>
    /// A value for a cell in a cellset.
    /// </summary>
    internal class CellsetCell
    {
        /// <summary>
        /// Gets or sets the index of the cell.
        /// </summary>
        /// <remarks>
        /// The cell will always be referenced by ordinal, the row and column are implicit.
        /// </remarks>
        public int Ordinal { get; set; }

        /// <summary>
        /// Gets or sets the value for the cell. Null if rule marked as transient.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the string used to format the value in the cell.
        /// </summary>
        /// <remarks>
        /// Returned only if cellpropertiesset etting called.
        /// </remarks>
        public string FormatString { get; set; }

        /// <summary>
        /// Gets or sets true if the cell can be updated.
        /// </summary>
        /// <remarks>
        /// Returned only if cellpropertiessetting called.
        /// </remarks>
        public int? Updateable { get; set; }

        /// <summary>
        /// Gets or sets true if there are valid values the cell can be set to.
        /// </summary>
        /// <remarks>
        /// Returned only if cellpropertiessetting called.
        /// </remarks>
        public bool? HasPicklist { get; set; }

        /// <summary>
        /// Gets or sets the list of valid values that the cell can be set to. Empty if picklist functionality is not used on the plan line, string is returned truncated to the first pair of single quotes if there are single quotes in the return value.
        /// </summary>
        /// <remarks>
        /// Force Server Shared picklist must be true for the values to be returned.
        /// </remarks>
        public string[] PicklistValues { get; set; }

        /// <summary>
        /// Gets or sets true if the cell has a drillthrough available.
        /// </summary>
        public bool? HasDrillthrough { get; set; }

        /// <summary>
        /// Gets or sets the values source/slice without dimension info (i.e. no picklist needs to be omitted).
        /// </summary>
        public Drillthrough[] DrillthroughScripts { get; set; }

        /// <summary>
        /// Gets or sets true if the cell has attached annotations.
        /// </summary>
        public bool? Annotated { get; set; }

        // TM1 doesn't like null objects returned as JSON for expanded navigation properties
        [JsonExtensionData]
        internal Dictionary<string, object> Properties { get; set; }
    }

    /// <summary>
    /// A value for a cell in a cellset.
    /// </summary>
    internal class CellsetCellResponse : CellsetCell, IResponse
    {
        /// <summary>
        /// Gets or sets an error (if one occurred).
        /// </summary>
        [JsonProperty("error")]
        public ErrorResponse Error { get; set; }
    }

    /// <summary>
    /// Custom properties for named objects.
    /// </summary>
    internal class Drillthrough : NamedObject
    {

    }
}
