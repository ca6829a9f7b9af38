/*
 * Provides a WinForms panel for choosing where in a repository to publish an item, entering its
 * name and description, and managing the repository tree through a context menu. Connection
 * details arrive from the embedded site picker's event. Setting Connected then enables the inputs
 * and reloads the tree, whose content depends on PublishTemplate and FileType. Rename, delete and
 * create-folder call a WebDAV controller when IsSharePoint is set, or a repository web-service
 * client otherwise, then reload the tree and reselect a path. Cut keeps the marked node in a field
 * between menu clicks, and Paste moves it with a client call and relocates the node locally.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.Repository;
using TalmeVio.Resources;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface.Controls.Repository
{
    public class PublicationInformation : BaseUserControl
    {
        /// <summary>
        /// Set by InitDefaults; mnuManage_Click reads its data engine's culture, so InitDefaults
        /// must run before Manage is used.
        /// </summary>
        private WorkbookSet m_WorkbookSet;

        /// <summary>
        /// Node marked by Cut or Copy and drawn in red or blue until ResetCopyPaste restores black;
        /// Paste is enabled only while this is non-null.
        /// </summary>
        private RepositoryTree.RepositoryNode _copiedNode;
        /// <summary>
        /// True when the marked node came from Cut, false when it came from Copy.
        /// </summary>
        private bool _isCutting;
        /// <summary>
        /// Backing value for Connected, whose setter also refreshes the controls.
        /// </summary>
        private bool _connected;

        private GroupBox groupBox3;
        private TextBox description;
        private TextBox name;
        private Label label4;
        private Label label3;
        private GroupBox groupBox1;
        private Button refresh;
        private RepositoryTree repositoryTree;
        private WebSitePicker webSitePicker1;
        private ContextMenuStrip treeContextMenu;
        private ToolStripMenuItem renameToolStripMenuItem;
        private ToolStripMenuItem deleteToolStripMenuItem;
        private ToolStripMenuItem addSubFolderToolStripMenuItem;
        private ToolStripMenuItem mnuAddFolderToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem mnuManage;
        private ToolStripMenuItem mnuCopy;
        private ToolStripMenuItem mnuCut;
        private ToolStripMenuItem mnuPaste;
        private ToolStripSeparator toolStripSeparator4;
        private SplitContainer splitContainer1;

        private IContainer components = null;

        /// <summary>
        /// FileType and PublishTemplate get defaults before the designer code runs. Connected =
        /// false comes last, so the tree is cleared and the inputs are disabled without any server
        /// call during construction. The context menu starts detached from the tree.
        /// </summary>
        public PublicationInformation()
        {
            FileType = FileFormats.Workbook;
            PublishTemplate = false;

            InitializeComponent();
            AllowTreeContextMenu = false;
            AllowCreateTopLevelFolderMenuItem = true;

            Connected = false;
        }

        #region Designer States

        /// <summary>
        /// Chooses which repository branch LoadTree loads and which top-level path new folders go
        /// under; read again on every reload.
        /// </summary>
        public FileFormats FileType { get; set; }
        public bool PublishTemplate { get; set; }

        #endregion

        #region Accessors

        /// <summary>
        /// Filled from the site picker's connection event; empty until the first connection.
        /// </summary>
        public string AppDir { get; private set; }

        public string Website { get; private set; }

        /// <summary>
        /// Reads and writes the name box directly; selecting a folder or workbook node in the tree
        /// overwrites it.
        /// </summary>
        public string PublishName
        {
            get { return name.Text; }
            set { name.Text = value; }
        }

        public string PublishDescription
        {
            get { return description.Text; }
            set { description.Text = value; }
        }

        /// <summary>
        /// PublishTemplate wins over FileType: with it set, the template path is returned whatever
        /// FileType is. Workbook gives an empty string, meaning the repository root. Any other
        /// format throws ArgumentException.
        /// </summary>
        public string TopLevelFolderPath
        {
            get
            {
                if (PublishTemplate)
                    return "__talmevio__/__templateworkbooks__";
                switch (FileType)
                {
                    case FileFormats.Workbook:
                        return "";
                    case FileFormats.Connection:
                        return "__talmevio__/__connections__";
                    case FileFormats.Grid:
                        return "__talmevio__/__grids__";
                    case FileFormats.SqlQuery:
                        return "__talmevio__/__sqlqueries__";
                    default:
                        throw new ArgumentException();
                }

            }
        }
        
        internal RepositoryTree RepositoryTree
        {
            get { return repositoryTree; }
        }

        #endregion

        #region Rights

        /// <summary>
        /// Returns false when nothing is selected or the selection is not a RepositoryNode;
        /// otherwise the selected node's access right decides.
        /// </summary>
        public bool CheckPermission(RepositoryController.RepositoryAction action)
        {
            RepositoryTree.RepositoryNode node = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
            if (node == null)
                return false;
            return RepositoryController.CanPerformAction(node.AccessRight, action);
        }

        #endregion

        

        #region API
        /// <summary>
        /// Stores the workbook set and hands it to the site picker.
        /// </summary>
        internal void InitDefaults(WorkbookSet WorkbookSet)
        {
            this.m_WorkbookSet = WorkbookSet;

            webSitePicker1.InitDefaults(m_WorkbookSet);
        }

        public override void UpdateMenus()
        {
            BaseUserControl.UpdateMenu(treeContextMenu);
        }

        /// <summary>
        /// Set per connection; decides between WebDAV and the web-service client for the server
        /// calls in this control.
        /// </summary>
        public bool IsSharePoint { get; private set; }
         
        /// <summary>
        /// Website and IsSharePoint are copied before Connected is assigned, because the Connected
        /// setter calls LoadTree, which reads them. The event is re-raised afterwards so this
        /// control's listeners see the updated properties, with this control as sender.
        /// </summary>
        private void webSitePicker1_WebServiceConnected(object sender, WebServiceConnectedEventArgs e)
        {
            AppDir = e.AppDirectory;
            Website = e.WebSiteAddress;
            IsSharePoint = e.IsSharePoint;
            Connected = e.Connected;

            OnWebServiceConnected(e);
        }

        public event EventHandler<WebServiceConnectedEventArgs> WebServiceConnected;

        /// <summary>
        /// The delegate is copied to a local so a handler removed between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected void OnWebServiceConnected(WebServiceConnectedEventArgs e)
        {
            var handler = WebServiceConnected;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Every assignment runs UpdateControls, even when the value is unchanged, so setting true
        /// again reloads the tree from the server.
        /// </summary>
        public bool Connected
        {
            get { return _connected; }
            set
            {
                _connected = value;
                UpdateControls();
            }
        }

        /// <summary>
        /// When disconnected, the nodes are cleared before the controls are disabled so stale
        /// content is not left on show; when connected, the controls are enabled and then the tree
        /// loads.
        /// </summary>
        private void UpdateControls()
        {
            if (!Connected)
            {
                repositoryTree.Nodes.Clear();
            }

            name.Enabled = Connected;
            description.Enabled = Connected;
            repositoryTree.Enabled = Connected;
            refresh.Enabled = Connected;

            if (Connected)
            {
                LoadTree();
            }
        }

        /// <summary>
        /// For folder or workbook selections, copies the node text into the name box, and the
        /// description when the node is a RepositoryNode. Other selection types leave both fields
        /// as they were.
        /// </summary>
        private void repositoryTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            switch (repositoryTree.SelectionType)
            {
                case RepositoryTree.SelectionTypes.Folder:
                case RepositoryTree.SelectionTypes.Workbook:
                    name.Text = repositoryTree.SelectedNode.Text;
                    if (repositoryTree.SelectedNode is RepositoryTree.RepositoryNode)
                    {
                        description.Text = ((RepositoryTree.RepositoryNode)repositoryTree.SelectedNode).Description;
                    }
                    break;
            }

        }

        #endregion

        private void refresh_Click(object sender, EventArgs e)
        {
            LoadTree();
        }

        /// <summary>
        /// ResetCopyPaste runs first because a reload replaces the nodes, and a marked node would
        /// otherwise point at a node no longer shown. Template mode takes precedence over FileType,
        /// matching TopLevelFolderPath.
        /// </summary>
        private void LoadTree()
        {
            ResetCopyPaste();

            if (PublishTemplate)
            {
                repositoryTree.LoadPublishedTemplateWorkbooks(Website, IsSharePoint);
                return;
            }

            switch (FileType)
            {
                case FileFormats.Workbook:
                    repositoryTree.LoadRepository(Website, IsSharePoint, null);
                    break;
                case FileFormats.Connection:
                    repositoryTree.LoadPublishedConnections(Website, IsSharePoint);
                    break;
                case FileFormats.Grid:
                    repositoryTree.LoadPublishedGrids(Website, IsSharePoint);
                    break;
                case FileFormats.SqlQuery:
                    repositoryTree.LoadPublishedSqlQueries(Website, IsSharePoint);
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Returns true when the file is absent or the user answers Yes, and false when the user
        /// declines. For example, Path "reports", Name "Sales" and Extension "xlsx" makes the
        /// WebDAV branch check ConcatPath("reports", "Sales.xlsx"), while the client receives the
        /// three parts separately.
        /// </summary>
        public bool CheckOverwrite(string Path, string Name, string Extension)
        {
            bool Exists;
            if (IsSharePoint)
            {
                var webdav = new WebDavController();
                string path = WebDavController.ConcatPath(Path, Name + "." + Extension);
                Exists = webdav.ReportExists(Website, path);
            }
            else
            {
                using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                {
                    Exists = client.FileExists(Path, Name, Extension);
                }
            }

            if (Exists)
            {
                if (MessageBox.Show(string.Format(TextResources.GetString("publishConfirmReportOverwriteFormat"), Name),
                    TextResources.GetString("publishConfirmReportOverwriteTitle"), MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    return false;
                }
            }
            return true;
        }

        #region Repository Context menu

        /// <summary>
        /// The getter compares references, so it reports true only while this control's own menu is
        /// attached.
        /// </summary>
        public bool AllowTreeContextMenu
        {
            get { return repositoryTree.ContextMenuStrip == treeContextMenu; }
            set { repositoryTree.ContextMenuStrip = value ? treeContextMenu : null; }
        }


        /// <summary>
        /// Shows or hides the item that creates folders under TopLevelFolderPath; the constructor
        /// sets it true to match the declared default.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [DefaultValue(true)]
        public bool AllowCreateTopLevelFolderMenuItem
        {
            get
            {
                return mnuAddFolderToolStripMenuItem.Visible;
            }
            set
            {
                mnuAddFolderToolStripMenuItem.Visible = value;
            }
        }

        /// <summary>
        /// Manage starts disabled and is enabled only for a node outside the protected case that
        /// has Administer rights. With no selection, only the top-level folder item can be enabled,
        /// and only by the root node's write access.
        /// </summary>
        private void treeContextMenu_Opening(object sender, CancelEventArgs e)
        {
            mnuManage.Enabled = false;
            if (repositoryTree.SelectedNode == null)
            {
                mnuAddFolderToolStripMenuItem.Enabled = RepositoryController.CanPerformAction(repositoryTree.RootNodeAccess, RepositoryController.RepositoryAction.Write);
                addSubFolderToolStripMenuItem.Enabled = false;
                renameToolStripMenuItem.Enabled = false;
                deleteToolStripMenuItem.Enabled = false;
            }
            else
            {
                // Direct cast: the tree's selected node is expected to be a RepositoryNode here.
                var node = (RepositoryTree.RepositoryNode)repositoryTree.SelectedNode;
                bool bHasRights = RepositoryController.CanPerformAction(node.AccessRight, RepositoryController.RepositoryAction.Write);

                addSubFolderToolStripMenuItem.Enabled = repositoryTree.SelectedNode is RepositoryTree.FolderNode && bHasRights;
                mnuAddFolderToolStripMenuItem.Enabled = RepositoryController.CanPerformAction(repositoryTree.RootNodeAccess, RepositoryController.RepositoryAction.Write);
                // A root node whose path contains "__userfolders__" (case-insensitive) cannot be
                // renamed, deleted or managed. A child node with the same text in its path falls
                // through to the normal rights check.
                if ((node.Path.Contains("__userfolders__", StringComparison.InvariantCultureIgnoreCase)) && (repositoryTree.SelectedNode.Parent == null))
                {
                    renameToolStripMenuItem.Enabled = false;
                    deleteToolStripMenuItem.Enabled = false;
                }
                else
                {
                    renameToolStripMenuItem.Enabled = bHasRights;
                    deleteToolStripMenuItem.Enabled = bHasRights;
                    mnuManage.Enabled = RepositoryController.CanPerformAction(node.AccessRight, RepositoryController.RepositoryAction.Administer);
                }
                // Copy stays hidden. Cut needs write rights on a non-folder item, and Paste needs
                // a marked node plus write rights on the selected node.
                mnuCopy.Visible = false;
                mnuCut.Enabled = bHasRights && !(node is RepositoryTree.FolderNode);
                mnuPaste.Enabled = (_copiedNode != null) & bHasRights;
            }
        }

        /// <summary>
        /// A cancelled or empty prompt returns without any server call. Folders and items take
        /// separate paths because the client's file rename needs the FileFormats type of the node.
        /// Both branches end by reloading and selecting newPath.
        /// </summary>
        private void renameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RepositoryTree.RepositoryNode selectedNode = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
            if (selectedNode == null)
                return;

            string newPath;

            if (repositoryTree.SelectedNode is RepositoryTree.FolderNode)
            {
                using (var f = new PromptText(@"Rename"))
                {
                    f.Result = selectedNode.Text;
                    if (f.ShowDialog(ParentForm) != DialogResult.OK)
                        return;

                    var name = f.Result;
                    if (string.IsNullOrEmpty(name))
                        return;

                    if (IsSharePoint)
                    {
                        var wd = new WebDavController();
                        wd.RenameFolder(Website, selectedNode.Path, name);
                        newPath = selectedNode.Path + name;
                    }
                    else
                    {
                        using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                        {
                            newPath = client.RenameDirectory(selectedNode.Path, name);
                        }
                    }

                    selectedNode.Text = name;
                }
            }
            else
            {
                // Maps the node class to the FileFormats value sent as an int to the client; an
                // unknown node class throws before the prompt appears.
                FileFormats type;

                if (selectedNode is RepositoryTree.WorkbookNode)
                    type = FileFormats.Workbook;
                else if (selectedNode is RepositoryTree.ConnectionNode)
                    type = FileFormats.Connection;
                else if (selectedNode is RepositoryTree.GridNode)
                    type = FileFormats.Grid;
                else if (selectedNode is RepositoryTree.SqlQueryNode)
                    type = FileFormats.SqlQuery;
                else
                    throw new ArgumentException(@"Invalid node type.");

                string name;
                using (var f = new PromptText(@"Rename"))
                {
                    f.Result = selectedNode.Text;
                    if (f.ShowDialog(ParentForm) != DialogResult.OK)
                        return;

                    name = f.Result;
                    if (string.IsNullOrEmpty(name))
                        return;
                }

                if (IsSharePoint)
                {
                    var wd = new WebDavController();
                    // WebDAV renames by full file name, so the old extension is appended to the
                    // typed name: "Sales" with "a/Old.xlsx" gives "Sales.xlsx".
                    string ext = System.IO.Path.GetExtension(selectedNode.Path);
                    string newName = name + ext;
                    wd.RenameReport(Website, selectedNode.Path, newName);
                    newPath = selectedNode.Path + newName;
                }
                else
                {
                    using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                    {
                        // The client takes the bare name and returns the resulting path, which is
                        // used for reselection.
                        newPath = client.RenameFile((int)type, selectedNode.Path, name);
                    }

                }
            }

            LoadTree();
            repositoryTree.SelectedPath = newPath;
        }

        /// <summary>
        /// Asks for confirmation before any server call. The parent path is read before deletion
        /// and reselected after the reload, since LoadTree replaces every node object. Deleting a
        /// root node leaves the selection to the tree.
        /// </summary>
        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RepositoryTree.RepositoryNode selectedNode = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
            if (selectedNode == null)
                return;

            if (MessageBox.Show(string.Format(TextResources.GetString("deleteRepositoryCheck"), selectedNode.Text), MessageBoxButtons.OKCancel) != DialogResult.OK)
                return;

            // Direct cast: a parent node is expected to be a RepositoryNode.
            string next_path = selectedNode.Parent == null ? null : ((RepositoryTree.RepositoryNode)selectedNode.Parent).Path;   

            if (repositoryTree.SelectedNode is RepositoryTree.FolderNode)
            {
                if (IsSharePoint)
                {
                    var wd = new WebDavController();
                    wd.DeleteFolder(Website, selectedNode.Path);
                }
                else
                {
                    using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                    {
                        client.DeleteDirectory(selectedNode.Path);
                    }
                }
            }
            else
            {
                // Same node-class mapping as rename; the int value tells the client which kind of
                // file to delete.
                FileFormats type;

                if (selectedNode is RepositoryTree.WorkbookNode)
                    type = FileFormats.Workbook;
                else if (selectedNode is RepositoryTree.ConnectionNode)
                    type = FileFormats.Connection;
                else if (selectedNode is RepositoryTree.GridNode)
                    type = FileFormats.Grid;
                else if (selectedNode is RepositoryTree.SqlQueryNode)
                    type = FileFormats.SqlQuery;
                else
                    throw new ArgumentException(@"Invalid node type.");

                if (IsSharePoint)
                {
                    var wd = new WebDavController();
                    wd.DeleteReport(Website, selectedNode.Path);
                }
                else
                {
                    using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                    {
                        client.DeleteFile((int)type, selectedNode.Path);
                    }
                }
            }
            
            LoadTree();
            if (next_path != null)
                repositoryTree.SelectedPath = next_path;
            
        }

        /// <summary>
        /// Acts only when the selection is a folder; for any other selection it does nothing.
        /// </summary>
        private void addSubFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var folder = repositoryTree.SelectedNode as RepositoryTree.FolderNode;
            if (folder == null)
                return;

            CreateFolder(folder.Path);
        }
        /// <summary>
        /// Uses TopLevelFolderPath, so for example connection folders are created under the
        /// connections branch while workbook folders go at the root "".
        /// </summary>
        private void mnuAddFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CreateFolder(TopLevelFolderPath);
        }

        /// <summary>
        /// A cancelled or empty name stops before the server call. The WebDAV branch builds the new
        /// path by appending the name to the parent, while the client returns it. The tree is then
        /// reloaded and the new folder selected.
        /// </summary>
        private void CreateFolder(string ParentPath)
        {
            string dir;

            using (var f = new PromptText(@"Folder Name"))
            {
                if (f.ShowDialog(ParentForm) != DialogResult.OK)
                    return;

                dir = f.Result;
                if (string.IsNullOrEmpty(dir))
                    return;

            }

            string create_path;

            if (IsSharePoint)
            {
                var wd = new WebDavController();
                wd.CreateFolder(Website, ParentPath, dir);
                create_path = ParentPath + dir;
            }
            else
            {
                using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                {
                    create_path = client.AddSubDirectory(ParentPath, dir);
                }
            }

            LoadTree();
            repositoryTree.SelectedPath = create_path;
        }

        /// <summary>
        /// Switches the thread culture to the data engine's culture for the dialog's lifetime; the
        /// finally block restores it even if the dialog throws. The node passed in is null when the
        /// selection is not a RepositoryNode.
        /// </summary>
        private void mnuManage_Click(object sender, EventArgs e)
        {
            var node = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
            var old = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = m_WorkbookSet.DataEngine.CurrentCulture;
            try
            {
                using (var mf = new ManageRepositoryItem(Website, node, m_WorkbookSet))
                {
                    mf.ShowDialog(this);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = old;
            }
        }

        void mnuCopy_Click(object sender, EventArgs e)
        {
            SetupCopyPaste(false);
        }

        /// <summary>
        /// Clears any earlier mark first, so only one node is coloured at a time: red for cut, blue
        /// for copy.
        /// </summary>
        void SetupCopyPaste(bool blnCut)
        {
            ResetCopyPaste();
            _copiedNode = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
            _isCutting = blnCut;
            if (_copiedNode != null)
            {
                _copiedNode.ForeColor = blnCut ? System.Drawing.Color.Red : System.Drawing.Color.Blue;
            }
        }

        /// <summary>
        /// Restores the default colour on the marked node and forgets it.
        /// </summary>
        void ResetCopyPaste()
        {
            if (_copiedNode != null)
            {
                _copiedNode.ForeColor = System.Drawing.Color.Black;
            }
            _copiedNode = null;
            
        }

        void mnuCut_Click(object sender, EventArgs e)
        {
            SetupCopyPaste(true);
        }

        /// <summary>
        /// The target is the selected folder, or the parent of a selected item when that parent is
        /// a folder; otherwise nothing moves. The mark is reset at the end whether the move
        /// happened, was declined, or had no target.
        /// </summary>
        void mnuPaste_Click(object sender, EventArgs e)
        {
            if (_copiedNode != null)
            {
                var currentNode = repositoryTree.SelectedNode as RepositoryTree.RepositoryNode;
                if (currentNode != null)
                {
                    //Check if the current node is a folder.  If it isn't, then check if its parents is - and do the paste in
                    //that parent folder
                    RepositoryTree.FolderNode folder;
                    if (currentNode is RepositoryTree.FolderNode)
                    {
                        folder = currentNode as RepositoryTree.FolderNode;
                    }
                    else
                    {
                        folder = currentNode.Parent as RepositoryTree.FolderNode;

                    }

                    if (folder != null)
                    {
                        if (MessageBox.Show(string.Format(TextResources.GetString("MoveReport"), folder.Text, _copiedNode.Text)
                                        , MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            using (RepositoryServerClient client = WebServiceClient.GetRepositoryClient(Website))
                            {
                                // The move always goes through the repository web-service client,
                                // taking the marked node's path and the target folder's path.
                                client.MoveReport(_copiedNode.Path, folder.Path);
                            }
                            // The tree is updated locally rather than reloaded, so the selection
                            // is kept. A TreeNode sits in one collection at a time, so it is
                            // removed from its old parent before being added.
                            _copiedNode.Parent.Nodes.Remove(_copiedNode);
                            folder.Nodes.Add(_copiedNode);
                        }
                    }
                }

            }
            ResetCopyPaste();
        }
        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Disposes the designer container, which owns the context menu, before the base control is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the events: picker connection, tree selection, refresh
        /// click, menu opening and each menu item's click. Copy is created hidden and disabled, and
        /// Cut and Paste start disabled until the menu opens.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.groupBox3 = new GroupBox();
            this.description = new TextBox();
            this.name = new TextBox();
            this.label4 = new Label();
            this.label3 = new Label();
            this.groupBox1 = new GroupBox();
            this.refresh = new Button();
            this.repositoryTree = new RepositoryTree();
            this.treeContextMenu = new ContextMenuStrip(this.components);
            this.renameToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.addSubFolderToolStripMenuItem = new ToolStripMenuItem();
            this.mnuAddFolderToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.mnuCopy = new ToolStripMenuItem();
            this.mnuCut = new ToolStripMenuItem();
            this.mnuPaste = new ToolStripMenuItem();
            this.toolStripSeparator4 = new ToolStripSeparator();
            this.deleteToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.mnuManage = new ToolStripMenuItem();
            this.webSitePicker1 = new WebSitePicker();
            this.splitContainer1 = new SplitContainer();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.treeContextMenu.SuspendLayout();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.description);
            this.groupBox3.Controls.Add(this.name);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Dock = DockStyle.Fill;
            this.groupBox3.Location = new Point(0, 96);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new Size(337, 304);
            this.groupBox3.TabIndex = 7;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "publishRepDetails";
            // 
            // description
            // 
            this.description.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.description.Location = new Point(72, 45);
            this.description.Multiline = true;
            this.description.Name = "description";
            this.description.Size = new Size(260, 254);
            this.description.TabIndex = 3;
            // 
            // name
            // 
            this.name.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.name.Location = new Point(72, 19);
            this.name.Name = "name";
            this.name.Size = new Size(260, 20);
            this.name.TabIndex = 2;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(6, 48);
            this.label4.Name = "label4";
            this.label4.Size = new Size(93, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "publishDescription";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(6, 22);
            this.label3.Name = "label3";
            this.label3.Size = new Size(68, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "publishName";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.refresh);
            this.groupBox1.Controls.Add(this.repositoryTree);
            this.groupBox1.Dock = DockStyle.Fill;
            this.groupBox1.Location = new Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new Size(291, 400);
            this.groupBox1.TabIndex = 8;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "publishWhere";
            // 
            // refresh
            // 
            this.refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.refresh.Image = Properties.Resources.refresh;
            this.refresh.Location = new Point(256, 20);
            this.refresh.Name = "refresh";
            this.refresh.Size = new Size(28, 23);
            this.refresh.TabIndex = 1;
            this.refresh.UseVisualStyleBackColor = true;
            this.refresh.Click += new EventHandler(this.refresh_Click);
            // 
            // repositoryTree
            // 
            this.repositoryTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.repositoryTree.HideSelection = false;
            this.repositoryTree.ImageIndex = 0;
            this.repositoryTree.Location = new Point(6, 19);
            this.repositoryTree.Name = "repositoryTree";
            this.repositoryTree.RootNodeAccess = null;
            this.repositoryTree.SelectedImageIndex = 0;
            this.repositoryTree.SelectedPath = null;
            this.repositoryTree.Size = new Size(279, 375);
            this.repositoryTree.TabIndex = 0;
            this.repositoryTree.AfterSelect += new TreeViewEventHandler(this.repositoryTree_AfterSelect);
            // 
            // treeContextMenu
            // 
            this.treeContextMenu.Items.AddRange(new ToolStripItem[] {
            this.renameToolStripMenuItem,
            this.toolStripSeparator1,
            this.addSubFolderToolStripMenuItem,
            this.mnuAddFolderToolStripMenuItem,
            this.toolStripSeparator2,
            this.mnuCopy,
            this.mnuCut,
            this.mnuPaste,
            this.toolStripSeparator4,
            this.deleteToolStripMenuItem,
            this.toolStripSeparator3,
            this.mnuManage});
            this.treeContextMenu.Name = "treeContextMenu";
            this.treeContextMenu.Size = new Size(176, 204);
            this.treeContextMenu.Opening += new CancelEventHandler(this.treeContextMenu_Opening);
            // 
            // renameToolStripMenuItem
            // 
            this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
            this.renameToolStripMenuItem.Size = new Size(175, 22);
            this.renameToolStripMenuItem.Text = "mnuRename";
            this.renameToolStripMenuItem.Click += new EventHandler(this.renameToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(172, 6);
            // 
            // addSubFolderToolStripMenuItem
            // 
            this.addSubFolderToolStripMenuItem.Name = "addSubFolderToolStripMenuItem";
            this.addSubFolderToolStripMenuItem.Size = new Size(175, 22);
            this.addSubFolderToolStripMenuItem.Text = "mnuAddSubFolder";
            this.addSubFolderToolStripMenuItem.Click += new EventHandler(this.addSubFolderToolStripMenuItem_Click);
            // 
            // mnuAddFolderToolStripMenuItem
            // 
            this.mnuAddFolderToolStripMenuItem.Name = "mnuAddFolderToolStripMenuItem";
            this.mnuAddFolderToolStripMenuItem.Size = new Size(175, 22);
            this.mnuAddFolderToolStripMenuItem.Text = "mnuAddTopFolder";
            this.mnuAddFolderToolStripMenuItem.Click += new EventHandler(this.mnuAddFolderToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(172, 6);
            // 
            // mnuCopy
            // 
            this.mnuCopy.Enabled = false;
            this.mnuCopy.Name = "mnuCopy";
            this.mnuCopy.Size = new Size(175, 22);
            this.mnuCopy.Text = "Copy";
            this.mnuCopy.Visible = false;
            this.mnuCopy.Click += new EventHandler(this.mnuCopy_Click);
            // 
            // mnuCut
            // 
            this.mnuCut.Enabled = false;
            this.mnuCut.Name = "mnuCut";
            this.mnuCut.Size = new Size(175, 22);
            this.mnuCut.Text = "Cut";
            this.mnuCut.Click += new EventHandler(this.mnuCut_Click);
            // 
            // mnuPaste
            // 
            this.mnuPaste.Enabled = false;
            this.mnuPaste.Name = "mnuPaste";
            this.mnuPaste.Size = new Size(175, 22);
            this.mnuPaste.Text = "Paste";
            this.mnuPaste.Click += new EventHandler(this.mnuPaste_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new Size(172, 6);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new Size(175, 22);
            this.deleteToolStripMenuItem.Text = "mnuDelete";
            this.deleteToolStripMenuItem.Click += new EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(172, 6);
            // 
            // mnuManage
            // 
            this.mnuManage.Name = "mnuManage";
            this.mnuManage.Size = new Size(175, 22);
            this.mnuManage.Text = "mnuManage";
            this.mnuManage.Click += new EventHandler(this.mnuManage_Click);
            // 
            // webSitePicker1
            // 
            this.webSitePicker1.Dock = DockStyle.Top;
            this.webSitePicker1.Location = new Point(0, 0);
            this.webSitePicker1.Name = "webSitePicker1";
            this.webSitePicker1.Size = new Size(337, 96);
            this.webSitePicker1.TabIndex = 9;
            this.webSitePicker1.WebServiceConnected += new EventHandler<WebServiceConnectedEventArgs>(this.webSitePicker1_WebServiceConnected);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = FixedPanel.Panel1;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Margin = new Padding(2);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.groupBox3);
            this.splitContainer1.Panel1.Controls.Add(this.webSitePicker1);
            this.splitContainer1.Panel2.Controls.Add(this.groupBox1);
            this.splitContainer1.Size = new Size(631, 400);
            this.splitContainer1.SplitterDistance = 337;
            this.splitContainer1.SplitterWidth = 3;
            this.splitContainer1.TabIndex = 10;
            // 
            // PublicationInformation
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.Controls.Add(this.splitContainer1);
            this.Margin = new Padding(4, 5, 4, 5);
            this.Name = "PublicationInformation";
            this.Size = new Size(631, 400);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.treeContextMenu.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
