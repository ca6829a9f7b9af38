/*
 * Member selector backed by a MemberTable control. Connection and Column are forwarded to the
 * table. During pre-render it sets the find and clear button strings, fixes the image URLs and
 * stores the serialised filter selections in a hidden field.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.Server;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Web.Site.Data;
using TalmeVio.Data.XmlaDataAccessors;
using TalmeVio.View.Tabular;

namespace SolreNix.UserControl
{
	public partial class TabularMemberSelector : TabularMemberSelectorBase
	{
		#region Properties
		public override Connection Connection
		{
			get { return this.MemberTable.Connection; }
			set { this.MemberTable.Connection = value; }
		}

		public override MemberColumn Column
		{
			get { return this.MemberTable.Column; }
			set { this.MemberTable.Column = value; }
		}

		public override TabularReport Report { get; set; }

		/// <summary>
		/// Read-only access to the designer's table field, which also backs Connection and Column.
		/// </summary>
		public MemberTable MemberTable
		{
			get { return this.table; }
		}
		#endregion

		#region Life cycle events
		protected void Page_PreRender(object sender, EventArgs e)
		{
			SetString(this.clearbutton, "title");
			SetString(this.clearbutton, "alt");
			SetString(this.exitfindbutton, "title");
			SetString(this.exitfindbutton, "alt");
			SetString(this.findbutton, "title");
			SetString(this.findbutton, "alt");

			FixImageUrls(this.clearbutton, this.exitfindbutton, this.findbutton);

			// Selections come from the base class, which prefers Report's filtered columns over
			// Column.
			this.initialselections.Value = this.SerialiseSelections();
			this.SerialiseOptions();
		}

		private void SerialiseOptions()
		{
		}
		#endregion
	}
}
