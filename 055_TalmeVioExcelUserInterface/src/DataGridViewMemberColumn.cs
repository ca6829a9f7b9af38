using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface
{
	public class DataGridViewMemberColumn : DataGridViewColumn
	{
		public DataGridViewMemberColumn () : base(new DataGridViewMemberCell())
		{
			// Matches the DefaultValue(true) attribute, which only informs the designer and does
			// not set the value.
			ShowKpis = true;
		}

		public override DataGridViewCell CellTemplate {
			get {
				return base.CellTemplate;
			}
			set {
				// Ensure that the cell used for the template is a DataGridViewMemberCell.
				if ((value == null) || !(value is DataGridViewMemberCell))
				{
					throw new ArgumentException("DataGridViewMemberColumn can only use DataGridViewMemberCell.");
				} else {
					base.CellTemplate = value;
				}
			}
		}

		/// <summary>
		/// Deep copy this column
		/// </summary>
		public override object Clone ()
		{
			// base.Clone copies only standard column settings, so ShowKpis and SingleCellSelection
			// are copied by hand. Without this, clones fall back to the defaults.
			var oReturn = base.Clone();
			var column = oReturn as DataGridViewMemberColumn;
			if (column != null)
			{
				column.ShowKpis = ShowKpis;
				column.SingleCellSelection = SingleCellSelection;
			}
			return oReturn;
		}
		[DefaultValue(true)]
		[Category("Behavior")]
		public bool ShowKpis
		{
			get; set;
		}

		/// <summary>
		/// Option to display selection in a single cell or multiple including dimension
		/// </summary>
		[DefaultValue(false)]
		[Category("Behavior")]
		public bool SingleCellSelection
		{
			get; set;
		}

		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;
		/// <summary>
		/// Cells raise this through OnOptionsUpdated so column-level subscribers see edits from any
		/// cell.
		/// </summary>
		protected internal void OnOptionsUpdated (object sender, EventArgs<TalmeVio.View.OlapNodeOptions> e)
		{
			OptionsUpdated?.Invoke(sender, e);
		}
	}
}
