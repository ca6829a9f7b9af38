/*
 * Drives a drop-down hierarchy picker whose tree is the embedded hiertree browser. At pre-render
 * the Hierarchy unique name goes into the hidden hierun field and its HIERARCHY_CAPTION into the
 * visible hier box. This happens only when Hierarchy is non-empty and Connection is set.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
    public partial class HierarchySelector : TalmeVio.Web.Site.WebControls.UserControl
    {
        protected void Page_PreRender(object sender, EventArgs e)
        {
            FixImageUrls(ddbutton);

            if (!string.IsNullOrEmpty(this.Hierarchy) && this.Connection != null)
            {
                hierun.Value = this.Hierarchy;
                hier.Value = DataEngine.GetHierProp(Connection, Hierarchy, "HIERARCHY_CAPTION");
            }
        }

        /// <summary>
        /// Stored on hiertree rather than here, so the picker and its tree always share one
        /// connection.
        /// </summary>
        public Connection Connection
        {
            get { return this.hiertree.Connection; }
            set { this.hiertree.Connection = value; }
        }

        public string Hierarchy { get; set; }
    }
}
