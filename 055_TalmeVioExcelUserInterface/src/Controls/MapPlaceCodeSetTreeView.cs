/*
 * Shows place-name sets fetched from the mapping service as a tree, with folders listed before
 * files at every level. The fetched hierarchy is cached in a static field, so only the first
 * successful Init in the process contacts the service and later trees reuse the result. Building
 * the nodes also fills a path-to-description map, which TryGetCaptionForPath reads for the
 * selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.WebServiceClient;
using TalmeVio.WebServiceClient.TalmeVioMapping;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class MapPlaceCodeSetTreeView : TreeView
	{
		private static PlaceNameSetFolder _serverPlaceNames;
		private Dictionary<string,string> _pathToCaptionDictionary;

		public MapPlaceCodeSetTreeView()
		{
			// Index 0 is the folder image and index 1 the workbook image, matching the ImageIndex
			// values set in the node classes below.
			ImageList = new ImageList();
			ImageList.Images.Add(Properties.Resources.RepositoryFolder);
			ImageList.Images.Add(Properties.Resources.RepositoryWorkbook);
		}

		public void Init(WorkbookSet workbookSet)
		{
			try
			{
				// If both fetches fail or return null, the field stays null and the next Init
				// tries again.
				if (_serverPlaceNames == null)
				{
					var details = workbookSet.LicenseCheck.GetDetails();
					string company = details["Company"];
					string cultureCode = workbookSet.GetWorkbook().CurrentCulture.Name;	// NOT Excel locale - use the default locale for the install of Excel
					// Workaround for a WCF connection issue between Excel and the service
					try
					{
						using (var proxy = ClientFactory.GetTalmeVioMappingClient())
						{
							_serverPlaceNames = proxy.GetPlaceNameSets(company, cultureCode);
						}
					}
					catch
					{
						// Any failure of the proxy call falls back to a plain web request with the
						// same company and culture arguments.
						_serverPlaceNames = ClientFactory.GetPlaceCodesUsingWebRequest(company, cultureCode);
					}
				}

				if (_serverPlaceNames != null)
				{
					// The map must exist before the nodes are built, because GetSubNodesFromFolder
					// adds to it; a duplicate file path makes Add throw, and the catch below
					// reports it.
					_pathToCaptionDictionary = new Dictionary<string, string>();
					Nodes.AddRange(GetSubNodesFromFolder(_serverPlaceNames));
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex);
			}
		}

		public void ClearSelection()
		{
			SelectedNode = null;
		}

		internal bool TryGetCaptionForPath(string path, out string caption)
		{
			// The map is null until Init has built nodes, so until then every lookup fails.
			if (_pathToCaptionDictionary != null)
			{
				return _pathToCaptionDictionary.TryGetValue(path, out caption);
			}
			else
			{
				caption = null;
				return false;
			}
		}

		private TreeNode[] GetSubNodesFromFolder(PlaceNameSetFolder folder)
		{
			var files = folder.Files.Select(file => new FileTreeNode(file));

			foreach (var file in files)
			{
				_pathToCaptionDictionary.Add(file.File.Path, file.File.Description);
			}

			// FolderTreeNode's constructor calls back into this method, so the whole subfolder
			// hierarchy is built recursively from here.
			var nodes = folder.SubFolders.Select(subfolder => new FolderTreeNode(this, subfolder))
						.AsEnumerable<TreeNode>()
						.Concat(files.AsEnumerable<TreeNode>())
                        .ToArray();
			return nodes;
		}

		public class FolderTreeNode : TreeNode
		{
			public PlaceNameSetFolder Folder { get; private set; }

			public FolderTreeNode(MapPlaceCodeSetTreeView treeView, PlaceNameSetFolder folder)
				: base(folder.Name, treeView.GetSubNodesFromFolder(folder))
			{
				Folder = folder;
				ImageIndex = SelectedImageIndex = 0;
			}
		}

		public class FileTreeNode : TreeNode
		{
			public PlaceNameSet File { get; private set; }

			public FileTreeNode(PlaceNameSet file)
				: base(file.Description)
			{
				File = file;
				ImageIndex = SelectedImageIndex = 1;
			}
		}
	}
}
