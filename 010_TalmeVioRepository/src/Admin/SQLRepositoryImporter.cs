/*
 * Copies a file-system report repository into a SQL-backed one. ImportFolder walks the folder tree
 * from the root, creating each folder through the current SQLRepositoryController, loading each
 * report file into it and copying allowed NTFS permissions onto the new folder. Folders under
 * __userfolders__ are matched to directory accounts, and while one of them is loaded the shared
 * _sqlController field is swapped for a controller acting as that account, then restored. Every
 * step reads _sqlController at the moment it runs, so the identity that owns an imported item
 * depends on when it is loaded.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using TalmeVio.Model.PublishedFiles;

namespace TalmeVio.Repository.Admin
{
	/// <summary>
	/// Allows for the migration of a Repository from NTFS to SQL.
	/// </summary>
	public class SQLRepositoryImporter
	{
		/// <summary>
		/// Replaced temporarily during the per-user import; LoadFolder, LoadReport and
		/// ImportFolderPermissions all go through whichever controller this holds at the time.
		/// </summary>
		private SQLRepositoryController _sqlController;
		private string _connString;

		public SQLRepositoryImporter(string server, string database, bool roleBased)
		{
			var identity = new RepositoryIdentity(WindowsIdentity.GetCurrent(), null);
			_connString = SQLAdminController.GetConnectionString(server, database, false);
			// Runs as the current Windows user; roleBased only chooses between the two SqlMode
			// values.
			_sqlController = new SQLRepositoryController(_connString, identity, true, false, false, roleBased ? SQLRepositoryController.SqlMode.RoleBased : SQLRepositoryController.SqlMode.Standard, false, 0, null);
		}

		public void ImportFolder(string path)
		{
			var ntfs = new NTFSRepositoryController(path, "Repository", new RepositoryIdentity(WindowsIdentity.GetCurrent(), null), null, false, null);
			var initialfolder = path;

			// The root's permissions, inherited ones included, are attached to folder id -1, under
			// which the top-level folders are also created.
			ImportFolderPermissions(initialfolder, "-1", true);

			var foldertokeep = ntfs.GetRepositoryLayout(new[] { "*.xml", "*.url" }, path, true);
			foreach (var folder in foldertokeep.SubFolders)
				LoadFolder(folder, "-1", path);

			// Per-user folders are laid out two levels deep: first a directory path, then one
			// folder per account name.
			var userrootfolder = path + "\\__userfolders__";
			var auserfolder = ntfs.GetRepositoryLayout(new[] { "*.xml", "*.url" }, userrootfolder, true);
			foreach (var oufolder in auserfolder.SubFolders)
			{
				// The first-level folder name is used as the LDAP path to search in.
				var root = new DirectoryEntry("LDAP://" + oufolder.Name);
				foreach (var ufolder in oufolder.SubFolders)
				{
					//Need to check that path is actually a valid account
					var search = new DirectorySearcher(root);
					search.Filter = string.Format("(&(sAMAccountName={0}))", EscapeLdapFilter(ufolder.Name));
					search.PropertiesToLoad.Add("objectSid");
					SearchResult result = null;
					// Lookup errors are swallowed, so an unreachable directory or an unknown
					// account leaves result null and that user's folder is skipped.
					try
					{
						result = search.FindOne();
					}
					catch
					{
					}
					if (result != null)
					{
						//Temoprarily impersonate this user
						var oldidentity = _sqlController;
						var sid = SQLAdminController.GetSid(result);

						try
						{
							var sqlid = new RepositoryIdentity(sid);
							// The user's controller uses Standard mode whatever mode the
							// constructor chose, and that user's content is placed under folder id
							// -8.
							_sqlController = new SQLRepositoryController(_connString, sqlid, true, false, false, SQLRepositoryController.SqlMode.Standard, false, 0, null);
							foreach (var subfolders in ufolder.SubFolders)
								LoadFolder(subfolders, "-8", path);
							//Add any files into the users folder
							foreach (var file in ufolder.Files)
								LoadReport(file, "-8", path);
						}
						catch
						{
							throw;
						}
						finally
						{
							// Restoring in finally means that an exception while importing one
							// user does not leave later calls running as that user.
							_sqlController = oldidentity;
						}
					}
				}

			}

		}

		/// <summary>
		/// Turns the characters that have meaning in an LDAP filter into a backslash plus two hex
		/// digits so that they match literally. For example, a(b)* becomes a\28b\29\2a. Null comes
		/// back as null.
		/// </summary>
		private static string EscapeLdapFilter(string value)
		{
			if (value == null)
				return value;

			var sb = new System.Text.StringBuilder();
			foreach (var ch in value)
			{
				switch (ch)
				{
					case '\\': sb.Append(@"\5c"); break;
					case '*': sb.Append(@"\2a"); break;
					case '(': sb.Append(@"\28"); break;
					case ')': sb.Append(@"\29"); break;
					case '\0': sb.Append(@"\00"); break;
					default: sb.Append(ch); break;
				}
			}
			return sb.ToString();
		}

		private void LoadFolder(RepositoryFolder folder, string parent, string rootpath)
		{
			// AddSubDirectory returns the new folder's id, which becomes the parent for this
			// folder's files and subfolders.
			var newfolder = _sqlController.AddSubDirectory(parent, folder.Name);
			foreach (var file in folder.Files)
				LoadReport(file, newfolder, rootpath);

			foreach (var subfolder in folder.SubFolders)
				LoadFolder(subfolder, newfolder, rootpath);

			// Permissions are set after the folder's contents are loaded; with useInherited false,
			// only rules set directly on this folder are copied.
			ImportFolderPermissions(rootpath + "\\" + folder.Path, newfolder, false);
		}

		private void ImportFolderPermissions(string path, string folderid, bool useInherited)
		{
			//Open the Security Descriptor
			var security = new FileSecurity(path, AccessControlSections.Access | AccessControlSections.Owner);

			//Iterate through each rule, must be ordered!
			foreach (FileSystemAccessRule rule in security.GetAccessRules(true, useInherited, typeof(SecurityIdentifier)))
			{
				var perm = "";
				//Only interested in allow rules for the moment
				if (rule.AccessControlType == AccessControlType.Allow)
				{
					// The checks run from weakest to strongest and each one overwrites perm, so
					// the broadest right wins: FullControl gives Z, Modify X, WriteData W and
					// ReadData R. For example, a Modify rule also contains the ReadData and
					// WriteData bits and ends as X. A rule with none of these bits leaves perm
					// empty and is not copied.
					var fsr = rule.FileSystemRights;
					if ((fsr & FileSystemRights.ReadData) == FileSystemRights.ReadData)
						perm = "R";
					if ((fsr & FileSystemRights.WriteData) == FileSystemRights.WriteData)
						perm = "W";
					if ((fsr & FileSystemRights.Modify) == FileSystemRights.Modify)
						perm = "X";
					if ((fsr & FileSystemRights.FullControl) == FileSystemRights.FullControl)
						perm = "Z";

					// IdentityReference.Value is a SID string because the rules were requested as
					// SecurityIdentifier.
					if (!string.IsNullOrEmpty(perm))
						_sqlController.SetFolderPermission(folderid, rule.IdentityReference.Value, perm);
				}
			}
		}

		/// <summary>
		/// Looks for a sibling of fullpath with the same base name and the given extension; for
		/// example, reports\Sales.xml with css gives reports\Sales.css. Returns null when that file
		/// is absent.
		/// </summary>
		private byte[] ReadFile(string fullpath, string extension)
		{
			var xlscfile = Path.GetDirectoryName(fullpath) + "\\" + Path.GetFileNameWithoutExtension(fullpath) + "." + extension;
			if (File.Exists(xlscfile))
				return File.ReadAllBytes(xlscfile);
			return null;
		}

		private void LoadReport(RepositoryFile file, string newfolder, string rootpath)
		{
			// The extension test is case-sensitive, so a file ending in .URL takes the report
			// branch.
			if (Path.GetExtension(file.Path) == ".url")
			{
				//This a hyperlink, so create a url with the information
				//First line is nothing, second line is url=http://www.google.com or whatever
				var fulllines = File.ReadLines(rootpath + "\\" + file.Path).ToArray();
				// Files with fewer than two lines are passed over without adding anything.
				if (fulllines.Length>=2)
				{
          var url = fulllines[1];
					// The url= prefix is removed regardless of case; without that prefix, the
					// whole second line is stored.
					if (url.StartsWith("url=", StringComparison.InvariantCultureIgnoreCase))
						url = url.Substring(4);

          var htmlbytes = System.Text.Encoding.UTF8.GetBytes(url);
					_sqlController.AddFile(newfolder, file.Name, htmlbytes, FileFormats.Workbook);
				}
			}
			else
			{
				//This is a standard file so we need to import the Xlsx or Xls, css, and any png
				var filepath = rootpath + "\\" + file.Path;

				// The .xml sibling must exist, because a null array here makes the MemoryStream
				// constructor throw.
				var xmlfile = ReadFile(filepath, "xml");
				var cssfile = ReadFile(filepath, "css");
				var xlsfile = ReadFile(filepath, "xls");
				var xlsxfile = ReadFile(filepath, "xlsx");

				// When both spreadsheet formats exist, the xlsx bytes are stored and the xls bytes
				// are ignored.
				var isxlsx = xlsxfile != null;

				//Load the XML file
				var doc = new XmlDocument();
				using (var memstream = new MemoryStream(xmlfile))
				{
					// With no resolver set, external references in the XML are not fetched.
					doc.Load(new XmlTextReader(memstream) { XmlResolver = null });
				}

				//Add all needed png files
				var usedimages = RepositoryController.GetUsedImages(doc);
				foreach (var usedimage in usedimages)
				{
					// Each image name is looked up in the __images__ folder with its extension
					// replaced by png, so chart.gif becomes __images__\chart.png; missing images
					// are skipped. Images are added before the report that uses them.
					var image = ReadFile(rootpath + "\\__images__\\" + usedimage, "png");
					if (image != null)
						_sqlController.AddImage(usedimage, image);
				}

				//Add the report itself
				_sqlController.AddReport(newfolder, file.Name, isxlsx, isxlsx ? xlsxfile : xlsfile, xmlfile, cssfile);
			}
		}
	}
}
