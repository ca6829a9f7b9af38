/*
 * Declares a form that is set up from a list of all connections and a table.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IDataMashupQueryPicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetupForm(List<IConnection> allconns, Table tbl);
	}
}
