/*
 * Shows one filter item of a tabular column as a caption strip, with a drop-down of operator
 * choices, a drag handle and a delete button. The constructor builds the menu items, sizes the
 * caption button, then runs SetupControls, which writes the trimmed caption, the tooltip and the
 * tick marks. SetupControls runs again after every menu choice, so the display always reflects the
 * changed FilterItem. A menu choice writes the operator, search type or combinator straight into
 * FilterItem. Dragging the handle passes the control itself as move data, and the delete button
 * only raises Deleted for the owner to handle.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using TalmeVio.Excel.Model;
using TalmeVio.View.Tabular;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Properties;
using TalmeVio.WebServiceClient;
using System.Drawing;
using TalmeVio.Resources;
using TalmeVio.Model;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
	/// <summary>A control for interacting with selections in a look up table.</summary>
	public partial class TabularSelectedMemberControl : UserControl
	{
		private WorkbookSet _workbookSet = null;

		private TalmeVio.Excel.Model.Workbook _workbook = null;

		private Connection _conn = null;

		private Column _col = null;

		/// <summary>
		/// Size of "M" in the caption font, cached once for all instances. The first MSize read
		/// measures it, and every later caption reuses that value.
		/// </summary>
		private static SizeF _mSize = SizeF.Empty;

		/// <remarks>When this select list filter is deleted, the owner <seealso cref="TabularMemberControl" /> should use this to remove it from its collection.</remarks>
		public IFilterItem FilterItem { get; private set; }

		/// <summary>Initializes a new instance of the <see cref="TabularSelectedMemberControl"/> class.</summary>
		public TabularSelectedMemberControl(WorkbookSet workbookSet, TalmeVio.Excel.Model.Workbook workbook, Connection conn, Column col, IFilterItem filterItem)
		{
			InitializeComponent();

			_workbookSet = workbookSet;
			_workbook = workbook;
			_conn = conn;
			_col = col;
			FilterItem = filterItem;

			// Menu items must exist before SetupControls can tick the current choice.
			AddSelectionItems();
			ResizeDropDown();
			SetupControls();
		}

		#region Updating Logic

		/// <summary>Updates the caption.</summary>
		private void UpdateCaption()
		{
			string caption = TalmeVio.View.Tabular.TabularCaptionHelper.GetFilterItemCaption(
				_workbookSet.DataEngine, 
				_conn, 
				_workbook.CurrentCulture, 
				_col, 
				FilterItem, 
				includeOperation: true
			);

			// Keeps one average character width free at the right edge. With a 281-pixel strip and
			// a 9-pixel M, the caption is trimmed with an ellipsis to fit 272 pixels.
			butBaseMenu.Text = ControlExtensions.TrimWithEllipsis(caption, _captionDropDown, _captionDropDown.Width - (int)MSize.Width);
		}

		/// <summary>Gets the size of ther letter 'M' in the caption font and gives us an approximation of an average character size</summary>
		public SizeF MSize
		{
			get
			{
				if (_mSize == SizeF.Empty)
				{
					using (Graphics g = CreateGraphics())
					{
						_mSize = g.MeasureString("M", _captionDropDown.Font);
					}
				}
				return _mSize;
			}
		}

		private static void SetButtonImage(Button btn, Bitmap bmp)
		{
			btn.Image = (Image)bmp;
			// Adds 10 pixels of padding to the image width, so a 24-pixel image gives a 34-pixel
			// button.
			btn.Width = btn.Image.Width + 10;
		}

		private void SetupControls()
		{
			// On very high DPI displays the three buttons switch to their _24 images and widen to
			// match.
			if (WorkbookSet.VeryHighDpi)
			{
				SetButtonImage(_butDropdown, Properties.Resources.dropdown_24);
				SetButtonImage(_moveButton, Properties.Resources.reorder_24);
				SetButtonImage(_deleteButton, Properties.Resources.delete_24);
			}
					
			// update the caption
			this.UpdateCaption();

			// use the model to determine what to show and which text
			string caption = TalmeVio.View.Tabular.TabularCaptionHelper.GetFilterItemToolTip(
				_workbookSet.DataEngine, 
				_conn, 
				_workbook.CurrentCulture,
				_col, 
				FilterItem, 
				includeOperation: true
			);

			// fall back to regular caption if no tooltip
			caption = caption ?? TalmeVio.View.Tabular.TabularCaptionHelper.GetFilterItemCaption(
				_workbookSet.DataEngine, 
				_conn, 
				_workbook.CurrentCulture, 
				_col, 
				FilterItem, 
				includeOperation: true
			);

			// set the tooltip text
			if (!string.IsNullOrEmpty(caption))
			{
				this.butBaseMenu.ToolTipText = caption;
			}

			// A filter item can implement several of these interfaces, and each one ticks its own
			// group of menu items. A string filter item therefore updates both its comparison
			// group and its search group.
			if (FilterItem is IComparisonFilterItem)
			{
				var caf = (IComparisonFilterItem)FilterItem;
				var op = caf.Operator;
				SetupMenu(op);
			}
			if (FilterItem is IStringFilterItem)
			{
				var caf = (IStringFilterItem)FilterItem;
				var op = caf.SearchType;
				SetupMenu(op);
			}
			if (FilterItem is IArrayFilterItem)
			{
				var caf = (IArrayFilterItem)FilterItem;
				var op = caf.Combinator;
				SetupMenu(op);
			}
		}

		private void ResizeDropDown()
		{
			butBaseMenu.Width = _captionDropDown.Width;
		}

		#endregion

		#region DropDown Handling

		/// <summary>Generates the drop down menu items.</summary>
		private void AddSelectionItems()
		{
			// Every choice, including the string and array ones, is offered only when the item is
			// a comparison filter item. Otherwise the menu stays empty and the drop-down button is
			// hidden below.
			if (FilterItem is IComparisonFilterItem)
			{
				butBaseMenu.DropDownItems.Add("= " + TextResources.GetString("ComparisonOperators.Equals"))
					.Tag = ComparisonOperators.EqualTo;

				butBaseMenu.DropDownItems.Add("< " + TextResources.GetString("ComparisonOperators.LessThan"))
					.Tag = ComparisonOperators.LessThan;

				butBaseMenu.DropDownItems.Add("<= " + TextResources.GetString("ComparisonOperators.LessThanOrEqualTo"))
					.Tag = ComparisonOperators.LessThanOrEqualTo;

				butBaseMenu.DropDownItems.Add("> " + TextResources.GetString("ComparisonOperators.GreaterThan"))
					.Tag = ComparisonOperators.GreaterThan;

				butBaseMenu.DropDownItems.Add(">= " + TextResources.GetString("ComparisonOperators.GreaterThanOrEqualTo"))
					.Tag = ComparisonOperators.GreaterThanOrEqualTo;

				butBaseMenu.DropDownItems.Add("<> " + TextResources.GetString("ComparisonOperators.NotEqualTo"))
					.Tag = ComparisonOperators.NotEqualTo;

				if (FilterItem is IStringFilterItem)
				{
					butBaseMenu.DropDownItems.Add(new ToolStripSeparator());

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.BeginsWith"))
						.Tag = SearchStringTypes.StartsWith;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.NotBeginsWith"))
						.Tag = SearchStringTypes.NotStartsWith;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.Contains"))
						.Tag = SearchStringTypes.Contains;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.NotContains"))
						.Tag = SearchStringTypes.NotContains;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.EndsWith"))
						.Tag = SearchStringTypes.EndsWith;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("SearchStringTypes.NotEndsWith"))
						.Tag = SearchStringTypes.NotEndsWith;
				}

				if (FilterItem is IArrayFilterItem)
				{
					butBaseMenu.DropDownItems.Add(new ToolStripSeparator());

					butBaseMenu.DropDownItems.Add(TextResources.GetString("Or"))
						.Tag = LogicalTypes.Or;

					butBaseMenu.DropDownItems.Add(TextResources.GetString("And"))
						.Tag = LogicalTypes.And;
				}
			}

			// Every added item reports clicks to item_Click, which acts on the Tag set above.
			foreach (var item in butBaseMenu.DropDownItems.OfType<ToolStripItem>())
			{
				item.Click += item_Click;
			}

			_butDropdown.Visible = butBaseMenu.DropDownItems.Count > 0;
		}

		/// <summary>Ticks the menu item of the current operator, and unticks the other items of its kind.</summary>
		private void SetupMenu(object op)
		{
			foreach (var item in butBaseMenu.DropDownItems.OfType<ToolStripMenuItem>())
			{
				// Only items whose Tag has the same type as op are touched, and separators are
				// skipped. For op LessThan, "<" is ticked, the other comparison items are
				// unticked, and the search and logical items are left unchanged.
				if (item.Tag != null && item.Tag.GetType() == op.GetType())
				{
					item.Checked = item.Tag.Equals(op);
				}
			}
		}

		/// <summary>Handles the items click index changed event.</summary>
		private void item_Click(object sender, EventArgs e)
		{
			var tag = ((ToolStripItem)sender).Tag;
			// Comparison operators and search types exclude each other. Picking one resets the
			// other to Unknown or None, so a string filter item keeps only one active condition.
			if (tag is ComparisonOperators)
			{
				((IComparisonFilterItem)FilterItem).Operator = (ComparisonOperators)tag;
				if (FilterItem is IStringFilterItem)
				{
					((IStringFilterItem)FilterItem).SearchType = SearchStringTypes.Unknown;
				}
			}
			else if (tag is SearchStringTypes)
			{
				((IComparisonFilterItem)FilterItem).Operator = ComparisonOperators.None;
				((IStringFilterItem)FilterItem).SearchType = (SearchStringTypes)tag;
			}
			else if (tag is LogicalTypes)
			{
				((IArrayFilterItem)FilterItem).Combinator = (LogicalTypes)tag;
			}
			else
			{
				// Any other Tag means an item was added without a matching branch here.
				throw new ArgumentException();
			}

			// Rebuilds the caption, tooltip and ticks from the changed FilterItem.
			this.SetupControls();
		}
		#endregion

		#region Component Events
		private void _moveButton_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// The control itself is the drag data, and it is offered for moving only.
				DoDragDrop(this, DragDropEffects.Move);
			}
		}

		public event EventHandler Deleted;

		protected virtual void OnDeleted(EventArgs e)
		{
			// Raised only when there are subscribers; the control does not remove itself.
			if (Deleted != null)
				Deleted(this, e);
		}

		private void Delete(object sender, EventArgs e)
		{
			this.OnDeleted(EventArgs.Empty);
		}

		private void _butDropdown_Click(object sender, EventArgs e)
		{
			butBaseMenu.ShowDropDown();
		}

		private void TabularSelectedMemberControl_Resize(object sender, EventArgs e)
		{
			this.ResizeDropDown();
			// The caption button is resized first, so the caption is trimmed against the new
			// width.
			this.UpdateCaption();
		}

		#endregion
	}
}
