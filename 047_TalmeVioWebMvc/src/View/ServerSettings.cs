/*
 * Exposes the screen DPI, measured once from a 100×100 bitmap's graphics with a fallback of 96 and
 * a log entry on failure, plus a fixed print DPI of 600.
 */
using System.Drawing;

namespace TalmeVio.Web.Mvc.View
{
	public static class ServerSettings
	{
		static ServerSettings()
		{
			try
			{
				using (Bitmap bitmap = new Bitmap(100, 100))
				{
					using (Graphics graphics = Graphics.FromImage(bitmap))
					{
						Dpi = (int)graphics.DpiX;
					}
				}
			}
			catch (System.Exception ex)
			{
				//Defaulting to a small value to not break further up
				Dpi = 96;
				new LoggedException(ex).LogException();
			}
			PrintDpi = 600;
		}

		public static int Dpi { get; private set; }
		public static int PrintDpi { get; private set; }

	}
}
