using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Serilog;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
	public partial class ScriptSerialiser : ScriptSerialiserBase
	{
		/// <summary>
		/// Kind of table column recorded when a report is saved.
		/// </summary>
		private enum TableColumnType
		{
			Standard,
			Calculated,
			Pivoted
		}

		/// <summary>
		/// Query kind stored with saved reports; Unknown is -1 so it stays outside the 0-based
		/// range taken by Sql, Mdx and Dax.
		/// </summary>
		private enum TableQueryType
		{
			Unknown = -1, // View could be unknown due to permissions so don't break serialisation - at least at the point of this enum being added, where clients already have stored spreadsheets
			Sql,
			Mdx,
			Dax,
		}
	}
}
