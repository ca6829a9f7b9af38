/*
 * Wraps a MemberSelectionTypeMenu and forwards Connection and Hierarchy to it. At prerender it
 * writes the current selection's type number and offset to hidden fields. For a Range selection it
 * also writes the caption of the level at that offset.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.WebControls;


namespace SolreNix.UserControl
{
	public partial class MemberSelectionTypeSelector : TalmeVio.Web.Site.WebControls.UserControl
	{
		#region Public properties
		/// <summary>
		/// There is no backing field; the value lives on the child menu, which serializes it.
		/// </summary>
		public Connection Connection
		{
			get { return this.seltypemenu.Connection; }
			set { this.seltypemenu.Connection = value; }
		}

		public string Hierarchy
		{
			get { return this.seltypemenu.Hierarchy; }
			set { this.seltypemenu.Hierarchy = value; }
		}

		public MemberSelection MemberSelection { get; set; }
		#endregion

		#region Event Handlers
		protected void Page_PreRender(object sender, EventArgs e)
		{
			this.FixImageUrls(this.ddbutton);

			// Both values are needed. Offset is read through .Value, so it must be set whenever
			// MemberSelection is.
			if (this.MemberSelection != null && this.Connection != null)
			{
				// The enum is written as its integer value, not its name.
				this.seltype.Value = ((int) this.MemberSelection.SelectionType).ToString();
				this.offset.Value = this.MemberSelection.Offset.Value.ToString();
				if (this.MemberSelection.SelectionType == MemberSelectionType.Range)
				{
					this.caption.Value = this.DataEngine.GetLevelProp(this.Connection, this.Hierarchy, this.MemberSelection.Offset.Value, "LEVEL_CAPTION");
				}
			}
		}
		#endregion
	}
}
