// Stand-in for GemBox.Document tables (namespace GemBox.Document.Tables): tables hold rows, cells and formats.
using System.Collections.Generic;
using System.Linq;

namespace GemBox.Document.Tables
{
	public enum TableWidthUnit { Auto, Point, Percentage }
	public enum TableRowHeightRule { Auto, AtLeast, Exactly }

	public struct TableWidth { public TableWidth(double value, TableWidthUnit unit) { Value = value; Unit = unit; } public double Value { get; } public TableWidthUnit Unit { get; } }
	public struct TableRowHeight { public TableRowHeight(double value, TableRowHeightRule rule) { Value = value; Rule = rule; } public double Value { get; } public TableRowHeightRule Rule { get; } }

	/// <summary>
	/// This method does nothing here, so borders set on a table are neither stored nor written,
	/// unlike in GemBox.Document.
	/// </summary>
	public class TableBorders { public void SetBorders(MultipleBorderTypes types, BorderStyle style, Color color, double width) { } }
	public class TableFormat { public bool AutomaticallyResizeToFitContents { get; set; } = true; public TableBorders Borders { get; } = new TableBorders(); public TableWidth PreferredWidth { get; set; } public HorizontalAlignment Alignment { get; set; } }
	public class TableRowFormat { public TableRowHeight Height { get; set; } }
	public class TableCellFormat { public VerticalAlignment VerticalAlignment { get; set; } }

	public class TableColumn { public TableColumn(double preferredWidth) { PreferredWidth = preferredWidth; } public double PreferredWidth { get; set; } }

	public class TableCell : Element
	{
		public TableCell(DocumentModel document) : base(document) { }
		public List<Block> Blocks { get; } = new List<Block>();
		public TableCellFormat CellFormat { get; } = new TableCellFormat();
		internal override IEnumerable<Element> Children => Blocks;
	}

	public class TableRow : Element
	{
		public TableRow(DocumentModel document) : base(document) { }
		public List<TableCell> Cells { get; } = new List<TableCell>();
		public TableRowFormat RowFormat { get; } = new TableRowFormat();
		internal override IEnumerable<Element> Children => Cells;
	}

	public class Table : Block
	{
		public Table(DocumentModel document) : base(document) { }
		public List<TableColumn> Columns { get; } = new List<TableColumn>();
		public List<TableRow> Rows { get; } = new List<TableRow>();
		public TableFormat TableFormat { get; } = new TableFormat();
		internal override IEnumerable<Element> Children => Rows;
		/// <summary>
		/// The copy keeps column widths and cell contents but drops TableFormat, row heights and
		/// cell vertical alignment, which GemBox.Document's clone carries over.
		/// </summary>
		public override Block Clone(bool deep)
		{
			var t = new Table(Document);
			t.Columns.AddRange(Columns.Select(c => new TableColumn(c.PreferredWidth)));
			foreach (var r in Rows)
			{
				var nr = new TableRow(Document); t.Rows.Add(nr);
				foreach (var c in r.Cells) { var nc = new TableCell(Document); nc.Blocks.AddRange(c.Blocks.Select(b => b.Clone(deep))); nr.Cells.Add(nc); }
			}
			return t;
		}
	}
}
