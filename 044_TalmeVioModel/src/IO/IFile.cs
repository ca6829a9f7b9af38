using System.Globalization;

namespace TalmeVio.Model.IO
{
	/// <summary>
	/// A file in a repository (the file system, a database or WebDAV).
	/// </summary>
	public interface IFile
	{
		string Name { get; }
		string Path { get; }
		string Description { get; }
		string GetName(CultureInfo currentCulture);
		string GetDescription(CultureInfo currentCulture);
	}
}
