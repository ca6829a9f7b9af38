/*
 * Combo-style control whose drop-down is a MapPlaceCodeSetTreeView. Only file nodes can be chosen;
 * choosing one stores the file's path in Path, shows its description as Text and raises
 * SelectionChanged. Init must run before a non-empty Path is assigned, because captions come from
 * the tree's loaded data.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.WebServiceClient.TalmeVioMapping;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class MapPlaceCodeSetSelector : TreeViewComboBoxBase
	{

		private string _path;

		public MapPlaceCodeSetSelector()
		{
			AllowTyping = false;
		}

		/// <summary>
		/// This cast works because CreateTreeView below supplies the tree instance.
		/// </summary>
		protected MapPlaceCodeSetTreeView TreeView { get { return base.TreeView as MapPlaceCodeSetTreeView; } }

		public void Init(WorkbookSet workbookSet)
		{
			TreeView.Init(workbookSet);
		}

		#region Path

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Path
		{
			get { return _path; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					SetPathAndCaption(string.Empty, string.Empty);

				}
				else
				{
					string caption;
					// An unknown path, or one set before Init has loaded data, leaves Path, Text
					// and the selection unchanged and raises no event.
					if (TreeView.TryGetCaptionForPath(value, out caption))
					{
						SetPathAndCaption(value, caption);
						TreeView.ClearSelection();
					}
				}

			}
		}


		#endregion

		protected override TreeView CreateTreeView()
		{
			return new MapPlaceCodeSetTreeView()
			{
				BorderStyle = BorderStyle.None
			};
		}

		protected override void OnBeforeSelectionChange(TreeViewCancelEventArgs e)
		{
			// Cancelling here stops folders from being picked as values.
			if (e.Node is MapPlaceCodeSetTreeView.FolderTreeNode)
			{
				e.Cancel = true;
			}
			base.OnBeforeSelectionChange(e);
		}

		protected override void UpdateValue(TreeNode selectedNode)
		{
			var fileNode = selectedNode as MapPlaceCodeSetTreeView.FileTreeNode;

			if (fileNode != null)
			{
				SetPathAndCaption(fileNode.File.Path, fileNode.File.Description);
			}
		}

		protected void SetPathAndCaption(string path, string caption)
		{
			_path = path;
			Text = caption;
			OnSelectionChanged(EventArgs.Empty);
		}
	}
}
