/*
 * Sets up the formatted text box so {…} spans are gray read-only units that the caret selects
 * whole. Quoted strings are colored; comments and bracketed names are not.
 */
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class GridCalcTextBox : FormattedTextBox
	{
		public GridCalcTextBox()
		{
			AddReadOnlyItem("{", "}");
		}

		public override bool ShowComments
		{
			get
			{
				return false;
			}
		}

		public override bool ShowStrings
		{
			get
			{
				return true;
			}
		}

		public override bool ShowUniqueNames
		{
			get
			{
				return false;
			}
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint (pe);
		}
	}
}
