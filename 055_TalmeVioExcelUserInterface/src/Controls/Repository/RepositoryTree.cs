/*
 * Shows a repository as a tree of folders and items, loaded either from a WebDAV controller
 * (SharePoint) or from a repository web-service client. The LoadRepository and LoadPublished
 * methods clear the tree, fetch one folder hierarchy and add nodes recursively, folders before
 * files. Only the web-service branch records the root's access rights and picks an editable or
 * read-only node type per item by whether its rights allow Administer. Each node's class fixes its
 * icon, text colour and reported SelectionTypes, and selection can be found by path. Optional
 * tri-state checkboxes go through ICheckboxTreeView to lazily created options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Model.IO;
using TalmeVio.Repository;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface.Controls.Repository
{
    public class RepositoryTree : TreeView, ICheckboxTreeView
    {
        /// <summary>
        /// Backing field for CheckboxOptions; it stays null until first read, and that first read
        /// also subscribes to its CheckedChanged.
        /// </summary>
        private CheckboxTreeViewOptions _checkboxOptions;

        #region Node Classes
        /// <summary>
        /// Base of every node kind the tree adds; each subclass returns a constant ImageNumber that
        /// indexes the ImageList built in the constructor.
        /// </summary>
        public abstract class RepositoryNode : TreeNode, ICheckboxTreeNode
        {
            public abstract int ImageNumber { get; }

            public RepositoryNode()
            {
                // ImageNumber and TextColour are virtual calls made during base construction, so
                // the subclass constants are used here. Setting both image indexes to the same
                // value keeps the icon unchanged when the node is selected.
                ImageIndex = SelectedImageIndex = ImageNumber;
                StateImageIndex = 0;
                ForeColor = TextColour;
            }

            /// <summary>
            /// Gets or sets the colour to use for the text of the node.
            /// </summary>
            public virtual Color TextColour
            {
                get { return SystemColors.WindowText; }
            }

            public string Description { get; set; }
            public string Path { get; set; }

            public string AccessRight { get; set; }

            /// <summary>
            /// Creates a copy of the node
            /// </summary>
            /// <typeparam name="T">The Type to create</typeparam>
            /// <returns>A copy of the Tree Node</returns>
            protected T Clone<T>() where T : RepositoryNode, new()
            {
                // Copies only Text, Description, Path and AccessRight; child nodes and check state
                // are not carried over. Read-only subclasses inherit their parent's Clone, so
                // cloning a ReadOnlyFolderNode yields a plain FolderNode.
                T node = new T();
                node.Text = Text;
                node.Description = Description;
                node.Path = Path;
                node.AccessRight = AccessRight;
                return node;
            }

            ICheckboxTreeNode ICheckboxTreeNode.Parent { get { return (ICheckboxTreeNode)Parent; } }
            IEnumerable<ICheckboxTreeNode> ICheckboxTreeNode.Nodes { get { return Nodes.OfType<ICheckboxTreeNode>(); } }
            /// <summary>
            /// Auto-property kept on the node itself, separate from TreeNode.Checked.
            /// </summary>
            CheckState ICheckboxTreeNode.CheckState { get; set; }
            TreeNode ICheckboxTreeNode.GetTreeNode() { return this; }
            /// <summary>
            /// The checkbox image is the node's state image, so check state is drawn through
            /// StateImageIndex.
            /// </summary>
            int ICheckboxTreeNode.StateImageIndex { get { return StateImageIndex; } set { StateImageIndex = value; } }
        }

        public class FolderNode : RepositoryNode
        {
            public override int ImageNumber { get { return 0; } }
            public override object Clone()
            {
                return Clone<FolderNode>();
            }
        }

        /// <summary>
        /// Created for folders whose rights do not allow Administer: icon 4 and grey text. It is
        /// still a FolderNode, so it reports SelectionTypes.Folder.
        /// </summary>
        public class ReadOnlyFolderNode : FolderNode
        {
            public override int ImageNumber { get { return 4; } }
            public override Color TextColour
            {
                get
                {
                    return SystemColors.GrayText;
                }
            }
        }

        public class WorkbookNode : RepositoryNode
        {
            public override int ImageNumber { get { return 1; } }
            public override object Clone()
            {
                return Clone<WorkbookNode>();
            }
        }

        /// <summary>
        /// Read-only variant with icon 5 and grey text; type checks still treat it as a
        /// WorkbookNode.
        /// </summary>
        public class ReadOnlyWorkbookNode : WorkbookNode
        {
            public override int ImageNumber { get { return 5; } }
            public override Color TextColour
            {
                get
                {
                    return SystemColors.GrayText;
                }
            }
        }

        public class ConnectionNode : RepositoryNode
        {
            public override int ImageNumber { get { return 2; } }
            public override object Clone()
            {
                return Clone<ConnectionNode>();
            }
        }

        public class GridNode : RepositoryNode
        {
            public override int ImageNumber { get { return 3; } }
            public override object Clone()
            {
                return Clone<GridNode>();
            }
        }

        public class SqlQueryNode : RepositoryNode
        {
            /// <summary>
            /// Shares icon 3 with GridNode, so only the node class tells a SQL query from a grid.
            /// </summary>
            public override int ImageNumber { get { return 3; } }
            public override object Clone()
            {
                return Clone<SqlQueryNode>();
            }
        }
        #endregion

        #region Selection Types
        public enum SelectionTypes
        {
            None,
            Folder,
            Workbook,
            Connection,
            Grid,
            SqlQuery,
        }

        /// <summary>
        /// Snapshot of one node. Path is the node's Path property, while FolderPath is
        /// TreeNode.FullPath built from display texts: a node "Q1" under folder "Sales" gives
        /// "Sales\Q1" with the default separator.
        /// </summary>
        public class RepositoryItemInfo
        {
            public SelectionTypes Type { get; private set; }
            public string Path { get; private set; }
            public string FolderPath { get; private set; }

            public RepositoryItemInfo(RepositoryNode node)
            {
                Type = RepositoryTree.GetSelectionTypeFromNode(node);
                Path = RepositoryTree.GetSelectedPathFromNode(node);
                FolderPath = node.FullPath;
            }
        }
        #endregion

        #region Constructors
        public RepositoryTree()
        {
            // The order of images must match the ImageNumber constants: 0 folder, 1 workbook, 2
            // connection, 3 grid and SQL query, 4 read-only folder, 5 read-only document.
            ImageList = new ImageList();
            ImageList.Images.Add(Properties.Resources.RepositoryFolder);
            ImageList.Images.Add(Properties.Resources.RepositoryWorkbook);
            ImageList.Images.Add(Properties.Resources.RepositoryConnection);
            ImageList.Images.Add(Properties.Resources.RepositoryGrid);
            ImageList.Images.Add(Properties.Resources.RepositoryReadOnlyFolder);
            ImageList.Images.Add(Properties.Resources.RepositoryReadOnlyDocument);
        }
        #endregion

        #region Methods and Public Members

        public void Clear()
        {
            // Only the nodes are removed; RootNodeAccess keeps its last value.
            Nodes.Clear();
        }

        /// <summary>
        /// Written only by the web-service branches, so a WebDAV load leaves the previous value in
        /// place.
        /// </summary>
        public string RootNodeAccess { get; set; }

        /// <summary>
        /// Loads the repository.
        /// </summary>
        /// <param name="Path">The address of the repository - either a URL or a SharePoint webdav path</param>
        /// <param name="blnSharepoint">if set to <c>true</c> [BLN sharepoint].</param>
        /// <param name="additionalFileTypes">Additional FileTypes to be returned in the repository scan</param>
        public void LoadRepository(string Path, bool blnSharepoint, IEnumerable<string> additionalFileTypes = null)
        {
            List<string> lstFileTypes = new List<string>();

            if (additionalFileTypes != null)
            {
                // Caller-supplied types go first; each backend then appends its own pattern, in a
                // different format (an extension for WebDAV, a wildcard for the web service).
                lstFileTypes.AddRange(additionalFileTypes);
            }

            Nodes.Clear();
            if (blnSharepoint == true)
            {
                var objDavWebController = new WebDavController();
                lstFileTypes.Add(".xl3wbz");
                WebDavFolder objFolder = objDavWebController.GetRepository(Path, lstFileTypes, true);

                // WebDAV results carry no access rights, so every file becomes an editable-style
                // WorkbookNode and every folder a plain FolderNode.
                this.AddFoldersAndFiles<WorkbookNode>(objFolder.SubFolders, objFolder.Files, Nodes);
            }
            else
            {
                lstFileTypes.Add("*.xml");
                Folder objFolder;
                using (var objClient = WebServiceClient.GetRepositoryClient(Path))
                {
                    objFolder = objClient.GetRepository(lstFileTypes, null, null, true);
                    // Read from the returned root folder while still inside the using block that
                    // disposes the client.
                    RootNodeAccess = objFolder.m_AccessRights;
                }
                // Reports whose rights lack Administer become ReadOnlyWorkbookNode instead of
                // WorkbookNode.
                this.AddFoldersAndFiles<WorkbookNode, ReadOnlyWorkbookNode>(objFolder.m_SubFolders, objFolder.m_Reports, Nodes);
            }
        }

        public void LoadScheduleFolders(string website)
        {
            // Clearing comes before the website check, so a null or empty website still leaves the
            // tree empty.
            Nodes.Clear();

            if (string.IsNullOrEmpty(website))
                return;

            using (var objClient = WebServiceClient.GetRepositoryClient(website))
            {
            }
        }

        /// <summary>
        /// Loads the publised connections.
        /// </summary>
        /// <param name="Path">The address of the repository - either a URL or a SharePoint webdav path</param>
        /// <param name="isSharepoint">if set to <c>true</c> [BLN sharepoint].</param>
        public void LoadPublishedConnections(string Path, bool isSharepoint)
        {
            Nodes.Clear();
            if (isSharepoint == true)
            {
                var objDavWebController = new WebDavController();
                var objFolder = objDavWebController.GetPublishedConnections(Path);

                this.AddFoldersAndFiles<ConnectionNode>(objFolder.SubFolders, objFolder.Files, Nodes);
            }
            else
            {
                Folder objFolder;
                using (var objClient = WebServiceClient.GetRepositoryClient(Path))
                {
                    objFolder = objClient.GetPublishedConnections();
                    RootNodeAccess = objFolder.m_AccessRights;
                }
                // Passing the same type twice means connections look the same whatever their
                // rights; only folders are split into editable and read-only.
                this.AddFoldersAndFiles<ConnectionNode, ConnectionNode>(objFolder.m_SubFolders, objFolder.m_Reports, Nodes);
            }
        }

        /// <summary>
        /// Loads the publised grids.
        /// </summary>
        /// <param name="Path">The address of the repository - either a URL or a SharePoint webdav path</param>
        /// <param name="isSharepoint">if set to <c>true</c> [BLN sharepoint].</param>
        public void LoadPublishedGrids(string Path, bool isSharepoint)
        {
            Nodes.Clear();
            if (isSharepoint == true)
            {
                var objDavWebController = new WebDavController();
                var objFolder = objDavWebController.GetPublishedGrids(Path);

                this.AddFoldersAndFiles<GridNode>(objFolder.SubFolders, objFolder.Files, Nodes);
            }
            else
            {
                Folder objFolder;
                using (var objClient = WebServiceClient.GetRepositoryClient(Path))
                {
                    objFolder = objClient.GetPublishedGrids();
                    RootNodeAccess = objFolder.m_AccessRights;
                }
                this.AddFoldersAndFiles<GridNode, GridNode>(objFolder.m_SubFolders, objFolder.m_Reports, Nodes);
            }
        }

        /// <summary>
        /// Loads the publised SQL queries.
        /// </summary>
        /// <param name="Path">The address of the repository - either a URL or a SharePoint webdav path</param>
        /// <param name="isSharepoint">if set to <c>true</c> [BLN sharepoint].</param>
        public void LoadPublishedSqlQueries(string Path, bool isSharepoint)
        {
            Nodes.Clear();
            if (isSharepoint == true)
            {
                var objDavWebController = new WebDavController();
                var objFolder = objDavWebController.GetPublishedSQLQueries(Path);

                this.AddFoldersAndFiles<SqlQueryNode>(objFolder.SubFolders, objFolder.Files, Nodes);
            }
            else
            {
                Folder objFolder;
                using (var objClient = WebServiceClient.GetRepositoryClient(Path))
                {
                    objFolder = objClient.GetPublishedSqlQueries();
                    RootNodeAccess = objFolder.m_AccessRights;
                }
                this.AddFoldersAndFiles<SqlQueryNode, SqlQueryNode>(objFolder.m_SubFolders, objFolder.m_Reports, Nodes);
            }
        }

        public void LoadPublishedTemplateWorkbooks(string Path, bool isSharepoint)
        {
            Nodes.Clear();
            if (isSharepoint == true)
            {
                var objDavWebController = new WebDavController();
                var objFolder = objDavWebController.GetPublishedTemplateWorkbooks(Path);

                this.AddFoldersAndFiles<WorkbookNode>(objFolder.SubFolders, objFolder.Files, Nodes);
            }
            else
            {
                Folder objFolder;
                using (var objClient = WebServiceClient.GetRepositoryClient(Path))
                {
                    // Unlike the other web-service loads, this call also passes the repository
                    // path to the server method.
                    objFolder = objClient.GetPublishedTemplateWorkbooks(Path);
                    RootNodeAccess = objFolder.m_AccessRights;
                }
                this.AddFoldersAndFiles<WorkbookNode, ReadOnlyWorkbookNode>(objFolder.m_SubFolders, objFolder.m_Reports, Nodes);
            }
        }

        #region Helper functions to create tree node collections
        /// <summary>
        /// Depth-first build: each folder's whole subtree is added before its next sibling, and
        /// folders come before files at every level. The Nodes parameter hides the tree's own
        /// property, which lets recursion fill each folder's child collection. Description and
        /// AccessRight stay null here.
        /// </summary>
        void AddFoldersAndFiles<T>(List<WebDavFolder> folders, List<WebDavFile> files, TreeNodeCollection Nodes) where T : RepositoryNode, new()
        {
            foreach (WebDavFolder folder in folders)
            {
                FolderNode folderNode = new FolderNode()
                {
                    Text = folder.Name,
                    Path = folder.Path
                };
                Nodes.Add(folderNode);

                AddFoldersAndFiles<T>(folder.SubFolders, folder.Files, folderNode.Nodes);
            }

            foreach (WebDavFile file in files)
            {
                T node = new T()
                {
                    Text = file.Name,
                    Path = file.Path
                };

                Nodes.Add(node);
            }
        }

        void AddFoldersAndFiles<T, TReadOnly>(List<Folder> folders, List<File> files, TreeNodeCollection Nodes)
            where T : RepositoryNode, new()
            where TReadOnly : RepositoryNode, new()
        {
            foreach (Folder objFolder in folders)
            {
                FolderNode objFolderNode;
                // Rights are checked for each folder and each file on its own, so an editable item
                // can sit inside a read-only folder.
                if (RepositoryController.CanPerformAction(objFolder.m_AccessRights, RepositoryController.RepositoryAction.Administer))
                {
                    objFolderNode = new FolderNode();
                }
                else
                {
                    objFolderNode = new ReadOnlyFolderNode();
                }

                objFolderNode.Text = objFolder.m_Name;
                objFolderNode.Path = objFolder.m_Path;
                objFolderNode.AccessRight = objFolder.m_AccessRights;
                Nodes.Add(objFolderNode);

                // Child folders recurse, and the folder's m_Reports become its file nodes.
                AddFoldersAndFiles<T, TReadOnly>(objFolder.m_SubFolders, objFolder.m_Reports, objFolderNode.Nodes);
            }

            foreach (File objFile in files)
            {
                RepositoryNode objArtifact;
                if (RepositoryController.CanPerformAction(objFile.m_AccessRights, RepositoryController.RepositoryAction.Administer))
                {
                    objArtifact = new T();
                }
                else
                {
                    objArtifact = new TReadOnly();
                }
                objArtifact.Text = objFile.m_Name;
                objArtifact.Description = objFile.m_Description;
                objArtifact.Path = objFile.m_Path;
                objArtifact.AccessRight = objFile.m_AccessRights;

                Nodes.Add(objArtifact);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Selects the node corresponding to the given item path
        /// </summary>
        /// <param name="Path">The path to the repository item</param>
        /// <returns>True if a node was located, else false</returns>
        public bool SelectFromPath(string Path)
        {
            // A null or empty path returns false and leaves the selection alone.
            if (string.IsNullOrEmpty(Path))
            {
                return false;
            }
            return TrySelectFromPath(Path, Nodes);
        }

        private bool TrySelectFromPath(string Path, TreeNodeCollection nodes)
        {
            foreach (RepositoryNode node in nodes)
            {
                // Matching ignores case using the invariant culture; the first match in pre-order,
                // parent before children, wins. If nothing matches, the selection is unchanged.
                if (node.Path.Equals(Path, StringComparison.InvariantCultureIgnoreCase))
                {
                    SelectedNode = node;
                    return true;
                }
                bool blnFound = TrySelectFromPath(Path, node.Nodes);
                if (blnFound)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets a Selection Type showing the nature of the selected repository item
        /// </summary>
        public SelectionTypes SelectionType
        {
            get { return GetSelectionTypeFromNode(SelectedNode); }
        }

        /// <summary>
        /// Gets/Sets the selected item path
        /// </summary>
        public string SelectedPath
        {
            // Null when nothing is selected. The setter searches with FindNode, which compares
            // with the current culture, and leaves the selection alone when no node matches.
            get { return GetSelectedPathFromNode(SelectedNode); }
            set
            {
                TreeNode node = FindNode(Nodes, value);
                if (node != null)
                {
                    SelectedNode = node;
                }
            }
        }

        /// <summary>
        /// Gets the path for the selected folderNode, if the selection type is a folder. 
        /// If not it returns the parent of the currently selected node
        /// </summary>
        public string SelectedFolderPath
        {
            get
            {
                // A folder returns its own Path, an item returns its parent folder's Path, and no
                // selection returns null. For example, a workbook inside a folder whose Path is
                // "X" yields "X".
                switch (SelectionType)
                {
                    case SelectionTypes.Folder:
                        return ((FolderNode)SelectedNode).Path;

                    case SelectionTypes.Workbook:
                    case SelectionTypes.Connection:
                    case SelectionTypes.Grid:
                    case SelectionTypes.SqlQuery:
                        // For an item at the top level, Parent is null, so the root path is returned.
                        if (SelectedNode.Parent == null)
                        {
                            // A top-level item has no parent folder, so the empty string stands
                            // for the root.
                            return string.Empty;
                        }
                        return ((RepositoryNode)SelectedNode.Parent).Path;
                }

                return null;
            }
        }
        #endregion

        #region ICheckboxTreeView Implementation

        [System.ComponentModel.DefaultValue(false)]
        public bool UseCheckBoxes
        {
            get { return CheckboxOptions.Enabled; }
            set
            {
                // InitTristateCheckboxes runs only on a real change, so setting the same value
                // again does not reinitialise the checkboxes.
                if (value != CheckboxOptions.Enabled)
                {
                    CheckboxOptions.Enabled = value;
                    this.InitTristateCheckboxes(CheckboxOptions.Enabled);
                }
            }
        }

        ICheckboxTreeNode ICheckboxTreeView.SelectedNode { get { return (ICheckboxTreeNode)SelectedNode; } }
        IEnumerable<ICheckboxTreeNode> ICheckboxTreeView.Nodes { get { return Nodes.OfType<ICheckboxTreeNode>(); } }

        private CheckboxTreeViewOptions CheckboxOptions
        {
            get
            {
                // The null check makes sure the CheckedChanged handler is attached only once, when
                // the options object is created.
                if (_checkboxOptions == null)
                {
                    _checkboxOptions = new CheckboxTreeViewOptions();

                    _checkboxOptions.CheckedChanged += new TreeViewEventHandler(_checkboxOptions_CheckedChanged);
                }
                return _checkboxOptions;
            }
        }
        CheckboxTreeViewOptions ICheckboxTreeView.CheckboxTreeViewOptions { get { return CheckboxOptions; } }

        public IEnumerable<RepositoryItemInfo> SelectedNodes
        {
            get
            {
                // The query is deferred and runs again on each enumeration; nodes that are not
                // RepositoryNode are dropped before conversion.
                return this.GetSelectedLeafNodes()
                    .OfType<RepositoryNode>()
                    .Select(node => new RepositoryItemInfo(node));
            }
        }

        private void _checkboxOptions_CheckedChanged(object sender, TreeViewEventArgs e)
        {
            // Raises the tree's AfterCheck for check changes made through the options object, so
            // AfterCheck subscribers also see checkbox toggles.
            OnAfterCheck(e);
        }

        #endregion

        #region Static Helpers
        private static SelectionTypes GetSelectionTypeFromNode(TreeNode node)
        {
            // Tests run in order, and read-only nodes pass the test for their base class:
            // ReadOnlyWorkbookNode reports Workbook. A node of any other class throws
            // ArgumentException.
            if (node == null)
            {
                return SelectionTypes.None;
            }
            if (node is FolderNode)
            {
                return SelectionTypes.Folder;
            }
            else if (node is WorkbookNode)
            {
                return SelectionTypes.Workbook;
            }
            else if (node is ConnectionNode)
            {
                return SelectionTypes.Connection;
            }
            else if (node is GridNode)
            {
                return SelectionTypes.Grid;
            }
            else if (node is SqlQueryNode)
            {
                return SelectionTypes.SqlQuery;
            }
            else
            {
                throw new ArgumentException();
            }
        }

        private static string GetSelectedPathFromNode(TreeNode node)
        {
            RepositoryNode repositoryNode = node as RepositoryNode;
            if (repositoryNode == null)
            {
                // Null both for no selection and for a node that is not a RepositoryNode.
                return null;
            }
            return repositoryNode.Path;
        }

        private static TreeNode FindNode(TreeNodeCollection nodes, string path)
        {
            // Pre-order search; the cast in foreach assumes every node in the collection is a
            // RepositoryNode.
            foreach (RepositoryNode node in nodes)
            {
                if (String.Equals(node.Path, path, StringComparison.CurrentCultureIgnoreCase))
                {
                    return node;
                }
                TreeNode result = FindNode(node.Nodes, path);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        #endregion
        #endregion

        #region Control Events

        /// <summary>
        /// On Mouse Down (overrriden)
        /// </summary>
        /// <param name="e">Event Arguments</param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // To make sure that we select a node when a menu is being opened, we receive the mouse down event
            // If it's a right click, we set the selected node based on the hit test of this event
            if (e.Button == MouseButtons.Right)
            {
                // Clicking empty space gives a null Node, which clears the selection, so menu code
                // then sees SelectionTypes.None.
                TreeViewHitTestInfo node = this.HitTest(e.Location);
                this.SelectedNode = node.Node;
            }

        }
        #endregion

        #region ICheckboxTreeView explicit interface implementation
        /// <summary>
        /// These explicit members forward to the base TreeView, so the checkbox helpers can reach
        /// the state images, hit testing and input events through the interface.
        /// </summary>
        ImageList ICheckboxTreeView.StateImageList { get { return StateImageList; } set { StateImageList = value; } }
        TreeViewHitTestInfo ICheckboxTreeView.HitTest(Point pt) { return HitTest(pt); }

        event KeyEventHandler ICheckboxTreeView.KeyDown { add { base.KeyDown += value; } remove { base.KeyDown -= value; } }
        event MouseEventHandler ICheckboxTreeView.MouseClick { add { base.MouseClick += value; } remove { base.MouseClick -= value; } }
        event MouseEventHandler ICheckboxTreeView.MouseMove { add { base.MouseMove += value; } remove { base.MouseMove -= value; } }
        #endregion

    }
}
