using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Colour table of the add-in's tool strips (BaseToolStrip's renderer): the professional colours without system colours.
	/// </summary>
	public class TalmeVioToolStripColourTable : ProfessionalColorTable
	{
		public TalmeVioToolStripColourTable ()
		{
			UseSystemColors = false;
		}
	}
}
