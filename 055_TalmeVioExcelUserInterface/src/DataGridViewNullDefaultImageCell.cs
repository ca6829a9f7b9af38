using System.Windows.Forms;
using System.Drawing;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// This cell type is an Image cell, with the default value set to null as opposed to Image.Empty
	/// </summary>
	public class DataGridViewNullDefaultImageCell : DataGridViewImageCell
	{
		/// <summary>
		/// Default the value that a new row is created with to null to stop Image.Empty from appearing
		/// </summary>
		public override object DefaultNewRowValue
		{
			get
			{
				// Every new row starts with null, regardless of column or style settings.
				return null;
			}
		}
	}
}
