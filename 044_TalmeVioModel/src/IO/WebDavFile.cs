using System.Linq;

namespace TalmeVio.Model.IO
{
	/// <summary>
	/// Contains information about files fetched from a WebDAV remote repository - can be rarely used as Repositories need to be
	/// publically available and can have access control.
	/// </summary>
	public class WebDavFile : IFile
	{
		#region IFile Members

		/// <summary>
		/// The file name for the file title/name
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// The full path to the file, plus the filename e.g
		/// 	repositoryPath\subfolder\Workbook1.xml
		/// </summary>
		public string Path { get; set; }
		/// <summary>
		/// A description about the file
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Gets the name, based on publish details in the file. Not currently supported on WebDAV files
		/// </summary>
		/// <param name="currentCulture">The culture to return the name for</param>
		/// <returns></returns>
		public string GetName(System.Globalization.CultureInfo currentCulture)
		{
			// Culture is ignored; this always returns the Name property.
			return this.Name;
		}

		/// <summary>
		/// Gets the description, based on publish details in the file. Not currently supported on WebDAV files
		/// </summary>
		/// <param name="currentCulture">The culture to return the description for</param>
		/// <returns></returns>
		public string GetDescription(System.Globalization.CultureInfo currentCulture)
		{
			// Culture is ignored; this always returns the Description property.
			return Description;
		}
		#endregion
	}
}
