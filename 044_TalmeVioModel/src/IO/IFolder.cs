using System.Collections.Generic;

namespace TalmeVio.Model.IO
{
	/// <summary>
	/// A folder in a repository, with its sub-folders and files.
	/// </summary>
	public interface IFolder
	{
		string Name { get; }
		string Path { get; }
		string BackColour { get; }
		string ForeColour { get; }
		IEnumerable<IFolder> SubFolders { get; }
		IEnumerable<IFile> Files { get; }
	}
}
