/*
 * Renders the OLAP objects reachable through Connection as a nested TreeNode tree inside the
 * connectionobjects container. Page_PreRender builds a CubeTree sorted alphabetically, with the
 * level and hierarchy member options and the hierarchy levels option switched off. It binds the
 * tree to DataEngine and Connection, then passes each top-level node to the Control overload of
 * AddNode. CreateNode recurses through the TreeNode overload and tags each node with "un" and, for
 * hierarchies, dimensions and display folders, an "objtype" attribute. Hierarchy nodes stay
 * leaves, while every other node has its children loaded and added beneath it. Connection must be
 * set before pre-render, because both SetOlapContext and GetDimProp read it.
 */
using System;
using TalmeVio.Data;
using TalmeVio.View;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.UserControl;

namespace SolreNix.UserControl
{
    public partial class ConnectionObjectBrowser : TalmeVio.Web.Site.WebControls.UserControl
    {
        public TalmeVio.Data.Connection Connection { get; set; }

        protected void Page_PreRender(object sender, EventArgs e)
        {
            var ctree = new CubeTree(LangID);
            ctree.Options.SortOrder = SortOrder.Alphabetical;
            ctree.Options.LevelsShowMembers = ctree.Options.HierarchiesShowMembers = ctree.Options.HierarchiesShowLevels = false;
            ctree.SetOlapContext(DataEngine, Connection);
            ctree.UpdateTreeView();

            foreach (OlapNode olapnode in ctree.Nodes)
                AddNode(olapnode, connectionobjects);
        }

        /// <summary>
        /// Root-level overload: nodes go straight into the page control's Controls collection.
        /// </summary>
        private void AddNode(OlapNode olapobj, System.Web.UI.Control parent)
        {
            TreeNode node = CreateNode(olapobj);
            parent.Controls.Add(node);
        }

        /// <summary>
        /// Overload used while recursing: nodes go into the parent TreeNode's Children list instead
        /// of the page control tree.
        /// </summary>
        private void AddNode(OlapNode olapobj, TreeNode parent)
        {
            TreeNode node = CreateNode(olapobj);
            parent.Children.Add(node);
        }

        private TreeNode CreateNode(OlapNode olapobj)
        {
            TreeNode node = new TreeNode();
            node.Image = olapobj.GetImage();
            node.Text = olapobj.Caption;
            // Falls back to the caption when the object has no unique name.
            node.Attributes["un"] = olapobj.UniqueName ?? olapobj.Caption;

            // A dimension whose image is a user hierarchy is tagged "H" like a real hierarchy, and
            // neither kind gets child nodes.
            if (olapobj.Type == OlapObjectType.Hierarchy || (olapobj.Type == OlapObjectType.Dimension && olapobj.Image == OlapObjectImageType.HierarchyUser))
                node.Attributes["objtype"] = "H";
            else
            {
                if (olapobj.Type == OlapObjectType.Dimension)
                {
                    node.Attributes["objtype"] = "D";
                    // Dimensions also carry their XL3_DEFAULT_HIERARCHY property, read through
                    // DataEngine.
                    node.Attributes["defaulthier"] = DataEngine.GetDimProp(Connection, olapobj.UniqueName, "XL3_DEFAULT_HIERARCHY");
                }
                else if (olapobj.Type == OlapObjectType.DisplayFolder)
                    node.Attributes["objtype"] = "F";

                // Children are loaded only on this non-hierarchy path, just before recursing.
                // Nodes of other types get no objtype but are still expanded.
                olapobj.CompleteLoading();
                foreach (OlapNode oChild in olapobj.Nodes)
                    this.AddNode(oChild, node);
            }

            return node;
        }
    }
}
