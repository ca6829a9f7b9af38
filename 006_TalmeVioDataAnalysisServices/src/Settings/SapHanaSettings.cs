/*
 * Plain holder for a log path and two connection-pool flags.
 */
namespace TalmeVio.Data.AnalysisServices.Settings
{
	public class SapHanaSettings
	{
		public string LogPath { get; set; }

		public bool UseConnectionPool { get; set; }

		public bool CloseConnectionPools { get; set; }
	}
}
