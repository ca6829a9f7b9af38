using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml;
using System.Xml.Serialization;
using Veracode.Attributes;
using TalmeVio.Collections;
using TalmeVio.Core.Interop;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Model.Scheduling;
using TalmeVio.Model.Security;
using TalmeVio.Model.WorkbookComments;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

using Path = System.IO.Path;

namespace TalmeVio.Repository
{
	/// <summary>
	/// The implementation of the interface that stores the repository items in the file system.
	/// </summary>
	public class NTFSRepositoryController : RepositoryController
	{
		#region Members

		/// <summary>
		/// The repository folder e.g. http://server/_talmeviorepository
		/// </summary>
		/// <summary>Folder separator of mapped (file-system) paths; a backslash on Windows.</summary>
		internal static readonly string NTFSPath = Path.DirectorySeparatorChar.ToString();

		/// <summary>Folder separator of repository (site) paths.</summary>
		internal const string HTTPPath = "/";

		/// <summary>
		/// UnmapPath looks for this folder name as a path segment to find where the repository path
		/// starts.
		/// </summary>
		internal string RepositoryFolder;

		/// <summary>
		/// UserDirectory : The repository folder + the user identity
		/// </summary>
		protected string m_UserDirectoryMapped;

		/// <summary>
		/// PdfDirectory : The repository folder + the user identity
		/// </summary>
		protected string m_PdfDirectoryMapped;

		/// <summary>
		/// RepositoryRootMapped : The mapped repository folder
		/// </summary>
		protected string m_RepositoryRootMapped;

		/// <summary>
		/// PreviewDirectoryMapped : The mapped folder for preview files
		/// </summary>
		protected string m_PreviewDirectoryMapped;

		/// <summary>
		/// TalmeVioDirectoryMapped folder for connections etc. not shown on Reports tab.
		/// </summary>
		protected string m_TalmeVioDirectoryMapped;

		/// <summary>
		/// PublishedConnectionsDirectoryMapped
		/// </summary>
		protected string m_PublishedConnectionsDirectoryMapped;

		/// <summary>
		/// PublishedGridsDirectoryMapped 
		/// </summary>
		protected string m_PublishedGridsDirectoryMapped;

		/// <summary>
		/// PublishedPowerPointTemplatesDirectoryMapped 
		/// </summary>
		protected string m_PublishedPowerPointTemplatesDirectoryMapped;

		/// <summary>
		/// PublishedSqlQueriesDirectoryMapped 
		/// </summary>
		protected string m_PublishedSqlQueriesDirectoryMapped;

		/// <summary>
		/// PublishedTemplateWorkbooksDirectoryMapped 
		/// </summary>
		protected string m_PublishedTemplateWorkbooksDirectoryMapped;

		/// <summary>
		/// The mapped directory for storing images
		/// </summary>
		protected string m_ImageDirectoryMapped;

		/// <summary>
		/// PreviewImagesDirectoryMapped : The mapped folder for preview images
		/// </summary>
		protected string m_PreviewImagesDirectoryMapped;

		/// <summary>
		/// SchedulingDirectoryMapped : The mapped folder for scheduling
		/// </summary>
		protected string m_SchedulingDirectoryMapped;

		private Permissions _permissions;
		private bool _isAllowedUserReports;

		private string _userReportsFolderPath;

		#endregion Members

		#region Constructor

