/*
 * At prerender, writes the '|'-serialized connection to a hidden field. When a column is set, it
 * also writes the column's table name, column name and serialized definition. Connection has no
 * null check, so it must be set first.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Web.Site.Data;

namespace SolreNix.UserControl
{
	public partial class MemberTable : System.Web.UI.UserControl
	{
		#region Life cycle event handlers
		protected void Page_PreRender(object sender, EventArgs e)
		{
			this.connection.Value = this.Connection.Serialise('|');

			// Without a Column, the three column fields are not written.
			if (this.Column != null)
			{
				this.table.Value = this.Column.TableName;
				this.column.Value = this.Column.ColumnName;
				this.columndef.Value = this.Column.Serialise();
			}
		}
		#endregion

		#region Properties

		public Connection Connection { get; set; }

		public MemberColumn Column { get; set; }
		#endregion
	}
}
