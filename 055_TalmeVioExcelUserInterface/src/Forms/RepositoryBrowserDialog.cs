/*
 * Lets the user pick a connected repository site, browse its entries in a tree, and return the
 * chosen entry's path, name or XML. The embedded site picker raises a connection event, and the
 * handler stores the site address and SharePoint flag and then refills the tree, so every accessor
 * depends on that event having reported a successful connection. The tree is filled either by one
 * loader chosen from the file format or, in merge mode, by loading published templates and then
 * the repository into the same tree, cloning each result and rebuilding the tree from the clones.
 * A static cached instance serves SQL query browsing and is released by Shutdown.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.Repository;
using TalmeVio.Model;
using TalmeVio.WebServiceClient;
using TalmeVio.WebServiceClient.Repository;
using System.Collections.Generic;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Resources;
using System.ServiceModel;
using TalmeVio.Controller;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.UserInterface.Properties;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Form.ShowIcon' is unsupported on: 'ios', 'maccatalyst', 'tvos'

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// RepositoryBrowser.
	/// </summary>
	public class RepositoryBrowserDialog : BaseForm
	{
		#region Picture
		#region Fields
		/// <summary>
		/// Chooses which loader ShowFiles calls; it is read only when merge mode is off.
		/// </summary>
		private FileFormats m_fileType;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.Button cancel;
		private TalmeVio.Excel.UserInterface.Controls.Repository.RepositoryTree repositoryTree1;
		private TalmeVio.Excel.UserInterface.Controls.Repository.WebSitePicker webSitePicker1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private string m_website; //Used internally as the site that has been picked / typed in.
		#endregion
		#region Construction
		/// <summary>
		/// The file type is stored after the designer setup; nothing reads it until the connection
		/// event fires and ShowFiles runs.
		/// </summary>
		public RepositoryBrowserDialog(FileFormats fileType)
		{
			InitializeComponent();
			UpdateForm(this);

			m_fileType = fileType;
		}

		/// <summary>
		/// Merge mode makes ShowFiles ignore the file type, so the Workbook value passed here only
		/// satisfies the other constructor.
		/// </summary>
		public RepositoryBrowserDialog(bool MergeTemplatesAndWorkbooks)
			//Note, this passes Workbook as the filetype... Don't ask why!
			: this(FileFormats.Workbook)
		{
			m_mergeTemplatesAndWorkbooks = MergeTemplatesAndWorkbooks;
		}

		public void InitDefaults(WorkbookSet workbookset)
		{
			webSitePicker1.InitDefaults(workbookset);
		}

		public void InitDefaults(WorkbookSet workbookset, string usewebsite, bool isSharepoint)
		{
			webSitePicker1.InitDefaults(workbookset, usewebsite, isSharepoint);
		}
		#endregion

		#region Web Service Interface
		/// <summary>
		/// Raised by the site picker. On success the address and SharePoint flag are stored before
		/// ShowFiles, which reads both. On failure OK is disabled and the tree is emptied, so no
		/// stale selection can be returned.
		/// </summary>
		private void webSitePicker1_WebServiceConnected(object sender, WebServiceConnectedEventArgs e)
		{
			if (e.Connected)
			{
				ok.Enabled = true;
				m_website = e.WebSiteAddress;
				IsSharePoint = e.IsSharePoint;

				ShowFiles();
			}
			else
			{
				ok.Enabled = false;
				m_website = null;
				repositoryTree1.Clear();
			}
		}

		private bool m_mergeTemplatesAndWorkbooks = false;

		/// <summary>
		/// In merge mode both sources are loaded through the one tree control, so each load's nodes
		/// are cloned into a list before the next load or the final Clear replaces them. The
		/// repository part is loaded only for non-SharePoint sites whose client allows the named
		/// permission.
		/// </summary>
		public void ShowFiles()
		{
			if (m_mergeTemplatesAndWorkbooks)
			{
				List<TreeNode> whome = new();

				repositoryTree1.LoadPublishedTemplateWorkbooks(m_website, IsSharePoint);
				CopyRecursive(repositoryTree1.Nodes, whome);

				List<TreeNode> work = new();

				if (!IsSharePoint)
				{
					using RepositoryServerClient client = WebServiceClient.GetRepositoryClient(m_website);
					if (client.IsAllowed("workbooktemplatefromrepository"))
					{
						repositoryTree1.LoadRepository(m_website, IsSharePoint, null);
						CopyRecursive(repositoryTree1.Nodes, work);
					}
				}

				repositoryTree1.Nodes.Clear();

				// There are four outcomes: nothing found leaves the tree empty, one non-empty
				// source fills the top level directly, and two non-empty sources produce two
				// labelled folder nodes that hold their own entries.
				if ((work.Count == 0) && (whome.Count == 0))
				{

				}
				else if (work.Count == 0)
				{
					repositoryTree1.Nodes.AddRange(whome.ToArray());
				}
				else if (whome.Count == 0)
				{
					repositoryTree1.Nodes.AddRange(work.ToArray());
				}
				else
				{
					RepositoryTree.FolderNode whomeCategory = new()
					{
						Text = TextResources.GetString("publishWorkbookTemplates")
					};
					whomeCategory.Nodes.AddRange(whome.ToArray());

					RepositoryTree.FolderNode workCategory = new()
					{
						Text = TextResources.GetString("publishRepository")
					};
					workCategory.Nodes.AddRange(work.ToArray());

					repositoryTree1.Nodes.AddRange(new TreeNode[] { whomeCategory, workCategory });
				}
			}
			else
			{
				// Grid, Workbook and SqlQuery each map to one loader; any other format throws.
				switch (m_fileType)
				{
					case FileFormats.Grid:
						repositoryTree1.LoadPublishedGrids(m_website, IsSharePoint);
						break;
					case FileFormats.Workbook:
						repositoryTree1.LoadRepository(m_website, IsSharePoint, null);
						break;
					case FileFormats.SqlQuery:
						repositoryTree1.LoadPublishedSqlQueries(m_website, IsSharePoint);
						break;
					default:
						throw new ArgumentException();
				}
			}
		}

		/// <summary>
		/// Copies all TreeNodes of src to dest, recursively
		/// </summary>
		/// <param name="src"></param>
		/// <param name="dest"></param>
		private void CopyRecursive(TreeNodeCollection src, System.Collections.IList dest)
		{
			// The destination is typed as IList so that both a List<TreeNode> and a child
			// TreeNodeCollection can receive the clones.
			foreach (TreeNode node in src)
			{
				TreeNode copy = (TreeNode)node.Clone();
				dest.Add(copy);
				CopyRecursive(node.Nodes, copy.Nodes);
			}
		}
		#endregion

		#region Data Accessors
		/// <summary>
		///  Gets the full path to the selected repository entry (null if nothing selected)
		/// </summary>
		public string FilePath
		{
			get
			{
				if (SelectionIsOK)
					return repositoryTree1.SelectedPath;
				else
					return null;
			}
		}

		/// <summary>
		///  Gets the name of the selected repository entry (null if nothing selected)
		/// </summary>
		public string ReportName
		{
			get
			{
				if (SelectionIsOK)
					return repositoryTree1.SelectedNode.Text;
				else
					return null;
			}
		}

		/// <summary>
		/// Fetches the selected entry's XML from the site each time it is read, through the
		/// SharePoint controller or through a repository client disposed after the call. It returns
		/// null when nothing or a folder is selected.
		/// </summary>
		public string FileXml
		{
			get
			{
				if (SelectionIsOK)
				{
					string path = repositoryTree1.SelectedPath;

					if (IsSharePoint)
					{
						SharepointController controller = new();
						return controller.GetFileXml(m_website, path);
					}
					else
					{
						using RepositoryServerClient client = WebServiceClient.GetRepositoryClient(m_website);
						return client.GetFileXml(path);
					}
				}
				else
					return null;
			}
		}

		public string WebSiteAddress
		{
			get { return m_website; }
		}

		public bool IsSharePoint { get; private set; } = false;
		#endregion

		#region VirtualCode
		/// <summary>
		/// OK carries DialogResult.OK, so resetting it to None here keeps the dialog open when no
		/// file is selected.
		/// </summary>
		private void ok_Click(object sender, EventArgs e)
		{
			if (!SelectionIsOK)
				DialogResult = DialogResult.None;
		}

		/// <summary>
		/// True for any selection type except None and Folder.
		/// </summary>
		private bool SelectionIsOK
		{
			get
			{
				switch (repositoryTree1.SelectionType)
				{
					case RepositoryTree.SelectionTypes.None:
					case RepositoryTree.SelectionTypes.Folder:
						return false;

					default:
						break;
				}
				return true;
			}
		}
		#endregion

		#region SqlBrowserDialog
		/// <summary>
		/// Kept across calls so the SQL browser is reused; it is recreated when missing or
		/// disposed.
		/// </summary>
		private static RepositoryBrowserDialog _sqlBrowserDialog;

		/// <summary>
		/// Routes double-clicks through the OK button so the same selection check applies.
		/// </summary>
		private void repositoryTree1_DoubleClick(object sender, EventArgs e)
		{
			ok.PerformClick();
		}

		public static DialogResult ShowSqlBrowserDialog(WorkbookSet workbookSet, IWin32Window owner, out string fileXml)
		{
			if (_sqlBrowserDialog == null || _sqlBrowserDialog.IsDisposed)
				_sqlBrowserDialog = new RepositoryBrowserDialog(FileFormats.SqlQuery);

			RepositoryBrowserDialog dialog = _sqlBrowserDialog;

			// Called on every show so the site picker is reinitialised from the current workbook
			// set.
			dialog.InitDefaults(workbookSet);

			DialogResult res = dialog.SafeShowDialog(owner);
			// fileXml is read only after OK, which requires a non-folder selection; any other
			// result returns null.
			if (res == DialogResult.OK)
				fileXml = dialog.FileXml;
			else
				fileXml = null;

			return res;
		}

		/// <summary>
		/// Disposes the cached SQL browser; the next ShowSqlBrowserDialog call builds a new one.
		/// </summary>
		public static void Shutdown()
		{
			if (_sqlBrowserDialog != null)
			{
				_sqlBrowserDialog.Dispose();
				_sqlBrowserDialog = null;
			}
		}
		#endregion

		#region Form Design copes Dispose and Init Components
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		//This area is lines are managed by the Windows Forms Designer.
		//no code writing is in this region.

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			repositoryTree1 = new TalmeVio.Excel.UserInterface.Controls.Repository.RepositoryTree();
			ok = new System.Windows.Forms.Button();
			cancel = new System.Windows.Forms.Button();
			webSitePicker1 = new TalmeVio.Excel.UserInterface.Controls.Repository.WebSitePicker();
			SuspendLayout();
			// 
			// butBaseHelp
			// 
			butBaseHelp.Location = new System.Drawing.Point(3, 345);
			// 
			// repositoryTree1
			// 
			repositoryTree1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			repositoryTree1.ImageIndex = 0;
			repositoryTree1.Location = new System.Drawing.Point(12, 106);
			repositoryTree1.Name = "repositoryTree1";
			repositoryTree1.SelectedImageIndex = 0;
			repositoryTree1.SelectedPath = null;
			repositoryTree1.Size = new System.Drawing.Size(361, 233);
			repositoryTree1.TabIndex = 1;
			repositoryTree1.DoubleClick += repositoryTree1_DoubleClick;
			// 
			// ok
			// 
			ok.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			ok.Enabled = false;
			ok.Location = new System.Drawing.Point(217, 345);
			ok.Name = "ok";
			ok.Size = new System.Drawing.Size(75, 23);
			ok.TabIndex = 2;
			ok.Text = "OK";
			ok.UseVisualStyleBackColor = true;
			ok.Click += ok_Click;
			// 
			// cancel
			// 
			cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			cancel.Location = new System.Drawing.Point(298, 345);
			cancel.Name = "cancel";
			cancel.Size = new System.Drawing.Size(75, 23);
			cancel.TabIndex = 3;
			cancel.Text = "Cancel";
			cancel.UseVisualStyleBackColor = true;
			// 
			// webSitePicker1
			// 
			webSitePicker1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			webSitePicker1.Location = new System.Drawing.Point(12, 12);
			webSitePicker1.Name = "webSitePicker1";
			webSitePicker1.Size = new System.Drawing.Size(361, 88);
			webSitePicker1.TabIndex = 0;
			webSitePicker1.WebServiceConnected += webSitePicker1_WebServiceConnected;
			// 
			// RepositoryBrowserDialog
			// 
			AcceptButton = ok;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			CancelButton = cancel;
			ClientSize = new System.Drawing.Size(385, 380);
			Controls.Add(cancel);
			Controls.Add(webSitePicker1);
			Controls.Add(ok);
			Controls.Add(repositoryTree1);
			Name = "RepositoryBrowserDialog";
			Text = "RepositoryBrowserDialog";
			Controls.SetChildIndex(butBaseHelp, 0);
			Controls.SetChildIndex(repositoryTree1, 0);
			Controls.SetChildIndex(ok, 0);
			Controls.SetChildIndex(webSitePicker1, 0);
			Controls.SetChildIndex(cancel, 0);
			ResumeLayout(false);
		}
		#endregion
		#endregion
		#endregion
	}
}
