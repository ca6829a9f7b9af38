using System;
using System.Collections.Generic;
using System.IO;

using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PublishedFiles
{
	/// <summary>
	/// Represents a folder in the repository
	/// </summary>
	public class RepositoryFolder : IO.IFolder, IO.IRepositoryItem
	{
		/// <summary>
		/// Contains the list of subfolders (mapping to actual subfolders on the repository disk)
		/// </summary>
		public List<RepositoryFolder> SubFolders { get; private set; }
		/// <summary>
		/// Contains the list of files within this folder
		/// </summary>
		public List<RepositoryFile> Files { get; private set; }
		/// <summary>
		/// Contains any messages (friendly errors due to files not understood) within this folder
		/// </summary>
		public List<RepositoryFile> Messages { get; private set; }
		/// <summary>
		/// The name part of the path
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The full path to the folder
		/// </summary>
		public string Path { get; set; }
		/// <summary>
		/// Whether the folder is a "Personal repository" folder. Personal repository folders is either the root or a user directory, 
		/// and allows full control of the repository.
		/// </summary>
		public bool IsPersonalFolder { get; set; }
		/// <summary>
		/// Custom formatting for this tree node, stored in a HTML style syntax
		/// </summary>
		public string BackColour { get; set; }
		/// <summary>
		/// Custom formatting for this tree node, stored in a HTML style syntax
		/// </summary>
		public string ForeColour { get; set; }
		/// <summary>
		/// Contains a code String listing the access permissions for this folder
		/// </summary>
		public string AccessRight { get; set; }
		/// <summary>
		/// Flags whether the folders below this folder are loaded yet
		/// </summary>
		public bool SubFoldersLoaded { get; set; }

		/// <summary>
		/// Creates an empty RepositoryFolder
		/// </summary>
		public RepositoryFolder()
		{
			// All three lists are created here and have private setters, so callers can rely on
			// them never being null.
			SubFolders = new List<RepositoryFolder>();
			Files = new List<RepositoryFile>();
			Messages = new List<RepositoryFile>();
			// Every new folder starts with the access code "X" until a caller sets another.
			AccessRight = "X";
		}

		#region IFolder Members

		/// <summary>
		/// Explicit interface members expose the typed lists as IFolder and IFile sequences without
		/// copying them.
		/// </summary>
		IEnumerable<IO.IFolder> IO.IFolder.SubFolders
		{
			get
			{
				return SubFolders;
			}
		}

		IEnumerable<IO.IFile> IO.IFolder.Files
		{
			get
			{
				return Files;
			}
		}

		#endregion
	}
}
