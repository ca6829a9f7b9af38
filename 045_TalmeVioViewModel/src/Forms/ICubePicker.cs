/*
 * Declares a form that is set up either from a list of connections plus a current one, or from a
 * single connection. canPickViews defaults to false in the first overload but must be passed in
 * the second. It exposes the selected connection and a CubePickerViewResult.
 */
using System.Collections.Generic;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.ViewModel.Connections;

namespace TalmeVio.ViewModel.Forms
{
	public interface ICubePicker : TalmeVio.ViewModel.Forms.IForm
	{
		void SetOlapContext(IEnumerable<TalmeVio.Data.Connection> conns, TalmeVio.Data.Connection conn, bool canPickViews = false);
		void SetOlapContext(TalmeVio.Data.Connection conn, bool canPickViews);

		TalmeVio.Data.Connection SelectedConnection { get; }
		CubePickerViewResult SelectedView { get; }
	}
}