		/// <summary>
		/// NTFS Implementation of <see cref="RepositoryController"/> constructor
		/// </summary>
		/// <param name="repositoryRootMapped"></param>
		/// <param name="repositoryFolderName">repository folder name e.g. http://server/_talmeviorepository</param>
		/// <param name="identity"><see cref="F:UserIdentity"/></param>
		/// <param name="userPermissions"> </param>
		/// <param name="isAllowedUserReports">Whether the current user has permissions to save to user folders</param>
		/// <param name="legacyUserName"></param>
		public NTFSRepositoryController(string repositoryRootMapped, string repositoryFolderName,
		                        RepositoryIdentity identity, Permissions userPermissions, bool isAllowedUserReports,
		                        string legacyUserName)
			: base(identity, null, null)
		{      
			this._permissions = userPermissions;
			this._isAllowedUserReports = isAllowedUserReports;
			RepositoryFolder = repositoryFolderName;
			m_RepositoryRootMapped = repositoryRootMapped;

			// A non-empty legacy name takes precedence over the identity name. If neither is
			// available, "user" is used.
			string storageName = String.IsNullOrEmpty(legacyUserName) ? identity.Name : legacyUserName;
			if (storageName == null)
				storageName = "user";

			// Backslashes in a DOMAIN\name identity become "/" so the site path uses a single
			// separator, for example "__userfolders__/DOMAIN/name". The mapped path below keeps
			// the backslash, which on Windows makes the domain a parent folder.
			_userReportsFolderPath = "__userfolders__/"+ storageName.Replace('\\', '/');
         
         m_UserDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__userfolders__" + NTFSPath + storageName;
			m_PdfDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__pdfs__" + NTFSPath + storageName;
			m_PreviewDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__preview__";
			m_ImageDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__images__";
			m_PreviewImagesDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__previewimages__";
			m_TalmeVioDirectoryMapped = m_RepositoryRootMapped + NTFSPath + "__talmevio__";
			m_PublishedConnectionsDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__connections__";
			m_PublishedGridsDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__grids__";
			m_PublishedSqlQueriesDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__sqlqueries__";
			m_PublishedTemplateWorkbooksDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__templateworkbooks__";
			m_SchedulingDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__scheduling__";
			m_PublishedPowerPointTemplatesDirectoryMapped = m_TalmeVioDirectoryMapped + NTFSPath + "__powerpointtemplates__";
			// This must run last because it reads m_UserDirectoryMapped.
			CheckUserFolder();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Root path that contains the logged in user's folder, this may be the user folder or the root folder
		/// </summary>
		public override string UserReportsFolderPath
		{
			get { return _userReportsFolderPath; }
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// If the user folder doesn't exist, then attempt to create it
		/// </summary>
		protected void CheckUserFolder()
		{

			// The folder is created only for users allowed personal reports. A denied create is
			// swallowed so construction still succeeds. The folder then stays absent, and the
			// layout code, which checks Directory.Exists, shows no My Reports.
			if(!Directory.Exists(m_UserDirectoryMapped) && _isAllowedUserReports)
			{
				try{
					Directory.CreateDirectory(m_UserDirectoryMapped);
				}
				catch(System.UnauthorizedAccessException)
				{
				}
			}
		}

		/// <summary>
		/// Convert from full path to relative to the repository e.g.
		/// c:\MyReportFolder\Sales\Sales Budget.xml
		/// to
		/// /Sales/Sales Budget.xml with only type = NTFSPath
		/// </summary>
		/// <param name="Path"></param>
		/// <param name="RootFolder"></param>
		/// <param name="ForwardSlash"></param>
		protected string UnmapPath(string Path, string RootFolder, bool ForwardSlash)
		{
			int index = -1;
			string retVal = "";

			if(String.Compare(Path, RootFolder, ignoreCase: true) == 0)
			{
				retVal = NTFSPath;
			}
			else if (Path.Substring(0, 1) == HTTPPath)
			{          
				index = Path.IndexOf(HTTPPath + RootFolder + HTTPPath);
			}
			else
			{
				index = Path.IndexOf(NTFSPath + RootFolder + NTFSPath);
			}

			// If RootFolder does not occur as a whole segment, the result stays "". Only an exact,
			// case-insensitive match with RootFolder gives the separator, which becomes "/" when
			// ForwardSlash is set.
			if(index > -1)
			{
				// The folder name and both of its separators are skipped, and the first occurrence
				// wins. For example, "c:\web\_rep\Sales\Budget.xml" with RootFolder "_rep" finds
				// the index at 6, takes Substring(6 + 4 + 2 = 12) and gives "Sales\Budget.xml",
				// with no leading separator.
				retVal = Path.Substring(index + RootFolder.Length + 2);
			}

			if(ForwardSlash)
			{
				retVal = retVal.Replace(NTFSPath, HTTPPath);
			}

			return retVal;
		}


		public string UnmapPath(string Path)
		{
			// The result uses forward slashes and is relative to RepositoryFolder.
			return UnmapPath(Path, RepositoryFolder, true);
		}

		protected string GetItemName(string Item, bool GetExtension)
		{
			// With no separator present, LastIndexOf gives -1 and the whole string is kept.
			Item = Item.Substring(Item.LastIndexOf(NTFSPath) + 1);

			if (!GetExtension)
			{
				// Only the last extension is removed, so "a.b.xml" becomes "a.b".
				if (Item.LastIndexOf(".") > -1)
				{
					Item = Item.Substring(0, Item.LastIndexOf("."));
				}
			}
			return Item;
		}

		#endregion

		#region Folder/Report Layout

		/// <summary>
		/// Gets a report repository layout
		/// </summary>
		public override RepositoryFolder GetRepositoryLayout(string[] FileTypes,
																 string Directory, bool Recursive)
		{
			RepositoryFolder RepTree = new RepositoryFolder();
			RepTree.Path = UnmapPath(Directory);

			if (Directory == m_UserDirectoryMapped)
			{
				RepTree.Name = MyReportsCaption;
			}
			else
			{
				RepTree.Name = GetItemName(RepTree.Path, true);
			}

            // Permissions are applied only at the root. The allowed folders stand in for the
            // root's subfolders, and root-level files are not listed (empty array). MapPath output
            // carries the root prefix, so the hidden-folder comparisons below still match.
            string[] allowedfolders = (Directory != m_RepositoryRootMapped || _permissions==null)?null:_permissions.Folders.Select(f => MapPath(f)).ToArray();

            if( allowedfolders == null )
				GetRepositoryLayout_Rec(RepTree, Directory, FileTypes, Recursive);
            else
                GetRepositoryLayout_Rec(RepTree, allowedfolders, new string[]{}, FileTypes, Recursive);

			return RepTree;
		}

		/// <summary>
		/// A path that does not contain the root anywhere is taken as relative to the root. This is
		/// a substring test, not a prefix test.
		/// </summary>
		private void GetRepositoryLayout_Rec(RepositoryFolder Folder, string Path, string[] FileTypes, bool Recursive)
		{
			 string gpath = Path;
			 if( !gpath.Contains( m_RepositoryRootMapped ) )
				 gpath = m_RepositoryRootMapped + NTFSPath + gpath;

			string[] subdirs = Directory.GetDirectories(gpath);

			string[] files = GetFiles(gpath, FileTypes);

            GetRepositoryLayout_Rec( Folder, subdirs, files, FileTypes, Recursive );
		}

		private void GetRepositoryLayout_Rec(RepositoryFolder Folder, string[] subdirs, string[] files, string[] FileTypes, bool Recursive)
		{

			Array.Sort(subdirs, DllImports.StrCmpLogicalW);
			Array.Sort(files, DllImports.StrCmpLogicalW);

			foreach (string str in subdirs)
			{
				string pathstr = str;

				RepositoryFolder newFolder = null;
				// Only the current user's own folder is shown in place of __userfolders__, and
				// pathstr is redirected so recursion walks that folder. The internal folders that
				// follow are matched by exact path and never shown.
				if(str == m_RepositoryRootMapped + NTFSPath + "__userfolders__")
				{
					if(_isAllowedUserReports && Directory.Exists(m_UserDirectoryMapped))
					{
						newFolder = new RepositoryFolder();
						newFolder.Path = UnmapPath(m_UserDirectoryMapped);
						newFolder.Name = MyReportsCaption;
						newFolder.IsPersonalFolder = true;
						pathstr = m_UserDirectoryMapped;
					}
                }
                else if (str == m_RepositoryRootMapped + NTFSPath + "__pdfs__" ||
                        str == m_RepositoryRootMapped + NTFSPath + "__preview__" ||
                        str == m_RepositoryRootMapped + NTFSPath + "__images__" ||
                        str == m_RepositoryRootMapped + NTFSPath + "__previewimages__" ||
                        str == m_RepositoryRootMapped + NTFSPath + "__talmevio__")
				{
					//We dont show these folders
                    continue;
				}
                else
				{
					newFolder = new RepositoryFolder();
					newFolder.Path = UnmapPath(str);
					newFolder.Name = GetItemName(str, true);
				}

				if (newFolder != null)
				{
					// In recursive mode, an access failure anywhere in the subtree drops this
					// folder together with everything already gathered under it.
					if(Recursive)
					{
						try
						{
							GetRepositoryLayout_Rec(newFolder, pathstr, FileTypes, Recursive);
						}
						catch(UnauthorizedAccessException)
						{
							//If we don't have permission to access folder/files, just don't add it to the repository layout
							newFolder = null;
						}
					}
					else
					{
						//We need to check that the user has Read Data permission on this folder
						//We do this by calling GetDirectories()
						try
						{
							// The result is discarded. Only the exception matters, because it is
							// the read-permission probe.
							Directory.GetDirectories(pathstr);
						}
						catch(UnauthorizedAccessException)
						{
							//Don't show the item in the tree if they don't have permissions on it
							newFolder = null;
						}
					}

					if (newFolder != null)
					{
						Folder.SubFolders.Add(newFolder);
					}
				}
			}

			//Now get the report details from the xml document
			foreach (string str2 in files)
			{
				// Unreadable files come back as null and are skipped. Other errors, such as
				// malformed XML, propagate and abort the whole layout.
				RepositoryFile newFile = LoadReport(str2, true);
				if (newFile != null)
				{
					Folder.Files.Add(newFile);
				}
			}
			// Files are re-sorted by display name, so the earlier sort of the files array only
			// fixes the load order.
			Folder.Files.Sort(delegate(RepositoryFile f1, RepositoryFile f2)
			{	return DllImports.StrCmpLogicalW(f1.GetName(null), f2.GetName(null));} );
		}

		#endregion

		/// <summary>
		/// For Rest URLs, appends the required HTTPPath if needed
		/// </summary>
		/// <param name="url">The base URL</param>
		/// <param name="service">The service part of the URL</param>
		/// <returns>The combined URL</returns>
		public static string CombinePath(string url, string service)
		{
			string retVal = url;
			// A slash is added only if missing, so "svc" joined to "app" gives "app/svc". A
			// leading slash on service is kept.
			if(!retVal.EndsWith(HTTPPath))
				retVal += HTTPPath;
			retVal += service;
			return retVal;
		}

		#region File Methods

		/// <summary>
		/// Open a report xml file and return the publish info
		/// </summary>
		public override RepositoryFile LoadReport(string Path)
		{
			return LoadReport(Path, false);
		}

         /// <summary>
         /// Delete the file
         /// </summary>
         /// <param name="Type">File Type</param>
         /// <param name="Path">Item Path</param>
         /// <exception cref="System.ArgumentException">If filename argument is invalid</exception>
         /// <exception cref="System.UnauthorizedAccessException">If we don't have access permissions to the file</exception>
         public void DeleteFile(FileFormats Type, string Path)
         {
            DeleteFile( Type, Path, false );
         }

         /// <summary>
         /// Deletes the report item given the path in the repository.
         /// </summary>
         /// <exception cref="System.ArgumentException">If filename argument is invalid</exception>
         /// <exception cref="System.UnauthorizedAccessException">If we don't have access permissions to the file</exception>
         public override void DeleteFile(FileFormats Type, string Path, bool AbsolutePath)
         {
            // Relative paths go through MapPath's permission and root checks. Absolute paths are
            // deleted as given.
            if (!AbsolutePath)
            { 
                Path = MapPath(Path);
            }

            // The main file goes first. If deleting it throws, the companions are left in place.
            System.IO.File.Delete(Path);

            //If its a report xml file, also delete its css and xls file
            if (Type == FileFormats.Workbook)
            {
               DeleteRelateFile(Path, "png");
               DeleteRelateFile(Path, "css");
               DeleteRelateFile(Path, "xls");
               DeleteRelateFile(Path, "xlsx");
            }
         }
		private void DeleteRelateFile(string DiskPath, string Extension)
		{
			string cpath = Path.ChangeExtension(DiskPath, Extension);
            if(System.IO.File.Exists(cpath))
				System.IO.File.Delete(cpath);
		}

		/// <summary>
		/// Deletes preview items published more than the given number of days ago.
		/// </summary>
		public override void ClearOldPreviewItems(int ageInDays)
		{
			// Candidates are collected first and deleted after enumeration, so the folder is not
			// changed while it is being enumerated.
			List<string> itemsToRemove = new List<string>();

			foreach (string file in System.IO.Directory.EnumerateFiles(m_PreviewDirectoryMapped, "*.xml"))
			{
				RepositoryFile RepFile = LoadReport(file, true);
				// The age is measured against local time. With ageInDays of 0, everything
				// published before now is removed. Unreadable files (null) are kept.
				if(RepFile != null && RepFile.DatePublished < (DateTime.Now.AddDays(-ageInDays)))
				{
					itemsToRemove.Add(file);
				}
			}

			foreach (string file in itemsToRemove)
			{
				DeleteFile(FileFormats.Workbook, file, true);
			}

		}

		public override void DeleteUnusedImages()
		{
			List<string> usedImages = new List<string>();
			// The root is scanned for top-level files only and each subfolder recursively, so root
			// files are counted once. __preview__ and __userfolders__ are not excluded, so images
			// used by previews and personal reports are kept.
			foreach (string reportPath in new[] { m_RepositoryRootMapped }.Concat(System.IO.Directory.EnumerateDirectories(m_RepositoryRootMapped)))
            {
				if(reportPath != m_RepositoryRootMapped + NTFSPath + "__pdfs__" &&
				   reportPath != m_RepositoryRootMapped + NTFSPath + "__images__" &&
				   reportPath != m_RepositoryRootMapped + NTFSPath + "__previewimages__" &&
				   reportPath != m_RepositoryRootMapped + NTFSPath + "__talmevio__" )
				{
					foreach (string file in System.IO.Directory.EnumerateFiles(reportPath, "*.xml", reportPath == m_RepositoryRootMapped ? System.IO.SearchOption.TopDirectoryOnly : System.IO.SearchOption.AllDirectories))
					{
						try
						{
							XmlDocument xmlDoc = new XmlDocument();
							xmlDoc.XmlResolver = null;
							xmlDoc.Load(file);
							List<string> imgList = GetUsedImages(xmlDoc);
							usedImages.AddRange(imgList.Select(img => m_ImageDirectoryMapped + NTFSPath + img));
						}
						catch
						{ return; }
					}
				}
			}

			List<string> imageFiles = new List<string>();
			foreach (string file in System.IO.Directory.EnumerateFiles(m_ImageDirectoryMapped))
			{
				var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
				// Only these extensions are candidates, so other files in __images__ are never
				// deleted.
				if (ext == ".png" || ext == ".bmp" || ext == ".gif" || ext == ".jpg" || ext == ".jpeg")
				{
					imageFiles.Add(file);
				}
			}
			// Used images are matched by full path, ignoring case, in the form "image folder +
			// separator + name" built above.
			List<string> unusedImageFiles = imageFiles.Where(im => !usedImages.Contains(im, StringComparer.InvariantCultureIgnoreCase)).ToList();
			foreach (string file in unusedImageFiles)
			{
				try
				{
					System.IO.File.Delete(file);
				}
				catch (System.Exception)
				{
					//We know that the image is not used, but delete may fail due to other reasons, we don't care
				}
			}
		}

		#endregion

		#region Report Item

		/// <summary>
		/// Loads the report file from the path.
		/// </summary>
		/// <exception cref="System.ArgumentException">If filename argument is invalid</exception>
		/// <exception cref="System.UnauthorizedAccessException">If we don't have access permissions to the file</exception>
		internal RepositoryFile LoadReport(string Path, bool AbsolutePath)
		{
			FileFormats fileType = FileFormat.GetFileFormat( Path );

            // The format is taken from the unmapped path. For relative paths, MapPath runs outside
            // the try, so a denied path throws instead of returning null.
            if (!AbsolutePath)
			{
                Path = MapPath(Path);
			}

			try
			{
				RepositoryFile Indi;
                //Get additional details from url shortcut file
				if (fileType == FileFormats.Url)
                {
					// GetUrlFile fills the shortcut fields, then SetupFileProps overwrites
					// FileName, Path and LastAccessed with file-system values.
					Indi = GetUrlFile(Path, true);
					SetupFileProps(Indi, Path);
					return Indi;
				}

				Indi = new RepositoryFile();
				SetupFileProps(Indi, Path);

				if( fileType == FileFormats.PowerpointTemplate )
				{
					//PowerPoint templates carry no publish info, so the name comes from the file name
					Indi.Name = System.IO.Path.GetFileNameWithoutExtension(Indi.FileName);
					// This strips the templates folder prefix, so
					// "__talmevio__/__powerpointtemplates__/Deck.potx" becomes "/Deck.potx".
					Indi.Path = Indi.Path.Replace("__talmevio__/__powerpointtemplates__", "");
                }
                else
                {
					XmlReaderSettings readSettings = SerialisableObject.GetDefaultReadSettings();
					using (SerialisationCulture.BeginSerialisation())
					{
						using (XmlReader r = XmlReader.Create(Path, readSettings))
						{
							r.MoveToContent();

							// MoveToContent stops on the root and Read moves past it, so a root
							// element named publishinfo is not matched. Only the first publishinfo
							// element is read. If there is none, the file is returned with just
							// its file properties.
							while (r.Read())
							{
								if (r.LocalName == "publishinfo")
								{
									Indi.ReadXml(r);
									break;
								}
							}
                        }
                    }
                }

				return Indi;
			}
			catch(System.UnauthorizedAccessException)
			{
				// Callers treat null as "skip this file".
				return null;
			}
		}

		/// <summary>
		/// Get the url from the url item
		/// </summary>
		/// <param name="Path">Physical server path to the file</param>
		public override string GetUrlFileAddress(string Path)
		{ 
			return GetUrlFileAddress(Path,false);
		}

		/// <summary>
		/// Get the url from the requested url
		/// </summary>
		/// <param name="Path">The repository path to the file</param>
		/// <param name="AbsolutePath">Whether to get absolute Path or not</param>
		private string GetUrlFileAddress(string Path, bool AbsolutePath)
		{
			if (!AbsolutePath)
			{
				Path = MapPath(Path);
			}

		 	using (TextReader tr = new StreamReader(SanitisePath(Path)))
			{
				string line = tr.ReadLine();
				while(line != null)
				{
					// read individual lines of text
					if(line.StartsWith("URL="))
						return line.Substring(4);
					line = tr.ReadLine();
				}
			}

			return null;
		} 

		/// <summary>
		/// Get the url file
		/// </summary>
		/// <param name="Path">Physical server path to the file</param>
		public RepositoryUrlFile GetUrlFile(string Path)
		{
			return GetUrlFile(Path, false);
		}

		/// <summary>
		/// Get the url file
		/// </summary>
		/// <param name="Path">The repository path to the file</param>
		/// <param name="AbsolutePath">Whether to get absolute Path or not</param>
		private RepositoryUrlFile GetUrlFile(string Path, bool AbsolutePath)
		{
			if (!AbsolutePath)
			{
				Path = MapPath(Path);
			}

			RepositoryUrlFile rf = new RepositoryUrlFile();
			using (TextReader tr = new StreamReader(Path))
			{
				string line = tr.ReadLine();
				while(line != null)
				{
					// read individual lines of text
					int strpos = line.IndexOf('=');
					// Lines are split at the first '=', so values may themselves contain '='. Keys
					// are case-sensitive, and the [InternetShortcut] header and unknown keys are
					// ignored. A repeated key takes its last value.
					if(strpos > -1)
					{
						string name = line.Substring(0, strpos);
						string val = line.Substring(strpos+1);
						switch(name)
						{
							case "URL": 
								rf.Url = val; 
								break;
							case "Name": 
								rf.Name = val; 
								break;
							case "Description": 
								rf.Description = val; 
								break;
							case "DatePublished": 
								// An unparseable date throws FormatException, which LoadReport
								// does not catch. AddUrl writes the date in a fixed "yyyy-MM-dd
								// HH:mm:ss" form.
								rf.DatePublished = DateTime.Parse(val); 
								break;
							case "PublishedBy": 
								rf.PublishedBy = val; 
								break;
                        }
                    }
					line = tr.ReadLine();
				}
			}

			return rf;
		}

		/// <summary>
		/// Common code for LoadReport and GetUrl
		/// </summary>
		/// <param name="f">The RepositoryFile to set values on</param>
		/// <param name="Path">Physical path to the file</param>
		private void SetupFileProps(RepositoryFile f, string Path)
		{
			f.FileName = System.IO.Path.GetFileName(Path);
			f.Path = UnmapPath(Path);
			// LastAccessed comes from the file system's last-access time.
			f.LastAccessed = System.IO.File.GetLastAccessTime(Path);
		}

		/// <summary>
		/// The file path either as closed off by a user account base level equals the Repository Root Mapped
		/// or if access is allowed to folders outside of the root folder.
		/// Allowable folders are restricted by feature permission. If its not explicitly allowed to read from a
		/// particular directory. it will then throw an UnauthorisedAccessException.
		/// </summary>
		/// <param name="Path">Repository file access path with base being the repository folder</param>
		/// <returns>Mapped file path</returns>
		public string MapPath(string Path)
		{
            // The permission check runs on the repository path before mapping. Both this check and
            // the root check below throw UnauthorizedAccessException.
            if (!CheckCustomPermissionsAllowed(Path))
                throw new System.UnauthorizedAccessException("Access to " + Path + " is denied.");
			          
			//Convert a "/" file path location to a physical file path
			string mapped = m_RepositoryRootMapped + NTFSPath + Path.Replace(HTTPPath, NTFSPath);

			//The resolved location must stay inside the repository root
			string rootFull = System.IO.Path.GetFullPath(m_RepositoryRootMapped + NTFSPath);
			// GetFullPath resolves ".." segments, so "Sales/../../x" lands outside the root and is
			// rejected. The root gets a trailing separator before the prefix test so a sibling
			// such as "C:\rep-old" does not pass as inside "C:\rep\". The root itself, with or
			// without the trailing separator, is accepted.
			string mappedFull = System.IO.Path.GetFullPath(mapped);
			if (!mappedFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
			    !String.Equals(mappedFull.TrimEnd(System.IO.Path.DirectorySeparatorChar),
			                   rootFull.TrimEnd(System.IO.Path.DirectorySeparatorChar),
			                   StringComparison.OrdinalIgnoreCase))
				throw new System.UnauthorizedAccessException("Access to " + Path + " is denied.");

			// The unnormalised path is returned, not mappedFull. Callers that need the canonical
			// form pass it through SanitisePath as well.
			return mapped;
		}

      /// <summary>
      /// Check that a file system path exists under the allowable folders for report access
      /// </summary>
      /// <param name="Path">The base file path</param>
      /// <returns>Return true only if file access is configured and it is allowable otherwise false</returns>
      public bool CheckCustomPermissionsAllowed(string Path)
      {
         if (_permissions == null)
            return true;
         // Both sides are made absolute and stripped of trailing separators. A match is either the
         // folder itself or a path under it followed by a separator, so "Sales" grants "Sales/Q1"
         // but not "SalesOld". An empty Folders list denies everything, while a null Permissions
         // object allows everything.
         string full = System.IO.Path.GetFullPath(m_RepositoryRootMapped + NTFSPath + Path.Replace(HTTPPath, NTFSPath)).TrimEnd(System.IO.Path.DirectorySeparatorChar);
         return _permissions.Folders.Any(
            f => { string ff = System.IO.Path.GetFullPath(m_RepositoryRootMapped + NTFSPath + f.Replace(HTTPPath, NTFSPath)).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                   return full.Equals(ff, StringComparison.CurrentCultureIgnoreCase) || full.StartsWith(ff + System.IO.Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase); });
      }

	 

      /// <summary>
		/// Get all files matching any search pattern i.e. searchPatterns
		/// </summary>
		/// <param name="Path">Repository Path</param>
		/// <param name="SearchPatterns">Search Pattern Array</param>
		/// <returns>Any found files as an array of matching file names</returns>
		public override string[] GetFiles(string Path, string[] SearchPatterns)
      {
         string[] retVal;
         // Each pattern is listed in a first pass so the result array is sized exactly. Results
         // are grouped by pattern order and not sorted, and a file matching two patterns appears
         // twice.
         string[][] filesPerType = new string[SearchPatterns.Length][];

         int total = 0;
         //C# has no inbuilt equivalent of FindEachFile (FindFiles is too slow). So store the results in a chache and then combine
         for (int i = 0; i < SearchPatterns.Length; i++)
         {
            filesPerType[i] = Directory.GetFiles( Path, SearchPatterns[i] );
            total += filesPerType[ i ].Length;
         }

         retVal = new string[total];
         total = 0;
         for (int i = 0; i < SearchPatterns.Length; i++)
         {
            filesPerType[i].CopyTo( retVal, total );
            total += filesPerType[i].Length;
         }
         return retVal;
      }
		#endregion

		#region Searching

		/// <summary>
		/// <para>Find all matching report files by comparing the file name with the specified file name search pattern.</para>
		/// </summary>
		public override List<string> SearchRepository(string FileName)
		{
			List<string> al = new List<string>();

			// Files directly in the root are not searched, only its subfolders.
			string[] dirs = Directory.GetDirectories(m_RepositoryRootMapped);

			//Only search .xml files. Need to escape the file name here.
			FileName = EscapeFileNameKeepingWildcards( FileName );
			// ".xml" is appended, so "Sales*" searches for "Sales*.xml".
			string search = FileName + ".xml";
			SearchRepository_Rec(al, dirs, search);
			return al;
		}

		private void SearchRepository_Rec(List<string> al, string[] dirs, string FileName)
		{
			Array.Sort(dirs, DllImports.StrCmpLogicalW);

			foreach (string dir in dirs)
			{
				// Only the current user's own folder is searched, and only if it exists.
				if(dir == m_RepositoryRootMapped + NTFSPath + "__userfolders__")
				{
					if(Directory.Exists(m_UserDirectoryMapped))
					{
						string[] tmpDir = {m_UserDirectoryMapped};
						SearchRepository_Rec(al, tmpDir, FileName);
					}
				}
				else if (dir == m_RepositoryRootMapped + NTFSPath + "__pdfs__" ||
						 dir == m_RepositoryRootMapped + NTFSPath + "__preview__" ||
						 dir == m_RepositoryRootMapped + NTFSPath + "__images__" ||
						 dir == m_RepositoryRootMapped + NTFSPath + "__previewimages__" ||
						 dir == m_RepositoryRootMapped + NTFSPath + "__talmevio__")
				{
				}
				else
				{
					string[] subdirs = null;
					try
					{
						// This call is the read-permission probe. A denied folder is skipped along
						// with its whole subtree.
						subdirs = Directory.GetDirectories(dir);
					}
					catch(System.UnauthorizedAccessException)
					{
						continue;
					}

					string[] files = Directory.GetFiles(dir, FileName);
					Array.Sort(files, DllImports.StrCmpLogicalW);

					// The search is depth-first: each folder's files, in sorted order, come before
					// its subfolders.
					foreach (string str in files)
					{
						al.Add(UnmapPath(str));
					}

					SearchRepository_Rec(al, subdirs, FileName);
				}
			}
		}

		#endregion

		#region PDF Commands

		/// <summary>
		/// Add a report
		/// </summary>
		public override string AddReport(string Folder, string ReportName, bool IsXlsx, byte[] excel,
										  byte[] xml, byte[] css)
		{
			// The returned path uses the unescaped name, while the files on disk use the escaped
			// one.
			string repPath = Folder + HTTPPath + ReportName;

			string physicalFolderPath = MapPath(Folder);
			var escapedReportName = EscapeFileName(ReportName);
         
			//Remove the file in the other format
			var opposite = Path.Combine(physicalFolderPath, $"{escapedReportName}.xls{(IsXlsx ? "" : "x")}");
			if (File.Exists(opposite))
				File.Delete(opposite);

			File.WriteAllBytes(Path.Combine(physicalFolderPath, $"{escapedReportName}.xls{(IsXlsx ? "x" : "")}"), excel);
			File.WriteAllBytes(Path.Combine(physicalFolderPath, $"{escapedReportName}.xml"), xml);

         // A null css keeps any existing .css file. The other files are overwritten.
         if (css != null)
            File.WriteAllBytes(Path.Combine(physicalFolderPath, $"{escapedReportName}.css"), css);
			return repPath + ".xml";
		}

		#endregion

		public override bool AddBackup(string path, byte[] backupFile)
		{
			return false;
		}

		public override byte[] GetBackup(string path)
		{
			return null;
		}

		public override Dictionary<string, byte[]> DownloadReport(string path)
		{
			throw new NotImplementedException();
		}

		public override bool CanImportExportRepository()
		{
			return false;
		}

		public override Dictionary<string, byte[]> ExportReportFiles(string path)
		{
			throw new NotImplementedException();
		}

		public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream, Func<string, byte[], byte[]> fileAction)
		{
			throw new NotImplementedException();
		}

		public override Dictionary<string, Dictionary<string, byte[]>> ReadRepositoryImport(Stream stream)
		{
			throw new NotImplementedException();
		}

		public override bool ImportReport(KeyValuePair<string, Dictionary<string, byte[]>> report, out string problemReport)
		{
			throw new NotImplementedException();
		}

		public override bool ImportReportFiles(string path, string reportName, Dictionary<string, byte[]> files)
		{
			throw new NotImplementedException();
		}

		public override bool ImportReportLink(string path, string reportName, byte[] file)
		{
			throw new NotImplementedException();
		}

		#region Images

		/// <summary>
		/// Save the image to the specified location. Returns relative path.
		/// </summary>
		public override string AddImage(string ImageName, byte[] Image)
		{
			//Split off the extension, as we dont want that escaped
			string beforeExt = ImageName;
			string afterExt = "";
			// Only the part before the last dot is escaped, and a name without a dot gets no
			// extension.
			int extPos = beforeExt.LastIndexOf(".");
			if (extPos > -1)
			{
				afterExt = beforeExt.Substring(extPos);
				beforeExt = beforeExt.Substring(0, extPos);
			}

			// Paths are checked by MapPath and then normalised. CreateNew throws IOException if
			// the name already exists, so an existing image is never overwritten.
			string path = SanitisePath(MapPath(String.Concat("__images__/", EscapeFileName(beforeExt), afterExt)));
			using (FileStream prod = new FileStream(path, FileMode.CreateNew))
			{
				using (BinaryWriter binprod = new BinaryWriter(prod))
				{
					binprod.Write(Image);
				}
			}

			return UnmapPath(path);
		}

		#endregion

		#region Published Items

		public override RepositoryFolder GetPublishedGridsLayout()
		{
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.Grid);
			return GetRepositoryLayout(new[] { fileExt }, m_PublishedGridsDirectoryMapped, true);
		}


