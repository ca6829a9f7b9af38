/*
 * Declares a viewer form with a title, a numeric format string and a System.Data.DataTable, plus a
 * write-only Rowset as a second way to supply data.
 */
using System.Data;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDataTableViewer : TalmeVio.ViewModel.Forms.IForm
	{
		string WindowTitle { get; set; }

		string NumericFormatString { get; set; }

		System.Data.DataTable DataTable { get; set; }

		TalmeVio.Data.Access.Rowset Rowset { set; }
	}
}
