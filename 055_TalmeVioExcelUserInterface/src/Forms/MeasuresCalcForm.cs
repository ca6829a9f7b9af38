using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Builds a calculated measure from an item of a hierarchy through the measures calculation form
	/// (IMeasuresCalcForm); after OK the new selection is the hierarchy's first member selection.
	/// </summary>
	public class MeasuresCalcForm : IDisposable
	{
		private readonly Dimension _dimension;
		private readonly Connection _connection;
		private readonly WorkbookSet _workbookSet;
		private readonly SelectionItem _item;

		public MeasuresCalcForm(Dimension dimension, Connection connection, WorkbookSet workbookSet, SelectionItem item)
		{
			_dimension = dimension;
			_connection = connection;
			_workbookSet = workbookSet;
			_item = item;
		}

		public DialogResult ShowDialog(IWin32Window owner)
		{
			MemberSelection selection = null;
			bool? ok = FormExtensions.ShowDialog<IMeasuresCalcForm>(
				f => f.InitialiseWithSelectionItem(_dimension, _connection, _item),
				f => selection = f.NewMemberSelection,
				owner?.Handle ?? _workbookSet.Hwnd);
			if (ok != true || selection == null)
				return DialogResult.Cancel;
			_dimension.MemberSelections.Insert(0, selection);
			return DialogResult.OK;
		}

		public void Dispose()
		{
		}
	}
}
