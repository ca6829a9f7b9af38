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

		/// <summary>
		/// A new calculation on the hierarchy, with no item to start from; after OK it is read from
		/// Hierarchy, Mdx, Caption and FormatString.
		/// </summary>
		public MeasuresCalcForm(string hierarchy, Connection connection, WorkbookSet workbookSet)
			: this(workbookSet.DataEngine.InitDimension(connection, hierarchy), connection, workbookSet, null)
		{
		}

		/// <summary>The hierarchy of the calculation made (set after OK).</summary>
		public string Hierarchy { get; private set; }

		/// <summary>The MDX of the calculation made; null when the new selection is no calculation.</summary>
		public string Mdx { get; private set; }

		/// <summary>The caption of the calculation made.</summary>
		public string Caption { get; private set; }

		/// <summary>The format string of the calculation made; the calculations carry none, so null.</summary>
		public string FormatString { get; private set; }

		public DialogResult ShowDialog(IWin32Window owner = null)
		{
			MemberSelection selection = null;
			bool? ok = FormExtensions.ShowDialog<IMeasuresCalcForm>(
				f => f.InitialiseWithSelectionItem(_dimension, _connection, _item),
				f => selection = f.NewMemberSelection,
				owner?.Handle ?? _workbookSet.Hwnd);
			if (ok != true || selection == null)
				return DialogResult.Cancel;
			_dimension.MemberSelections.Insert(0, selection);
			Hierarchy = _dimension.UniqueName;
			if (selection.Item is CalculatedMember calc)
			{
				Mdx = _workbookSet.DataEngine.GetCommandText(_connection, calc);
				Caption = calc.Caption;
			}
			return DialogResult.OK;
		}

		public void Dispose()
		{
		}
	}
}
