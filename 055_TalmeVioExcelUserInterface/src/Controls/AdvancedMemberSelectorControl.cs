using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// The advanced (set function) selection of an axis or a dimension: a SetFunctionRow over the
	/// owner's SetFunctions, filling the control.
	/// </summary>
	public class AdvancedMemberSelectorControl : UserControl
	{
		private SetFunctionRow _row;

		/// <summary>True once InitSetFunctionControl has run.</summary>
		public bool Initialised { get; set; }

		/// <summary>Raised when any set function of the row changes.</summary>
		public event EventHandler SetFunctionsUpdated;

		/// <summary>Edits the axis's set functions.</summary>
		public void InitSetFunctionControl(Axis axis, WorkbookSet workbookSet, Workbook workbook, Connection connection, Report report)
		{
			Init(new SetFunctionRow(axis.SetFunctions, true, workbookSet, workbook, connection, report, null));
		}

		/// <summary>Edits the dimension's set functions.</summary>
		public void InitSetFunctionControl(Dimension dimension, WorkbookSet workbookSet, Workbook workbook, Connection connection, Report report)
		{
			Init(new SetFunctionRow(dimension.SetFunctions, true, workbookSet, workbook, connection, report, dimension));
		}

		private void Init(SetFunctionRow row)
		{
			if (_row != null)
			{
				Controls.Remove(_row);
				_row.Dispose();
			}
			_row = row;
			_row.Dock = DockStyle.Fill;
			_row.AllSetFunctionsUpdated += (s, e) => SetFunctionsUpdated?.Invoke(this, EventArgs.Empty);
			Controls.Add(_row);
			Initialised = true;
		}
	}
}
