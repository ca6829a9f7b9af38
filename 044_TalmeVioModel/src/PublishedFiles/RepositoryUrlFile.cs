namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a URL published to the repository
	/// </summary>
	public class RepositoryUrlFile : RepositoryFile
	{
		/// <summary>
		/// The address is stored as given; nothing in this class checks its form.
		/// </summary>
		public string Url { get; set; }
	}
}