		public override RepositoryFolder GetPublishedGridsLayout(String path)
		{
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.Grid);
			return GetRepositoryLayout(new[] { fileExt }, path, true);
		}

		public override RepositoryFolder GetPublishedPowerpointTemplatesLayout()
		{
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.PowerpointTemplate);
			return GetRepositoryLayout(new[] { fileExt }, m_PublishedPowerPointTemplatesDirectoryMapped, true);
		}

		public override RepositoryFolder GetPublishedConnectionsLayout()
		{
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.Connection);
			return GetRepositoryLayout(new[]{fileExt}, m_PublishedConnectionsDirectoryMapped, true);
		}

		public override RepositoryFolder GetPublishedSqlQueriesLayout()
		{
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.SqlQuery);
			return GetRepositoryLayout(new[]{fileExt}, m_PublishedSqlQueriesDirectoryMapped, true);
		}

		public override RepositoryFolder GetPublishedTemplateWorkbooksLayout(String path)
		{
			// A null path falls back to the published template workbooks folder.
			var actualPath = path ?? m_PublishedTemplateWorkbooksDirectoryMapped;
			string fileExt = "*." + FileFormat.GetFileExtension(FileFormats.Workbook);
			return GetRepositoryLayout(new[]{fileExt}, actualPath, true);
		}

		/// <summary>
		/// Add a published item from the specified folder.
		/// </summary>
		public override string AddFile(string Folder, string ReportName,
										byte[] xml, FileFormats fileFormat)
		{
			string repPath = Folder + HTTPPath + ReportName;

			string physicalFolderPath = MapPath(Folder);
			string filenameWithExtension = EscapeFileName(ReportName);
			string ext = FileFormat.GetFileExtension(fileFormat);
			// An existing file with the same name is overwritten. The returned path uses the
			// unescaped name.
			File.WriteAllBytes(Path.Combine( physicalFolderPath, $"{filenameWithExtension}.{ext}"), xml);

			return repPath + "." + ext;
		}

		public override byte[] GetFile(string Folder, string ReportName, FileFormats fileFormat)
		{
			string physicalFolderPath = MapPath(Folder);
			string filenameWithExtension = EscapeFileName(ReportName);
			string ext = FileFormat.GetFileExtension(fileFormat);
			return File.ReadAllBytes(Path.Combine(physicalFolderPath, $"{filenameWithExtension}.{ext}"));
		}

		public override string AddUrl(string Folder, RepositoryUrlFile file)
		{
			string physicalFolderPath = MapPath(Folder);
			string filenameWithExtension = EscapeFileName(file.Name);
			// An existing shortcut with the same name is overwritten.
			using (TextWriter tw = new StreamWriter(Path.Combine(physicalFolderPath, $"{filenameWithExtension}.url"), append: false))
			{
				tw.WriteLine("[InternetShortcut]");
				tw.WriteLine("URL=" + file.Url);
				tw.WriteLine("Name=" + file.Name);
				tw.WriteLine("Description=" + file.Description);
				// This is the fixed format that GetUrlFile parses back.
				tw.WriteLine("DatePublished=" + file.DatePublished.ToString("yyyy-MM-dd HH:mm:ss"));
				tw.WriteLine("PublishedBy=" + file.PublishedBy);
			}
			// Unlike AddFile and AddReport, the returned path uses the escaped name.
			return Folder + HTTPPath + filenameWithExtension + ".url";
		}
		#endregion

		#region Reports

		/// <summary>
		/// Check if the report/url file exists in the specified folder.
		/// </summary>
		public override bool FileExists(string Folder, string ReportName, string Extension)
		{
			string physicalFolderPath = MapPath(Folder);
			string filenameWithExtension = EscapeFileName(ReportName);
			return File.Exists(Path.Combine(physicalFolderPath, $"{filenameWithExtension}.{Extension}"));
		}

         

		/// <summary>
		/// If the file exists on the server, load it into the params and return it
		/// </summary>
		public override string GetUrlReportLink(string FilePath)
		{
			/*Using XmlDocument.Load Will FAIL because it tries to resolve the external link.
			 * Even when we use XmlResolver  = null */
			FilePath = MapPath(FilePath);

			XmlTextReader xtr = null;
			string link = null;

			try
			{
				xtr = new XmlTextReader(FilePath);
				xtr.WhitespaceHandling = WhitespaceHandling.None;
				xtr.XmlResolver = null;
				// Read moves past the root, so only a descendant element named link is matched.
				// The first one wins, and the result is null if there is none.
				xtr.MoveToContent();
			}
			catch(UnauthorizedAccessException)
			{
				// On denied access the reader is closed and null is returned.
				if(xtr!= null)
				{
					xtr.Close();
					xtr = null;
				}

				return null;
			}

			while (xtr.Read())
			{
				if (xtr.NodeType == XmlNodeType.Element && xtr.LocalName == "link")
				{
					link = xtr.ReadElementString();
					break;
				}
			}
			xtr.Close();
			xtr = null;

			return link;
		}

		/// <summary>
		/// Rename a directory
		/// </summary>
		public override string RenameDirectory(string Path, string Name)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(SanitisePath(MapPath(Path)));
			// Name is joined to the parent and then checked, so a Name that resolves outside the
			// root throws InvalidOperationException.
			string newPath = SanitisePath(System.IO.Path.Combine(dirInfo.Parent.FullName, Name));
			dirInfo.MoveTo(newPath);

			return UnmapPath(newPath);
		}

		/// <summary>
		/// Delete the specified folder along with all sub folders and items
		/// </summary>
		public override void DeleteDirectory(string Path)
		{
			// With recursive set to true, all contents are removed as well.
			Directory.Delete(SanitisePath(MapPath(Path)),true);
		}

		/// <summary>
		/// Add a new subfolder under the current path
		/// </summary>
		public override string AddSubDirectory(string Path, string Name)
		{
			var physicalPath = MapPath(Path);
			var newFolderPath = SanitisePath(System.IO.Path.Combine(physicalPath, Name));
			// CreateDirectory does nothing if the folder already exists, and it creates
			// intermediate folders if Name contains separators.
			Directory.CreateDirectory(newFolderPath);
			return UnmapPath(newFolderPath);
		}
		#endregion

		/// <summary>
		/// Renames the report item given the full path plus file name in the repository.
		/// </summary>
		/// <exception cref="System.ArgumentException">If filename argument is invalid</exception>
		/// <exception cref="System.UnauthorizedAccessException">If we don't have access permissions to the file</exception>
		public override string RenameFile(FileFormats Type, string Path, string Name)
		{
			Path = SanitisePath(MapPath(Path));
			List<string> extensions = new List<string>();
			// The primary extension goes first, so RenameFiles returns the path of the main file
			// when it exists.
			extensions.Add(FileFormat.GetFileExtension(Type));

			if (Type == FileFormats.Workbook)
			{
				extensions.Add("css");
				extensions.Add("xls");
				extensions.Add("xlsx");
			}

			//If any file exists e.g. Report.htm, Report.css do not rename!
			if (FilesExist(Path, extensions, Name))
				throw new UnauthorizedAccessException("File already exists.");
			string DiskPath = RenameFiles(Path, extensions, Name);

			//Make sure the document headers are updated accordingly.
			if (Type == FileFormats.Workbook ||
                Type == FileFormats.Connection || 
			    Type == FileFormats.Grid)
				RenamePubInfo(DiskPath, Name);

			return UnmapPath(DiskPath);
		}

		private void RenamePubInfo(string diskpath, string Name)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;

			xmlDoc.Load(diskpath);
			// The first name under any publishinfo element is used. If none exists, the file is
			// left unwritten.
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode("//publishinfo/name");
            if (xn != null)
            {
                xn.InnerText = Name;
                xmlDoc.Save(diskpath);
            }
		}

		private bool FilesExist(string DiskPath, List<string> Extensions, string name)
		{
			foreach (string extension in Extensions)
			{
				string newPath = Path.ChangeExtension(DiskPath, extension);
				// For example, renaming "...\Sales.xml" to "Q1" checks Q1.xml, Q1.css, Q1.xls and
				// Q1.xlsx in the same folder.
				if (System.IO.File.Exists(Path.Combine(Path.GetDirectoryName(newPath), name + "." + extension)))
					return true;
			}

			return false;
		}

		private string RenameFiles(string DiskPath, List<string> Extensions, string name)
		{
			string path = null;
			foreach (string extension in Extensions)
			{
				string originalPath = SanitisePath(Path.ChangeExtension(DiskPath, extension));
				string newPath = SanitisePath(Path.Combine(Path.GetDirectoryName(originalPath), name + "." + extension));
				// Missing companions are skipped. The first file actually moved is returned.
				if (System.IO.File.Exists(originalPath))
				{
					System.IO.File.Move(originalPath, newPath);
					if (path == null)
						path = newPath;
				}
			}

			return path;
		}

		#region Get Parameters

		/// <summary>
		/// Load a report's parameters.
		/// </summary>
		/// <param name="Path">Relative path to the report</param>
		/// <returns>A ParameterCollection contained in the specified report.</returns>
		public override ParameterCollection GetParameters(string Path)
		{
			string diskPath = MapPath(Path);

			ParameterCollection ret = new ParameterCollection();
			using (SerialisationCulture.BeginSerialisation())
			{
				XmlReaderSettings readSettings =
					SerialisableObject.GetDefaultReadSettings();

				using (XmlReader r = XmlReader.Create(diskPath, readSettings))
				{
					r.MoveToContent();

					// The first parameters element after the root is read. If there is none, an
					// empty collection is returned.
					if (r.ReadToFollowing("parameters"))
					{
						ret.ReadXml(r);
					}
				}
			}
			return ret;
		}

		#endregion Get Parameters

		#region Advanced Permissions

		public override DataSet GetRepositoryItemInformation(string path)
		{
			throw new NotImplementedException();
		}

		public override DataSet GetRepositoryUsersGroups()
		{
			throw new NotImplementedException();
		}

		public override DataSet GetRepositoryPermissionTypes()
		{
			throw new NotImplementedException();
		}

		public override void AddItemPermission(string path, string memberType, int memberID, string accessRight)
		{
			throw new NotImplementedException();
		}

		public override void RemoveItemPermssion(string path, int permissionID)
		{
			throw new NotImplementedException();
		}

		public override void UpdateItemPermission(string path, int permissionID, string memberType, int memberID, string accessRight)
		{
			throw new NotImplementedException();
		}

		public override DataSet GetPermissionDetails(string path, int permissionID)
		{
			throw new NotImplementedException();
		}

		public override void UpdateItemPermissionOverideSetting(string path, bool blnOverride)
		{
			throw new NotImplementedException();
		}

		public override void UpdateItemComment(string path, int version, string comment)
		{
			throw new NotImplementedException();
		}

		public override void UpdateItemLiveVersion(string path, int liveversion)
		{
			throw new NotImplementedException();
		}

		public override void UpdateItemVersionLocked(string path, bool isLocked)
		{
			throw new NotImplementedException();
		}

		#endregion


		public override DataTable GetRepositoryTree()
		{
			throw new NotImplementedException();
		}

		public override string DownloadXmlFile(string path)
		{
			return File.ReadAllText(SanitisePath(MapPath(path)));
		}

			[FilePathCleanser("Mitigated by SanitisePath()")]
		private string SanitisePath(string path)
		{
			// This is the same containment rule as MapPath, but it throws
			// InvalidOperationException instead and returns the normalised full path.
			var fullPath = System.IO.Path.GetFullPath(path);
			var rootFull = System.IO.Path.GetFullPath(m_RepositoryRootMapped + NTFSPath);
			if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
			    !String.Equals(fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar),
			                   rootFull.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Invalid path");
			}

			return fullPath;
		}

		public override List<WorkbookComment> GetWorkbookComments(string path, string sheetName, Tuple<string, object>[] parameters)
		{
			return new List<WorkbookComment>();
		}

		public override void AddWorkbookComment(string path, string sheetName, Tuple<string, object>[] parameters, string text)
		{

		}

		public override void AddSendToSchedule(SendToSchedule sendto)
		{
			throw new NotImplementedException();
		}

		public override void DeleteSendToSchedule(Guid guid)
		{
			throw new NotImplementedException();
		}

		public override void UpdateSendToSchedule(SendToSchedule sendto)
		{
			throw new NotImplementedException();
		}

		public override WorkbookComment GetComment(int id)
		{
			throw new NotImplementedException();
		}

		public override void UploadPreviewImage(string path, byte[] bytes)
		{
			throw new NotImplementedException();
		}

		public override List<RepositoryFile> GetHomeReports(string activeView)
		{
			throw new NotImplementedException();
		}

		#region Scheduling

		private T GetScheduleObjectCollection<T, t>(string path)
			where T : SerialisableAbstractObjectCollection<t>, new()
			where t : ISerialisableObject
		{
			// Without a scheduling folder the result is null, and the Add, Update and Delete
			// helpers then return false.
			if (!Directory.Exists(m_SchedulingDirectoryMapped))
				return null;

			var coll = new T();
			// A missing file gives an empty collection.
			if (File.Exists(path))
				coll.LoadXml(path);

			coll.XmlWrittenIfEmpty = true;

			return coll;
		}

		private static bool AddScheduleObject<T, t>(T coll, t obj, string path)
			where T : SerialisableAbstractObjectCollection<t>, IGuidObjectCollection<t>
			where t : ISerialisableObject, IGuidObject
		{
			if (coll == null)
				return false;

			// A non-null entry under the same Guid counts as a duplicate. The file is rewritten
			// only after the add.
			if (coll[obj.Guid] != null)
				throw new ArgumentException("Object already exists.");

			coll.Add(obj);

			coll.SaveXml(path);

			return true;
		}

		private static bool UpdateScheduleObject<T, t>(T coll, t obj, string path)
			where T : SerialisableAbstractObjectCollection<t>, IGuidObjectCollection<t>
			where t : ISerialisableObject, IGuidObject
		{
			if (coll == null)
				return false;

			t originalObject = coll[obj.Guid];
			if (originalObject == null)
				throw new ArgumentException("Object does not exist.");

			// The whole entry is replaced and the file rewritten. Only the Guid of obj is used to
			// find the old one.
			coll.Remove(originalObject);
			coll.Add(obj);

			coll.SaveXml(path);

			return true;
		}

		private static bool DeleteScheduleObject<T, t>(T coll, t obj, string path)
			where T : SerialisableAbstractObjectCollection<t>, IGuidObjectCollection<t>
			where t : ISerialisableObject, IGuidObject
		{
			if (coll == null)
				return false;

			// Only the Guid of obj identifies the entry to remove.
			t originalObject = coll[obj.Guid];
			if (originalObject == null)
				throw new ArgumentException("Object does not exist.");

			coll.Remove(originalObject);

			coll.SaveXml(path);

			return true;
		}

		protected string SmtpServersFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "smtpServers.xml")).FullName;
			}
		}

		public override SmtpServerCollection GetSmtpServers()
		{
			return GetScheduleObjectCollection<SmtpServerCollection, SmtpServer>(SmtpServersFilePath);
		}

		public override SmtpServer GetSmtpServer(Guid id)
		{
			return GetSmtpServers()[id];
		}

		public override bool AddSmtpServer(SmtpServer smtpServer)
		{
			return AddScheduleObject(GetSmtpServers(), smtpServer, SmtpServersFilePath);
		}

		public override bool UpdateSmtpServer(SmtpServer smtpServer)
		{
			return UpdateScheduleObject(GetSmtpServers(), smtpServer, SmtpServersFilePath);
		}

		public override bool DeleteSmtpServer(SmtpServer smtpServer)
		{
			return DeleteScheduleObject(GetSmtpServers(), smtpServer, SmtpServersFilePath);
		}

		protected string SchedulesFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "schedules.xml")).FullName;
			}
		}

		public override ScheduleCollection GetSchedules()
		{
			var smtpservers = GetSmtpServers();
			var schedules = GetScheduleObjectCollection<ScheduleCollection, Schedule>(SchedulesFilePath);
			// Guid.Empty is passed for the full list. Each ReportSchedule is linked to the servers
			// and lists loaded in this same call, and other schedule types are left unlinked.
			var distLists = GetDistributionLists(Guid.Empty);
			foreach (ReportSchedule schedule in schedules.OfType<ReportSchedule>())
			{
				schedule.SetupSmtpServer(smtpservers);
				schedule.SetupLists(distLists);
			}
			return schedules;
		}

		public override SendToScheduleCollection GetSendToSchedules()
		{
			throw new NotImplementedException();
		}

		public override Schedule GetSchedule(Guid id)
		{
			return GetSchedules()[id];
		}

		public override bool AddSchedule(Schedule schedule)
		{
			return AddScheduleObject(GetSchedules(), schedule, SchedulesFilePath);
		}

		public override bool UpdateSchedule(Schedule schedule)
		{
			return UpdateScheduleObject(GetSchedules(), schedule, SchedulesFilePath);
		}

		public override bool DeleteSchedule(Schedule schedule)
		{
			return DeleteScheduleObject(GetSchedules(), schedule, SchedulesFilePath);
		}

		protected string RunSchedulesFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "runlog.log")).FullName;
			}
		}

		public override Dictionary<Guid, ScheduleRunResult> GetScheduleRunResults()
		{
			var runResults = new Dictionary<Guid, ScheduleRunResult>();

			if(File.Exists(RunSchedulesFilePath))
			{
				using (StreamReader sr = new StreamReader(RunSchedulesFilePath))
				{
					string line = sr.ReadLine();
					while(line != null)
					{
						// Each line is "time<TAB>status<TAB>guid". Malformed lines are skipped,
						// and a later line for the same Guid replaces an earlier one, so the last
						// run per schedule is kept.
						var lineVals = line.Split('\t');
						DateTime dateTime;
						Guid id;
						if(lineVals.Length == 3 && DateTime.TryParse(lineVals[0], out dateTime) && Guid.TryParse(lineVals[2], out id))
						{
							runResults[id] = new ScheduleRunResult(id, lineVals[1], dateTime);
						}

						line = sr.ReadLine();
					}
				}
			}

			return runResults;
		}

		protected string ImmediateRunFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "immediateRun.xml")).FullName;
			}
		}

		public override ImmediateRunCollection GetImmediateRuns()
		{
			return GetScheduleObjectCollection<ImmediateRunCollection, ImmediateRunItem>(ImmediateRunFilePath);
		}

		public override bool AddImmediateRunEmail(MailAddress emailAddress, SmtpServer smtpServer, string subject, string bodyText)
		{
			// Only the Address part of the mail address is stored.
			return AddScheduleObject<ImmediateRunCollection, ImmediateRunItem>(GetImmediateRuns(), new EmailImmediateRunItem(emailAddress.Address, smtpServer, subject, bodyText), ImmediateRunFilePath);
		}

		public override bool AddImmediateRunSchedule(string schedulePattern)
		{
			return AddScheduleObject<ImmediateRunCollection, ImmediateRunItem>(GetImmediateRuns(), new ScheduleImmediateRunItem(schedulePattern), ImmediateRunFilePath);
		}

		protected string DistributionListsFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "distributionLists.xml")).FullName;
			}
		}

		public override DistributionListCollection GetDistributionLists(Guid scheduleID)
		{
			var lists = GetScheduleObjectCollection<DistributionListCollection, DistributionList>(DistributionListsFilePath);
			var groups = GetDistributionGroups();
			// Each list is linked to the groups loaded now.
			lists.ForEach(l => { l.SetupGroups(groups); });
			return lists;
		}

		public override DistributionList GetDistributionList(Guid id)
		{
			return GetDistributionLists(Guid.Empty)[id];
		}

		public override bool AddDistributionList(DistributionList distributionList)
		{
			return AddScheduleObject(GetDistributionLists(Guid.Empty), distributionList, DistributionListsFilePath);
		}

		public override bool UpdateDistributionList(DistributionList distributionList)
		{
			return UpdateScheduleObject(GetDistributionLists(Guid.Empty), distributionList, DistributionListsFilePath);
		}

		public override bool DeleteDistributionList(DistributionList distributionList)
		{
			return DeleteScheduleObject(GetDistributionLists(Guid.Empty), distributionList, DistributionListsFilePath);
		}

		protected string DistributionGroupsFilePath
		{
			get
			{
				return new FileInfo(Path.Combine(m_SchedulingDirectoryMapped, "distributionGroups.xml")).FullName;
			}
		}

		public override DistributionGroupCollection GetDistributionGroups()
		{
			return GetScheduleObjectCollection<DistributionGroupCollection, DistributionGroup>(DistributionGroupsFilePath);
		}

		public override DistributionGroup GetDistributionGroup(Guid id)
		{
			return GetDistributionGroups()[id];
		}

		public override bool AddDistributionGroup(DistributionGroup distributionGroup)
		{
			return AddScheduleObject(GetDistributionGroups(), distributionGroup, DistributionGroupsFilePath);
		}

		public override bool UpdateDistributionGroup(DistributionGroup distributionGroup)
		{
			return UpdateScheduleObject(GetDistributionGroups(), distributionGroup, DistributionGroupsFilePath);
		}

		public override bool DeleteDistributionGroup(DistributionGroup distributionGroup)
		{
			return DeleteScheduleObject(GetDistributionGroups(), distributionGroup, DistributionGroupsFilePath);
		}
		#endregion


		public override bool CanScheduleFromExcel()
		{
			return false;
		}

		public override TalmeVio.Model.Scheduling.RepositoryUser GetScheduleUserDetails(int nUserId)
		{
			throw new NotImplementedException();
		}

		public override RepositoryFolder GetScheduleFolders(string nParentID)
		{
			throw new NotImplementedException();
		}

		public override DataTable GetScheduleRunHistory(Guid uniqueid)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Gets the schedules messages for a schedules run.
		/// </summary>
		/// <param name="uniqueid">The SchedulerStore Unique Id.</param>
		/// <param name="nRunID">The SchedulerRun ID.</param>
		public override DataTable GetScheduleRunMessages(Guid uniqueid, int nRunID)
		{
			throw new NotImplementedException();
		}

		public override bool CanAdminScheduleFromExcel()
		{
			return false;
		}

		public override void SetFolderPermission(string folderid, string sid, string permission)
		{
			throw new NotImplementedException();
		}

		public override RepositoryUserCollection ExpandMembers(RepositoryMember memberGroup, Guid scheduleGuid)
		{
			throw new NotImplementedException();
		}

		public override List<string> GetRepositoryUserFields()
		{
			return new List<string>();
		}

		public override ScheduleCollection GetReportSchedules(string path)
		{
			throw new NotImplementedException();
		}

		public override void MoveReport(string reportPath, string destPath)
		{
			// Only these four extensions move with the report.
			string[] fileExtensions = {"xml", "xls", "xlsx", "css"};
			String physicalReportFolder = Path.GetDirectoryName(MapPath(reportPath));
			String physicalDestFolder = MapPath(destPath);
			String reportFilename = Path.GetFileNameWithoutExtension(reportPath);
			foreach(var ext in fileExtensions)
			{
				var sourceFilePath = SanitisePath(System.IO.Path.Combine(physicalReportFolder,
				                                                          reportFilename + "." + ext));
				var destFilePath = SanitisePath(System.IO.Path.Combine(physicalDestFolder,
				                                                       reportFilename + "." + ext));
				if (File.Exists(sourceFilePath))
				{
					// An existing destination file is replaced, and missing source files are
					// skipped.
					if (File.Exists(destFilePath))
						File.Delete(destFilePath);

					File.Move(sourceFilePath, destFilePath);
				}
			}
		}

		public override void MoveFolder(string folderPath, string destPath)
		{
			String physicalOldPath = MapPath(folderPath);
			String physicalDestPath = MapPath(destPath);

			// The folder keeps its own name under destPath. Directory.Move throws if that target
			// already exists.
			Directory.Move(SanitisePath(physicalOldPath),
				           SanitisePath(System.IO.Path.Combine(physicalDestPath,
				                                               System.IO.Path.GetFileName(physicalOldPath))));
		}

		public override void CopyReport(string reportPath, string destPath)
		{
			string[] fileExtensions = {"xml", "xls", "xlsx", "css"};
			String physicalReportFolder = Path.GetDirectoryName(MapPath(reportPath));
			String physicalDestFolder = MapPath(destPath);
			String reportFilename = Path.GetFileNameWithoutExtension(reportPath);
			foreach(var ext in fileExtensions)
			{
				var sourceFilePath = SanitisePath(System.IO.Path.Combine(physicalReportFolder,
				                                                          reportFilename + "." + ext));
				var destFilePath = SanitisePath(System.IO.Path.Combine(physicalDestFolder,
				                                                        reportFilename + "." + ext));
				if (File.Exists(sourceFilePath))
				{
					if (File.Exists(destFilePath))
						File.Delete(destFilePath);

					File.Copy(sourceFilePath, destFilePath);
				}
			}
		}

		public override void CopyFolder(string folderPath, string destPath)
		{
			String physicalOldPath = MapPath(folderPath);
			String physicalDestPath = MapPath(destPath);

			CopyFolder_Recurse(SanitisePath(physicalOldPath),
			                   SanitisePath(System.IO.Path.Combine(physicalDestPath,
			                                                       System.IO.Path.GetFileName(physicalOldPath))));
		}

		private void CopyFolder_Recurse(string sourceDir, string destinationDir)
		{
			var source = new DirectoryInfo(sourceDir);
			// CreateDirectory does nothing if the destination already exists.
			Directory.CreateDirectory(destinationDir);

			foreach(FileInfo file in source.GetFiles())
			{
				// CopyTo does not overwrite, so copying into a folder that already holds a file
				// with the same name throws partway through.
				file.CopyTo(System.IO.Path.Combine(destinationDir, file.Name));
			}

			foreach (DirectoryInfo directorySourceInfo in source.GetDirectories())
			{
				CopyFolder_Recurse(directorySourceInfo.FullName,
				                   System.IO.Path.Combine(destinationDir, directorySourceInfo.Name));
			}
		}

		public override Tuple<bool, byte[]> GetPreviewImage(string path)
		{
			throw new NotImplementedException();
		}

		public override void UpdatePreviewImage(string path, byte[] image)
		{
			throw new NotImplementedException();
		}

		public override byte[] GetUserImage(int nUserID)
		{
			throw new NotImplementedException();
		}

		public override CubeCommentCollection SearchCubeComments(string additionalKey, List<Tuple<string,string,string>> searchTerms, DateTime dtCreatedFrom, DateTime  dtCreatedTo, DateTime dtUpdatedFrom, DateTime dtUpdatedTo)
		{
			throw new NotImplementedException();
		}

		public override void AddScheduleSubscription(Guid guid)
		{
			throw new NotImplementedException();
		}

		public override void DeleteScheduleSubscription(Guid guid)
		{
			throw new NotImplementedException();
		}

		public override Dictionary<string, string> GetAvailableCommentTags()
		{
			throw new NotImplementedException();
		}

		public override RepositoryFolder GetPublishedMessages(string folder)
		{
			return new RepositoryFolder();
		}

		public override string PublishMessage(string path, string targetType, string Name, byte[] XmlFile)
		{
			throw new NotImplementedException();
		}

		public override byte[] GetPublishMessage(string path)
		{
			throw new NotImplementedException();
		}

		public override List<object> GetAdminRoles() { throw new NotImplementedException(); }
	}

}
