/*
 * Describes one cell of a report grid: its role, 1-based location and span, value, alignment,
 * focusability and extra props.
 */
namespace TalmeVio.View.Vue;


public class VueGridCell {
	public const string ColumnHeaderRole = "columnheader";

	public const string RowHeaderRole = "rowheader";

	public const string GridCellRole = "gridcell";

	public class RowColumn {
		public int row { get; set; }

		public int column { get; set; }
	}

	public string id { get; set; }

	public string role { get; set; }

	public RowColumn location { get; set; }

	public RowColumn span { get; set; }

	public object value { get; set; }

	public string horizontalAlignment { get; set; }

	public bool focusable { get; set; }

	/// <summary>
	/// Data cells store a valueSlice here with their 0-based row and column, which measure
	/// formatting reads back.
	/// </summary>
	public object props { get; set; }
}
