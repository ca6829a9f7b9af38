namespace TalmeVio.Excel.UserInterface
{
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// A DataGridViewColumn that turn into a DataGridViewImageButtonCell when pressed
	/// </summary>
	public class DataGridViewImageButtonColumn : DataGridViewButtonColumn
	{
		/// <summary>
		/// A DataGridViewImageButtonColumn has a DataGridViewImageButtonCell as its default Cell
		/// </summary>
		public DataGridViewImageButtonColumn()
		{
			// Assigned through the checked setter, so the default template passes the same type
			// check as any other.
			CellTemplate = new DataGridViewImageButtonCell();
		}


		/// <summary>
		/// Ensure that the cell used for this column is a DataGridViewImageButtonCell only
		/// </summary>
		public override DataGridViewCell CellTemplate
		{
			get
			{
				return base.CellTemplate;
			}
			set
			{
				// Ensure that the cell used for the template is a DataGridViewImageButtonCell.
				if (value == null || !(value is DataGridViewImageButtonCell))
				{
					// Other cell types would lose the column image lookup and the image button
					// painting.
					throw new System.ArgumentException("DataGridViewImageButtonColumn can only use DataGridViewImageButtonCell.");
				}
				base.CellTemplate = value;
			}
		}

		/// <summary>
		/// The image to use in each of the cells if null is provided to them
		/// </summary>
		public Image Image { get; set; }


		/// <summary>
		/// Implement the image being passed to the underlying cells
		/// </summary>
		/// <returns>A new DataGridViewImageButtonColumn with the Image passed in</returns>
		public override object Clone()
		{
			DataGridViewImageButtonColumn clonedColumn = base.Clone() as DataGridViewImageButtonColumn;
			if (clonedColumn != null)
			{
				// The base Clone does not know this property. The clone shares the same Image
				// instance.
				clonedColumn.Image = Image;
			}
			return clonedColumn;
		}
	}
}
