using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using System.IO;

namespace TalmeVio.Model.IO
{
	/// <summary>
	/// A WebDav folder, accessed as an HTTP folder hierachy. These are read -only repositories, and don't have the features of a Repository Folder.
	/// The WebDav folder (with files) provide the same interface as a repository, so that data access can be abstracted, and the actual report
	/// produced on the server.
	/// </summary>
	public class WebDavFolder : IFolder
	{
		/// <summary>
		/// Gets the sub folders in the web dav folder
		/// </summary>
		public List<WebDavFolder> SubFolders { get; private set; }
		/// <summary>
		/// Gets the list of files in the folder
		/// </summary>
		public List<WebDavFile> Files { get; private set; }
		/// <summary>
		/// Gets/sets the name of the folder
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Gets/sets the path to the folder in WebDAV: http://servername/folder1/folder2 e.g.
		/// </summary>
		public string Path { get; set; }
		/// <summary>
		/// Gets/sets the Back colour from publish details
		/// </summary>
		public string BackColour { get; set; }
		/// <summary>
		/// Gets/sets the Fore colour from publish details
		/// </summary>
		public string ForeColour { get; set; }

		/// <summary>
		/// Creates the folder
		/// </summary>
		public WebDavFolder()
		{
			// Both lists are created once here and have private setters, so callers can rely on
			// them never being null.
			SubFolders = new List<WebDavFolder>();
			Files = new List<WebDavFile>();
		}

		#region IFolder Members

		/// <summary>
		/// Explicit interface members expose the typed lists as IFolder and IFile sequences without
		/// copying them.
		/// </summary>
		IEnumerable<IFolder> IFolder.SubFolders
		{
			get
			{
				return SubFolders;
			}
		}

		IEnumerable<IFile> IFolder.Files
		{
			get
			{
				return Files;
			}
		}
		#endregion
	}
}
