using Newtonsoft.Json;

namespace TalmeVio.Data.TM1
{
    /// <summary>
    /// Parameters to send with an Http Json request.
    /// </summary>
    internal class HttpJsonParameters
    {
    }

    /// <summary>
    /// Execute an MDX query.
    /// </summary>
    internal class ExecuteMDXParameters : HttpJsonParameters
    {
        /// <summary>
        /// Gets or sets the MDX expression to execute.
        /// </summary>
        public string MDX { get; set; }
    }

    /// <summary>
    /// Update a value in a cube.
    /// One Cube and one ReferenceCell is required.
    /// The Cube is specified by either its name or the cube object.
    /// The ReferenceCell is specified by either a set of elements or an MDX query that returns a single cell.
    /// </summary>
    internal abstract class UpdateParameters : HttpJsonParameters
    {
        /// <summary>
        /// Gets or sets the cube.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Cube ReferenceCube { get; set; }

        /// <summary>
        /// Gets or sets the bind to the cube parameter (rather than cube).
        /// </summary>
        [JsonProperty("ReferenceCube@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public CubeReference ReferenceCubeReference { get; set; }

        /// <summary>
        /// Gets or sets the reference cell.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] ReferenceCell { get; set; }

        /// <summary>
        /// Gets or sets the bind to the reference cell parameter (rather than reference cell).
        /// </summary>
        [JsonProperty("ReferenceCell@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference[] ReferenceCellReference { get; set; }

        /// <summary>
        /// Gets or sets the value to update. Null if rule marked as transient.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Common parameters used when updating cells in one or more cubes.
    /// </summary>
    internal class UpdateCubeParameters : UpdateParameters
    {
        /// <summary>
        /// Gets or sets the cube to update.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Cube Cube { get; set; }

        /// <summary>
        /// Gets or sets the bind to the cube parameter (rather than cube).
        /// </summary>
        [JsonProperty("Cube@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public CubeReference CubeReference { get; set; }

        /// <summary>
        /// Gets or sets the slices on the axis.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Slice { get; set; }

        /// <summary>
        /// Gets or sets the bind to the slice parameter (rather than slice).
        /// </summary>
        [JsonProperty("Slice@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference[] SliceReference { get; set; }

        /// <summary>
        /// Gets or sets the list of cells to update.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public CellDescriptor[] Cells { get; set; }
    }

    /// <summary>
    /// Update a single cell in a cellset.
    /// </summary>
    internal class UpdateCellsetParameters : UpdateParameters
    {
        /// <summary>
        /// Gets or sets the id of the cellset to update.
        /// </summary>
        [JsonProperty("Cellset@odata.bind")]
        public CellsetReference CellsetReference { get; set; }

        /// <summary>
        /// Gets or sets the start of the range of cells.
        /// </summary>
        public int BeginOrdinal { get; set; }

        /// <summary>
        /// Gets or sets the end of the range of cells. If not specified then only the start ordinal will be used.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? EndOrdinal { get; set; }
    }

    /// <summary>
    /// Common parameters used when updating cells in one or more cubes.
    /// </summary>
    internal class UpdateCellsParameters : HttpJsonParameters
    {
        /// <summary>
        /// Different ordering elements can be specified.
        /// </summary>
        internal enum UpdateOrder
        {
            /// <summary>
            /// No significance to ordering.
            /// </summary>
            NoOrder = 0,

            /// <summary>
            /// Ordered by hierarchy level.
            /// </summary>
            ByLevel = 1
        }

        /// <summary>
        /// The order is written as its integer value under "Order". The enum property is ignored by
        /// the serializer, so the wire format stays numeric (0 or 1) whatever the enumeration names
        /// are.
        /// </summary>
        [JsonProperty("Order")]
        private int _order;

        /// <summary>
        /// Gets or sets the order the cells should be updated in.
        /// </summary>
        [JsonIgnore]
        public UpdateOrder Order { get { return (UpdateOrder)_order; } set { _order = (int)value; } }
    }

    /// <summary>
    /// Perform an update on multiple cells at once.
    /// </summary>
    internal class UpdateCellsetCellsParameters : UpdateCellsParameters
    {
        /// <summary>
        /// Gets or sets the name of the cellset previously created.
        /// This is a reference to the cellset created in the state of the client connection.
        /// </summary>
        [JsonProperty("Cellset@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public CellsetReference CellsetReference { get; set; }

        /// <summary>
        /// Gets or sets the updates.
        /// </summary>
        public CellsetUpdate[] Updates { get; set; }
    }

    /// <summary>
    /// Parameters to update a single cell on a created cellset.
    /// </summary>
    internal class CellsetUpdate : UpdateParameters
    {
        /// <summary>
        /// Gets or sets the ordinal (cell index) of the cell to update.
        /// </summary>
        public int Ordinal { get; set; }
    }

    /// <summary>
    /// Perform an update on multiple cells at once.
    /// </summary>
    internal class UpdateCubeCellsParameters : UpdateCellsParameters
    {
        /// <summary>
        /// Gets or sets the bind to the cube parameter (rather than cube).
        /// </summary>
        [JsonProperty("Cube@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public CubeReference CubeReference { get; set; }

        /// <summary>
        /// Gets or sets the updates.
        /// </summary>
        public CubeUpdate[] Updates { get; set; }
    }

    /// <summary>
    /// Parameters to update a single cell on a specified cube.
    /// </summary>
    internal class CubeUpdate : UpdateParameters
    {
        /// <summary>
        /// Gets or sets the tuple to update.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Tuple { get; set; }

        /// <summary>
        /// Gets or sets the bind to the tuple parameter (rather than tuple).
        /// </summary>
        [JsonProperty("Tuple@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference[] TupleReference { get; set; }
    }

    /// <summary>
    /// Parameters to execute a view.
    /// </summary>
    internal class ExecuteViewParameters : HttpJsonParameters
    {
        /// <summary>
        /// Gets or sets the view to execute.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public View View { get; set; }

        /// <summary>
        /// Gets or sets the bind to the view (rather than view).
        /// </summary>
        [JsonProperty("View@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ViewReference ViewReference { get; set; }

        /// <summary>
        /// Gets or sets the titles for the view.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Element[] Titles { get; set; }

        /// <summary>
        /// Gets or sets the bind to the tuple parameter (rather than tuple).
        /// </summary>
        [JsonProperty("Titles@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public ElementReference[] TitlesReference { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether columns with no data are suppressed.
        /// </summary>
        public bool SuppressEmptyColumns { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether rows with no data are suppressed.
        /// </summary>
        public bool SuppressEmptyRows { get; set; }
    }
}
