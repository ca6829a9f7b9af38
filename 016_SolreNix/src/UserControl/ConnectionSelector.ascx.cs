/*
 * Builds the connection chooser. It localises the two buttons and fills conntype with a
 * published-connection entry plus two Analysis Services entries, whose values are ConnectionType
 * numbers. It then checks the repository's published-connections layout. When any folder in that
 * layout holds a report, the published option is preselected and the folder tree is rendered as
 * HTML into pubconns. Otherwise the first server entry is preselected and pubconns is not filled.
 */
using System;
using TalmeVio.Web.Repository;
using Folder = TalmeVio.Web.Repository.Folder;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
    public partial class ConnectionSelector : TalmeVio.Web.Site.WebControls.UserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            SetString(select, "value");
            SetString(connect, "value");

            this.conntype.Items.Add(new System.Web.UI.WebControls.ListItem(GetString("Published Connection"), "XL3PubConn"));
            this.conntype.Items.Add(new System.Web.UI.WebControls.ListItem(GetString("Analysis Services Server"), ((int)TalmeVio.Data.ConnectionType.AnalysisServices).ToString()));
            this.conntype.Items.Add(new System.Web.UI.WebControls.ListItem(GetString("Analysis Services Server 2000"), ((int)TalmeVio.Data.ConnectionType.AnalysisServicesCom).ToString()));

            TalmeVio.Web.Repository.Repository repo = new TalmeVio.Web.Repository.Repository();
            var pubRep = repo.GetPublishedConnectionsLayout();
            if (HasConnection(pubRep))
            {
                // Index 0 is the "XL3PubConn" entry added first above, and index 1 below is the
                // Analysis Services server entry.
                conntype.SelectedIndex = 0;
                var rend = new RepositoryRenderer(repo, ApplicationUrl, LangID, CurrentCulture);
                this.pubconns.InnerHtml = rend.GetRepositoryTreeHtml(new RepositoryRenderer.TreeHmlSettings(false, true, true), pubRep);
            }
            else
            {
                conntype.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Depth-first search that returns true at the first folder holding a report. A tree with
        /// no reports anywhere yields false.
        /// </summary>
        private bool HasConnection(Folder fld)
        {
            if (fld.Reports.Count > 0)
                return true;

            foreach (Folder fChild in fld.SubFolders)
            {
                if (HasConnection(fChild))
                    return true;
            }
            return false;
        }
    }
}
