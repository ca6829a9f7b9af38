/*
 * Wraps one IT Hit WebDAV client session to browse, download, upload, create, rename, move, copy
 * and delete items on a WebDAV server. Each network operation first calls Connect to put the
 * current user's default network credentials on the shared session, then resolves its target,
 * usually by joining a base uri and a relative path through ConcatPath. Listings are built as a
 * WebDavFolder tree by recursive PopulateFolder, which sorts folders before files, keeps only
 * wanted extensions and skips a fixed set of folder names. The static
 * SupportMultiAuthenticationSites flag is read only by the constructor, so it must be set before a
 * controller is created.
 */
namespace TalmeVio.Controller
{
	using ITHit.WebDAV.Client.Exceptions;
	using ITHit.WebDAV.Client.Logger;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using TalmeVio.Model.IO;
	using TalmeVio.Model.PublishedFiles;
	using TalmeVio.Resources;
	using TalmeVio.Security;

	public class WebDavController
	{
		/// <summary>
		/// Created once per controller and shared by every operation, so credentials, custom
		/// headers and cookies placed on it apply to all later requests of this instance.
		/// </summary>
		private ITHit.WebDAV.Client.WebDavSession _session;
		/// <summary>
		/// Chooses how PopulateFolder fills WebDavFile.Path: the full absolute URI when true, a
		/// server-relative path when false.
		/// </summary>
		private bool _useFullUrls;
		/// <summary>
		/// Read only in the parameterless constructor, so changing it affects controllers created
		/// afterwards, never existing ones.
		/// </summary>
		public static bool SupportMultiAuthenticationSites { get; set; } = false;

