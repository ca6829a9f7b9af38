/*
 * Drives a member picker whose tree is the embedded memtree, which also holds Connection. Setting
 * Member looks up that member's HIERARCHY_UNIQUE_NAME and overwrites Hierarchy. Because that
 * setter reads Connection, Connection has to be assigned first. At pre-render the label falls back
 * to the "WebMember" string, hierun receives the hierarchy, and memun and mem receive the member's
 * unique name and MEMBER_CAPTION when a connection is present.
 */
using System;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Data;
using TalmeVio.Web.Site;
using TalmeVio.Model;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
    using System.Web.UI;
    using System.Web.UI.HtmlControls;

    public partial class MemberPickerDropDown : TalmeVio.Web.Site.WebControls.UserControl
    {
        #region Properties
        public string LabelText { get; set; }
        #endregion

        #region Page Handlers
        protected void Page_PreRender(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(LabelText))
                LabelText = GetString("WebMember");

            FixImageUrls(ddbutton);
            // The label's for attribute names the client id built from this control's ClientID
            // plus "_mem".
            lbl.Attributes["for"] = this.ClientID + "_mem";
            lbl.InnerText = LabelText;

            if (!string.IsNullOrEmpty(Hierarchy))
            {
                hierun.Value = Hierarchy;
            }

            if (!string.IsNullOrEmpty(Member) && this.Connection != null)
            {
                memun.Value = Member;
                mem.Value = DataEngine.GetMemberProp(Connection, Member, "MEMBER_CAPTION");
            }
        }
        #endregion

        #region Public Properties
        public TalmeVio.Data.Connection Connection
        {
            get { return this.memtree.Connection; }
            set { this.memtree.Connection = value; }
        }

        public string Hierarchy { get; set; }
        /// <summary>
        /// Assigning null stores null but leaves Hierarchy as it was.
        /// </summary>
        public string Member
        {
            get { return this._member; }
            set
            {
                this._member = value;
                if (this._member != null)
                {
                    // Any Hierarchy assigned before Member is replaced by the member's own
                    // hierarchy.
                    this.Hierarchy = DataEngine.GetMemberProp(this.Connection, this._member, "HIERARCHY_UNIQUE_NAME"); ;
                }
            }
        }

        public string _member;
        #endregion
    }
}
