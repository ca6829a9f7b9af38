namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a reporting services file published to the repository
	/// </summary>
	public class RepositoryReportingServicesFile : RepositoryFile
	{
		/// <summary>
		/// Held as a plain string; nothing in this class checks the path.
		/// </summary>
		public string ReportingServicesPath { get; set; }
	}
}
