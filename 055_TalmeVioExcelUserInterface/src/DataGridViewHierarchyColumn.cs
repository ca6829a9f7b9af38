/*
 * A grid column whose cells must be hierarchy cells, and which republishes option updates as its
 * OptionsUpdated event.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System;
	using System.Windows.Forms;

	using TalmeVio.View;

	public class DataGridViewHierarchyColumn: DataGridViewColumn
	{
		public DataGridViewHierarchyColumn(): base(new DataGridViewHierarchyCell())
		{}

		public override DataGridViewCell CellTemplate
		{
			get
			{
				return base.CellTemplate;
			}
			set
			{
				// Ensure that the cell used for the template is a DataGridViewHierarchyCell.
				if (value == null || !(value is DataGridViewHierarchyCell))
				{
					throw new System.ArgumentException("DataGridViewHierarchyColumn can only use DataGridViewHierarchyCell.");
				}
				base.CellTemplate = value;
			}
		}
        

		public event EventHandler<EventArgs<OlapNodeOptions>> OptionsUpdated;

		/// <summary>
		/// Forwards the original sender and arguments unchanged. Its protected internal access lets
		/// code in this assembly, such as the cells, raise the column's event.
		/// </summary>
		protected internal void OnOptionsUpdated(object sender, EventArgs<OlapNodeOptions> e)
		{
			OptionsUpdated?.Invoke(sender, e);
		}
	}
}
