using System;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;
using TalmeVio.ViewModel.ViewModels;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// One box of a SetFunctionRow: a set function with Edit (its editor) and Remove (its children take its place in
	/// the parent's list), or the base member set the functions start from (shown by its caption; its members are
	/// edited with the hierarchy's selections).
	/// </summary>
	public class SetFunctionItemControl : UserControl
	{
		private readonly SetFunction _function;
		private readonly Report _report;
		private readonly Dimension _dimension;
		private readonly Label _caption = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };

		/// <summary>Raised when a change affects every function of the hierarchy.</summary>
		public event EventHandler AllSetFunctionUpdated;
		/// <summary>Raised when this function was edited.</summary>
		public event EventHandler SetFunctionUpdated;
		/// <summary>Raised when this function was removed from its parent's list.</summary>
		public event EventHandler ParentSetFunctionUpdated;

		public SetFunctionItemControl(SetFunction function, WorkbookSet workbookSet, Connection connection, Report report, Dimension dimension)
			: this(report, dimension)
		{
			_function = function;
			_caption.Text = function.ToString();
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
			var edit = new Button { Text = TextResources.GetString("Edit"), AutoSize = true };
			var remove = new Button { Text = TextResources.GetString("Remove"), AutoSize = true };
			edit.Click += (s, e) => Edit();
			remove.Click += (s, e) => Remove();
			buttons.Controls.AddRange(new Control[] { remove, edit });
			Controls.Add(buttons);
		}

		public SetFunctionItemControl(MemberSet memberSet, WorkbookSet workbookSet, Workbook workbook, Connection connection, Report report, Dimension dimension)
			: this(report, dimension)
		{
			_caption.Text = memberSet.ToString();
		}

		private SetFunctionItemControl(Report report, Dimension dimension)
		{
			_report = report;
			_dimension = dimension;
			BorderStyle = BorderStyle.FixedSingle;
			Controls.Add(_caption);
		}

		private void Edit()
		{
			if (SetFunctionViewModel.ShowForm(_function, _dimension, _report))
			{
				_caption.Text = _function.ToString();
				SetFunctionUpdated?.Invoke(this, EventArgs.Empty);
			}
		}

		private void Remove()
		{
			var parent = _function.ParentSetFunctions;
			if (parent == null)
				return;
			int index = parent.IndexOf(_function);
			parent.RemoveAt(index);
			parent.InsertRange(index, _function.SetFunctions);
			ParentSetFunctionUpdated?.Invoke(this, EventArgs.Empty);
		}
	}
}
