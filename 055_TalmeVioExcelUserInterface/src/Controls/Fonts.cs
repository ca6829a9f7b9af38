using System.Drawing;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Fonts shared by the add-in's screens.
	/// </summary>
	public static class Fonts
	{
		/// <summary>The fixed-width font of the MDX, DAX and script editors.</summary>
		public static Font FixedWidthFont { get; } = new Font(FontFamily.GenericMonospace, 9f);
	}
}
