namespace TalmeVio.Excel.UserInterface
{
	using System.Windows.Forms;

	/// <summary>
	/// A normal panel control where the OnPaintBackground method is available out of the box
	/// </summary>
	public class PanelEx : Panel, IBackgroundPaint
	{
		void IBackgroundPaint.PaintBackground(PaintEventArgs e)
		{
			// Exposes the protected background painting to callers holding only the interface.
			OnPaintBackground(e);
		}
	}
}
