using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Data;
using TalmeVio.Excel.UserInterface.Properties;

namespace TalmeVio.Excel.UserInterface.Controls.ImageLists
{
	/// <summary>
	/// Static instance of image lists classes so they are only loaded on demand and shared.
	/// </summary>
	public static class ConnectionImages
	{
		private static ImageList _smallImages;

		/// <summary>
		/// Get the Image List for small images.
		/// 0 is database
		/// 1 is cube
		/// 2 is invalid database
		/// 3 is invalid cube
		/// 4 is PowerOlap
		/// 5 is PowerOlap File
		/// 6 is Analysis Services
		/// 7 is Analysis Services File
		/// 8 is a Repository Connection
		/// 9 is ICCube
        /// 10 is Sap Hana
        /// 11 is Power Pivot
		/// 12 is a WebRepository connection
		/// 13 is Olation
		/// </summary>
		/// <returns></returns>
		public static ImageList GetSmallImages()
		{
			// Built on first call and shared by every caller afterwards.
			if (_smallImages == null)
			{
				_smallImages = new ImageList();

				// Indices come from the order of the Adds. Inserting or removing an image shifts
				// every later index that GetImageIndex returns.
				_smallImages.Images.Add(Properties.Resources.Database);
				_smallImages.Images.Add(Properties.Resources.Cube);
				_smallImages.Images.Add(Properties.Resources.Database_Invalid);
				_smallImages.Images.Add(Properties.Resources.Cube_Invalid);

				_smallImages.Images.Add(Properties.Resources.PowerOlap);
				_smallImages.Images.Add(Properties.Resources.PowerOlap_File);

				_smallImages.Images.Add(Properties.Resources.AnalysisServices);
				_smallImages.Images.Add(Properties.Resources.AnalysisServices_File);

				_smallImages.Images.Add(Properties.Resources.RepositoryConnection);

				_smallImages.Images.Add(Properties.Resources.icCube);
				_smallImages.Images.Add(Properties.Resources.SapHana);
                _smallImages.Images.Add(Properties.Resources.PowerPivot);

				// Web repository connection
				_smallImages.Images.Add(Properties.Resources.TalmeVioIcon);
                _smallImages.Images.Add(Properties.Resources.Olation);
            }
            return _smallImages;
		}
		
		/// <summary>
		/// Given a Connection, returns the Image Index for accessing the required image style
		/// </summary>
		/// <param name="Conn">Connection</param>
		/// <returns>Image Index</returns>
		public static int GetImageIndex(Connection Conn)
		{
			// Handle the webrepository connection which otherwise would look like a normal repositoryconnection
			if (Conn.Properties.TryGetValue("XL3_CONNECTION_TYPE", out string sType) && sType == "webrepository")
				return 12;

			// The position of the default arm does not matter in a C# switch. Any type without its
			// own case, including SapBW and the ones listed after it, still gets its own case
			// value, and only unlisted types reach default.
			switch (Conn.Type)
			{
				case ConnectionType.AnalysisServices:
				case ConnectionType.AnalysisServicesTabularVertipaq:
                case ConnectionType.AnalysisServicesTabularDirectQuery:
					return 6;

				case ConnectionType.PowerOlap:
					return 7;

				case ConnectionType.Repository:
					return 9;

                case ConnectionType.GenericXmla:
				case ConnectionType.AdomdNet:
				case ConnectionType.PowerBiCloudXmla:
				    return 6;

				default:
					// Local connections get 5 and remote ones get 4.
					return Conn.IsLocal ? 5 : 4;


				case ConnectionType.SapBW:
					return 10;

				case ConnectionType.PowerPivot:
				case ConnectionType.PowerPivotNative:
					return 11;

				case ConnectionType.RelationalMashup:
					return 12;

				case ConnectionType.Olation:
					return 13;
			}
		}

		/// <summary>
		///  Given a RelationalConnection, returns the Image Index for accessing the required connection image style
		/// </summary>
		/// <param name="Conn">RelationalConnection</param>
		/// <returns>Image Index</returns>
		public static int GetImageIndex(RelationalConnection Conn)
		{
            // Every relational connection gets the first image added.
            return 0;
		}
	}
}
