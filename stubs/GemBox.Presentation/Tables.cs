// Stand-in for GemBox.Presentation tables (namespace GemBox.Presentation.Tables): a table in a slide's graphic frame.
using System.Collections.Generic;

namespace GemBox.Presentation.Tables
{
	public class TableColumn { public Length Width { get; set; } }

	public class TableColumnCollection : List<TableColumn>
	{
		public TableColumn AddNew(Length width) { var c = new TableColumn { Width = width }; Add(c); return c; }
	}

	public class TableCellFormat : FillHolder
	{
		public LineFormat TopBorderLine { get; } = new LineFormat();
		public LineFormat BottomBorderLine { get; } = new LineFormat();
		public LineFormat LeftBorderLine { get; } = new LineFormat();
		public LineFormat RightBorderLine { get; } = new LineFormat();
		public VerticalAlignment VerticalAlignment { get; set; }
	}

	public class TableCell
	{
		internal TableCell(Table table) { Table = table; Text = new TextBox(null); }
		public Table Table { get; }
		public TextBox Text { get; }
		public TableCellFormat Format { get; } = new TableCellFormat();
		public int ColumnSpan { get; set; } = 1;
		public int RowSpan { get; set; } = 1;
	}

	public class TableCellCollection : List<TableCell>
	{
		readonly Table _table;
		internal TableCellCollection(Table table) { _table = table; }
		public TableCell AddNew() { var c = new TableCell(_table); Add(c); return c; }
	}

	public class TableRow
	{
		internal TableRow(Table table) { Cells = new TableCellCollection(table); }
		public Length Height { get; set; }
		public TableCellCollection Cells { get; }
	}

	public class TableRowCollection : List<TableRow>
	{
		readonly Table _table;
		internal TableRowCollection(Table table) { _table = table; }
		public TableRow AddNew(Length height) { var r = new TableRow(_table) { Height = height }; Add(r); return r; }
	}

	public class Table
	{
		internal Table(GraphicFrame frame) { Frame = frame; frame.Table = this; Rows = new TableRowCollection(this); }
		public GraphicFrame Frame { get; }
		public TableColumnCollection Columns { get; } = new TableColumnCollection();
		public TableRowCollection Rows { get; }
	}
}
