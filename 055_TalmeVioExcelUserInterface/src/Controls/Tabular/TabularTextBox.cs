/*
 * A multiline text box that accepts dropped tabular objects and plain text, and inserts the
 * dropped text at the caret. While dragging, OnDragOver moves the caret under the mouse pointer,
 * and OnDragDrop inserts at that position.
 */
using System;
using TalmeVio.View.Tabular;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>
	/// This TabularTextBox can be a source or target for DragDrop objects.
	/// 
	/// The Tabular control sets it up depending on the underlying expression.
	/// </summary>
	public class TabularTextBox : TextBox, ITabularDropTarget
	{
		public TabularTextBox()
			: base()
		{
			// Return and Tab are typed into the text instead of moving focus or triggering a
			// default button.
			AcceptsReturn = true;
			AcceptsTab = true;
			AllowDrop = true;
			Multiline = true;
		}

		#region: Properties for ITabularDropTarget

		[DefaultValue(false)]
		public bool AllowDropTable { get; set; }

		[DefaultValue(false)]
		public bool AllowDropTableColumn { get; set; }

		[DefaultValue(false)]
		public bool AllowDropMeasureGroup { get; set; }

		[DefaultValue(false)]
		public bool AllowDropMeasure { get; set; }

		[DefaultValue(false)]
		public bool AllowDropColumnAggregation { get; set; }

		[DefaultValue(false)]
		public bool AllowDropMetric { get; set; }

		[DefaultValue(false)]
		public bool AllowDropMember { get; set; }

		[DefaultValue(false)]
		public bool AllowDropHierarchy { get; set; }

		[DefaultValue(false)]
		public bool AllowDropLevel { get; set; }

		[DefaultValue(false)]
		public bool AllowDropKpi { get; set; }

		[DefaultValue(false)]
		public bool AllowDropKpiPart { get; set; }

		#endregion

		protected override void OnDragEnter(DragEventArgs e)
		{
			// Allowed tabular objects and text both get the Copy effect; anything else is refused.
			if (UIDragDropHelper.IsDropAllowed(this, e) || e.Data.GetDataPresent(DataFormats.Text) || e.Data.GetDataPresent(DataFormats.UnicodeText))
			{
				e.Effect = DragDropEffects.Copy;
			}
			else
			{
				e.Effect = DragDropEffects.None;
			}
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			string txtDrop = null;

			IControl dropObj;
			if (UIDragDropHelper.IsDropAllowed(this, e, out dropObj))
			{
				// A tabular object inserts its DaxName, and a text drop inserts the text itself.
				txtDrop = dropObj.DaxName;
			}
			else if (e.Data.GetDataPresent(DataFormats.Text))
			{
				txtDrop = (string)e.Data.GetData(DataFormats.Text);
			}
			else if (e.Data.GetDataPresent(DataFormats.UnicodeText))
			{
				txtDrop = (string)e.Data.GetData(DataFormats.Text);
			}

			// Null or empty text changes nothing. After an insert the caret sits just past the new
			// text, so inserting "abc" at 4 leaves it at 7.
			if (!String.IsNullOrEmpty(txtDrop))
			{
				int selectStart = this.SelectionStart;
				this.Text = this.Text.Insert(selectStart, txtDrop);
				this.SelectionStart = selectStart + txtDrop.Length;
			}
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			// The caret goes one past the character nearest the pointer, so over index 3 it
			// becomes 4 and the drop lands after that character. Focus keeps the caret visible
			// during the drag.
			SelectionStart = GetCharIndexFromPosition(PointToClient(new Point(e.X, e.Y))) + 1;
			SelectionLength = 0;
			Focus();
		}

	}
}
