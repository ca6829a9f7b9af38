using System.Drawing;
using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Base ToolStrip that standardises the look & feel for Pivot Table, Grid, etc.
	/// </summary>
	public class BaseToolStrip : ToolStrip
	{
		public BaseToolStrip ()
		{
			this.Font = new Font(@"Calibri", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			GripStyle = ToolStripGripStyle.Hidden;
			Renderer = new ToolStripProfessionalRenderer(new TalmeVioToolStripColourTable());
		}

		/// <summary>
		/// Turns off the special formatting characters so we can display underscores, etc.
		/// </summary>
		public string PrepareCaptionForDisplay (string caption)
		{
			// ToolStrip reads a single & as a mnemonic prefix, so it is doubled to show literally,
			// e.g. "R&D" becomes "R&&D". Null stays null.
			return caption?.Replace("&", "&&");
		}

		/// <summary>
		/// Sets the image scaling size.
		/// Keeps images at a square to match the font size on-screen.
		/// </summary>
		public void SetImageScaling ()
		{
			var toolstripHeight = TextRenderer.MeasureText("8", Font).Height;
			// A text height of 13 gives 16x16 images, since 13 * 1.3 = 16.9 is truncated to 16.
			ImageScalingSize = new Size((int)(toolstripHeight * 1.3), (int)(toolstripHeight * 1.3));
		}
	}
}