		public WebDavController()
		{
			_session = new ITHit.WebDAV.Client.WebDavSession(@"<?xml version=""1.0"" encoding=""utf-8""?><License><Data><Product>IT Hit WebDAV Client .Net v1</Product><LicensedTo><![CDATA[TalmeVio Ltd]]></LicensedTo><Quantity>1</Quantity><IssueDate><![CDATA[Wednesday, September 04, 2013]]></IssueDate><ExpirationDate><![CDATA[]]></ExpirationDate><Type>Enterprise</Type></Data><Signature><![CDATA[LICENSE_SIGNATURE_PLACEHOLDER]]></Signature></License>");
			// FileLogger.Level is set through the type rather than the session, so this is not a
			// per-instance setting.
			FileLogger.Level = LogLevel.OFF;
			if (SupportMultiAuthenticationSites)
			{
				// Added to the session's custom headers, so it goes with every request this
				// controller makes.
				_session.CustomHeaders["X-FORMS_BASED_AUTH_ACCEPTED"] = "f";
			}
			_useFullUrls = false;
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the session and optional header exist
		/// before _useFullUrls is overridden.
		/// </summary>
		public WebDavController(bool useFullUrls) : this()
		{
			_useFullUrls = useFullUrls;
		}

		/// <summary>
		/// Called at the start of each network operation before its first request; it only assigns
		/// credentials and makes no request itself.
		/// </summary>
		private void Connect()
		{
			_session.Credentials = CredentialCache.DefaultNetworkCredentials;
		}

		/// <summary>
		/// The opened folder is discarded; a failure surfaces as an exception from the library, so
		/// this never returns false.
		/// </summary>
		public bool TryConnect(string uri)
		{
			Connect();
			var source = _session.OpenFolder(uri);

			return true;
		}

		/// <summary>
		/// Copies the whole resource into a MemoryStream and returns its bytes, so memory use grows
		/// with resource size.
		/// </summary>
		internal byte[] DownloadData(string uri)
		{
			Connect();
			var source = _session.OpenResource(uri);

			Stream strm = source.GetReadStream();
			using (var ms = new MemoryStream())
			{
				strm.CopyTo(ms);
				return ms.ToArray();
			}
		}

		internal void DownloadToFile(string uri, string destfile)
		{
			Connect();
			var source = _session.OpenResource(uri);
			source.Download(destfile);
		}

		/// <summary>
		/// The local file name comes from the resource's resourcetag property with "rt:" removed
		/// and then sanitised, not from the URL; the name is appended to destpath with no
		/// separator, so destpath must end with one, e.g. destpath "C:\cache\" and tag "rt:A1B2"
		/// give "C:\cache\A1B2" if sanitisation leaves it unchanged.
		/// </summary>
		internal string DownloadFile(string uri, string destpath)
		{
			Connect();
			var source = _session.OpenResource(uri);
			string destfile = ((ITHit.WebDAV.Client.Property)source.GetPropertyValues(new ITHit.WebDAV.Client.PropertyName[] { new ITHit.WebDAV.Client.PropertyName("resourcetag", @"http://schemas.microsoft.com/repl/") })[0]).StringValue.Replace("rt:", "");
			destfile = Sanitisation.SanitiseFileName(destfile);
			string path = destpath + destfile;
			// An existing file at that path is reused as is and its path is still returned, so
			// repeated calls download a given name only once.
			if (!File.Exists(path))
			{
				source.Download(path);
			}

			return path;
		}

		/// <summary>
		/// Opens the folder at uri joined with destPath, creates a resource named destname in it
		/// and uploads srcfile's contents there.
		/// </summary>
		internal void UploadFile(string uri, string destPath, string destname, string srcfile)
		{
			Connect();
			var folder = OpenFolder(_session, uri, destPath);
			((ITHit.WebDAV.Client.IResource)folder.CreateResource(destname)).Upload(srcfile);
		}

		/// <summary>
		/// Comparison for Array.Sort: a folder always precedes a file; same-type items compare by
		/// DisplayName, ignoring case under the current culture, e.g. folder "zeta" before file
		/// "Alpha.xml", and "alpha" before "Beta".
		/// </summary>
		private int CompareItems(ITHit.WebDAV.Client.IHierarchyItem item1, ITHit.WebDAV.Client.IHierarchyItem item2)
		{
			// folders sort before files
			if (item1.ItemType == ITHit.WebDAV.Client.ItemType.Folder &&
					 item2.ItemType == ITHit.WebDAV.Client.ItemType.File)
				return -1;
			if (item1.ItemType == ITHit.WebDAV.Client.ItemType.File &&
					 item2.ItemType == ITHit.WebDAV.Client.ItemType.Folder)
				return 1;
			// compare by name if items are of the same type (file or folder)
			return string.Compare(item1.DisplayName, item2.DisplayName, StringComparison.CurrentCultureIgnoreCase);
		}

		private void PopulateFolder(WebDavFolder destFolder, ITHit.WebDAV.Client.IFolder sourceFolder, IEnumerable<string> filetypes, bool recursive, Uri baseSite, string baseURL)
		{
			//exclude internal sharepoint folders
			string[] SPfolders = { "_private", "_catalogs", "Lists", "_cts", "Style Library", "FormServerTemplates", "ProjectPolicyItemList", "images" };
			// Forbidden or unauthorized errors end the listing of this folder only, leaving
			// destFolder with whatever was added so far; a subfolder's own call has its own
			// handler, so its failure does not stop its siblings. Other exceptions propagate.
			try
			{
				// Only direct children are fetched; deeper levels come from the recursive call
				// below.
				var items = sourceFolder.GetChildren(false);
				Array.Sort(items, CompareItems);
				foreach (ITHit.WebDAV.Client.IHierarchyItem item in items)
				{
					switch (item.ItemType)
					{
						case ITHit.WebDAV.Client.ItemType.File: //file
							//check if filetype is what we want
							string strExtension = Path.GetExtension(item.DisplayName);
							// Extensions are compared in lower case and include the dot, so ".xml"
							// matches "Report.XML"; a file with no extension yields "" and matches
							// only if filetypes contains "".
							if (filetypes.Any(s => s.ToLower() == strExtension.ToLower()))
							{
								WebDavFile itm = new WebDavFile();
								itm.Name = Path.GetFileNameWithoutExtension(item.DisplayName);
								if (_useFullUrls)
								{
									itm.Path = item.Href.AbsoluteUri;
								}
								else if (!String.IsNullOrEmpty(baseURL))
								{
									itm.Path = item.Href.LocalPath;
								}
								else
								{
									itm.Path = item.Href.AbsolutePath;
								}
								destFolder.Files.Add(itm);
							}
							break;

						case ITHit.WebDAV.Client.ItemType.Folder:
							if (!(SPfolders.Contains(item.DisplayName, StringComparer.InvariantCultureIgnoreCase)))
							{
								WebDavFolder fold = new WebDavFolder();
								fold.Name = item.DisplayName;
								// A subfolder's Path is only its display name, whereas files carry
								// server paths.
								fold.Path = item.DisplayName;
								destFolder.SubFolders.Add(fold);
								if (recursive)
								{
									PopulateFolder(fold, (ITHit.WebDAV.Client.IFolder)item, filetypes, recursive, baseSite, baseURL);
								}
							}
							break;
					}
				}
			}
			catch(ITHit.WebDAV.Client.Exceptions.ForbiddenException)
			{
				//folder is forbidden
			}
			catch(ITHit.WebDAV.Client.Exceptions.UnauthorizedException)
			{
				//folder is unauthorized
			}
		}

		/// <summary>
		/// Returns an unnamed root holding one folder, titled by a text resource looked up with
		/// path, whose contents are filled recursively with files of the single given extension. A
		/// NotFoundException anywhere in the try block is turned into a general Exception with the
		/// "pubNotConfigured" message and the original as inner exception.
		/// </summary>
		private WebDavFolder GetPublishedFiles(string uri, string path, string extension)
		{
			WebDavFolder rootFolder = new WebDavFolder();
			rootFolder.Name = "";
			// Published items live under "<site>/TalmeVio/<path>"; a trailing slash on uri is
			// removed so the join has exactly one slash.
			string strPath = uri.TrimEnd(new char[] { '/' }) + "/TalmeVio/" + path;

			Connect();
			try
			{
				var folder = _session.OpenFolder(strPath);

				List<string> filetypes = new List<string>();
				// Leading dots are stripped and one is added back, so "xml", ".xml" and "..xml"
				// all give ".xml".
				filetypes.Add("." + extension.TrimStart(new char[] { '.' }));

				//have root folder
				WebDavFolder conFolder = new WebDavFolder();
				conFolder.Name = TextResources.GetString(path);
				conFolder.Path = "/TalmeVio/" + path;
				rootFolder.SubFolders.Add(conFolder);
				PopulateFolder(conFolder, folder, filetypes, true, new Uri(strPath), uri.TrimEnd(new char[] { '/' }));
			}
			catch (ITHit.WebDAV.Client.Exceptions.NotFoundException ex)
			{
				//folder not found - publishing is not configured
				throw new Exception(TextResources.GetString("pubNotConfigured"), ex);
			}
			return rootFolder;
		}

		/// <summary>
		/// Always throws; it never lists anything.
		/// </summary>
		public WebDavFolder GetPublishedTemplateWorkbooks(string uri)
		{
			throw new Exception("Templates cannot be published to Sharepoint");
		}

		public WebDavFolder GetPublishedSQLQueries(string uri)
		{
			return GetPublishedFiles(uri, "PublishedSQLQueries", FileFormat.GetFileExtension(FileFormats.SqlQuery));
		}

		/// <summary>
		/// Copies the cookies that cookieContainer holds for uri into the session's container via a
		/// cookie header string, so it must be called before the requests that need them.
		/// </summary>
		public void SetCookies(Uri uri, CookieContainer cookieContainer)
		{
			_session.CookieContainer.SetCookies(uri, cookieContainer.GetCookieHeader(uri));
		}

		public WebDavFolder GetPublishedGrids(string uri)
		{
			return GetPublishedFiles(uri, "PublishedGrids", FileFormat.GetFileExtension(FileFormats.Grid));
		}

		/// <summary>
		/// Runs the synchronous listing on a task started by Task.Factory.StartNew, using this
		/// instance's shared session.
		/// </summary>
		public Task<WebDavFolder> GetPublishedConnectionsAsync(string uri)
		{
			return Task.Factory.StartNew(() => GetPublishedFiles(uri, "PublishedConnections", FileFormat.GetFileExtension(FileFormats.Connection)));
		}

		public WebDavFolder GetPublishedConnections(string uri)
		{
			return GetPublishedFiles(uri, "PublishedConnections", FileFormat.GetFileExtension(FileFormats.Connection));
		}

		/// <summary>
		/// Parameters arrive as (path, name) and are passed on as (name, path), which matches the
		/// private overload's (destName, destPath) order.
		/// </summary>
		public void PublishFile(string website, string path, string name, byte[] xml, FileFormats fileType)
		{
			string extension = FileFormat.GetFileExtension(fileType);
			PublishFile(website, name, path, xml, extension);
		}

		/// <summary>
		/// Writes the bytes to a new temp file, uploads it as destName plus "." plus extension,
		/// then deletes the temp file.
		/// </summary>
		private void PublishFile(string website, string destName, string destPath, byte[] data, string extension)
		{
			destName = destName + "." + extension;
			string srcPath = System.IO.Path.GetTempFileName();

			File.WriteAllBytes(srcPath, data);
			UploadFile(website, destPath, destName, srcPath);
			File.Delete(srcPath);
		}

		public Task<WebDavFolder> GetRepositoryAsync(string path, IEnumerable<string> filetypes, bool recursive)
		{
			return Task.Factory.StartNew(() => GetRepository(path, filetypes, recursive));
		}

		/// <summary>
		/// Unlike GetPublishedFiles, children go straight into the unnamed root, the caller
		/// supplies the extensions and recursion flag, and a missing folder is not translated into
		/// another exception.
		/// </summary>
		public WebDavFolder GetRepository(string path, IEnumerable<string> filetypes, bool recursive)
		{
			WebDavFolder rootFolder = new WebDavFolder();
			rootFolder.Name = "";
			Connect();
			var folder = _session.OpenFolder(path);
			PopulateFolder(rootFolder, folder, filetypes, recursive, new Uri(path), path.TrimEnd(new char[] { '/' }));
			return rootFolder;
		}

		/// <summary>
		/// Returns the absolute URI of the new folder as reported by the library.
		/// </summary>
		public string CreateFolder(string uri, string path, string name)
		{
			Connect();
			var folder = OpenFolder(_session, uri, path);
			return folder.CreateFolder(name).Href.AbsoluteUri;
		}

		public void DeleteFolder(string uri, string path)
		{
			DeleteItem(uri, path);
		}

		public void DeleteReport(string uri, string path)
		{
			DeleteItem(uri, path);
		}

		/// <summary>
		/// Folders and reports share this path, so both delete whatever item sits at uri joined
		/// with path.
		/// </summary>
		private void DeleteItem(string uri, string path)
		{
			Connect();
			ITHit.WebDAV.Client.IHierarchyItem item = OpenItem(_session, uri, path);
			item.Delete();
		}


		public string RenameFolder(string uri, string path, string name)
		{
			return RenameItem(uri, path, name);
		}

		public string RenameReport(string uri, string path, string name)
		{
			return RenameItem(uri, path, name);
		}

		/// <summary>
		/// The parent is fetched before the move, the move keeps the item in that parent under the
		/// new name without overwriting, and the item is then looked up again by name to return its
		/// new absolute URI.
		/// </summary>
		private string RenameItem(string uri, string path, string name)
		{
			Connect();
			ITHit.WebDAV.Client.IHierarchyItem item = OpenItem(_session, uri, path);
			ITHit.WebDAV.Client.IFolder folder = item.GetParent();
			item.MoveTo(folder, name, false);
			return folder.GetItem(name).Href.AbsoluteUri;
		}

		public bool FolderExists(string uri, string path)
		{
			return ItemExists(uri, path);
		}

		public bool ReportExists(string uri, string path)
		{
			return ItemExists(uri, path);
		}

		/// <summary>
		/// Only NotFoundException means false; any other failure, such as an authorization error,
		/// propagates to the caller.
		/// </summary>
		private bool ItemExists(string uri, string path)
		{
			Connect();
			try
			{
				OpenItem(_session, uri, path);
				return true;
				
			}
			catch (ITHit.WebDAV.Client.Exceptions.NotFoundException)
			{
				return false;
			}
		}


		private static ITHit.WebDAV.Client.IFolder OpenFolder(ITHit.WebDAV.Client.WebDavSession session, string uri, string path)
		{
			return session.OpenFolder(ConcatPath(uri, path));
		}

		private static ITHit.WebDAV.Client.IHierarchyItem OpenItem(ITHit.WebDAV.Client.WebDavSession session, string uri, string path)
		{
			return session.OpenItem(ConcatPath(uri, path));
		}

		public static string ConcatPath(string uri, string path)
		{
			return uri.TrimEnd(new[] { '/' }) + "/" + path?.TrimStart(new[] { '/' });
		}

		/// <summary>
		/// The item keeps its display name in the destination folder, and the overwrite argument is
		/// true.
		/// </summary>
		public void MoveReport(string uri, string report, string destpath)
		{
			Connect();
			ITHit.WebDAV.Client.IHierarchyItem item = OpenItem(_session, uri, report);
			ITHit.WebDAV.Client.IFolder destFolder = OpenFolder(_session, uri, destpath);
			item.MoveTo(destFolder, item.DisplayName, true);
		}

		/// <summary>
		/// The copy keeps the report's display name in the destination folder.
		/// </summary>
		public void CopyReport(string uri, string report, string destpath)
		{
			Connect();
			ITHit.WebDAV.Client.IHierarchyItem item = OpenItem(_session, uri, report);
			ITHit.WebDAV.Client.IFolder destFolder = OpenFolder(_session, uri, destpath);
			item.CopyTo(destFolder, item.DisplayName, true, true);
		}
	}

}
