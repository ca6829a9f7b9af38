using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Excel.UserInterface.Controls;
using TalmeVio.Model;
using TalmeVio.Resources;
using Range = TalmeVio.Excel.Model.Range;
using Workbook = TalmeVio.Excel.Model.Workbook;
using Padding = System.Windows.Forms.Padding;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms.IncellCharts
{
	/// <summary>
	/// Sets up an in-cell chart: its type, the data it charts (in columns or rows), where it is drawn, and its
	/// settings through the in-cell chart designer. A new chart starts on the selection and the active cell; an
	/// existing chart, or the spark formula of a cell, is edited. The result is InCellChartObject after OK (an
	/// existing chart is changed in place).
	/// </summary>
	public class IncellChartForm : BaseForm
	{
		private readonly WorkbookSet _workbookSet;
		private readonly InCellChart _chart;
		private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
		private readonly ExcelRangePicker _dataSource = new ExcelRangePicker { Width = 200 };
		private readonly CheckBox _dataInColumns = new CheckBox { Text = TextResources.GetString("DataInColumns"), AutoSize = true };
		private readonly ExcelRangePicker _destination = new ExcelRangePicker { Width = 200 };
		private System.Collections.Generic.List<string> _parameters;

		public IncellChartForm(WorkbookSet workbookSet, Workbook workbook)
			: this(workbookSet, workbook, MicroChartTypes.Line)
		{
		}

		/// <summary>A new chart of the type given on the selected data, drawn at the active cell.</summary>
		public IncellChartForm(WorkbookSet workbookSet, Workbook workbook, MicroChartTypes chartType)
			: this(workbookSet, new InCellChart(workbookSet.SelectedRange, workbookSet.ActiveCell) { ChartType = chartType, AxisRange = workbookSet.ActiveCell })
		{
		}

		/// <summary>An existing chart of the workbook.</summary>
		public IncellChartForm(WorkbookSet workbookSet, Workbook workbook, InCellChart chart)
			: this(workbookSet, chart)
		{
		}

		/// <summary>
		/// The chart of a cell's spark formula: its arguments are the data address, the orientation ("0" when the data
		/// runs in columns), the destination address and the chart's own settings.
		/// </summary>
		public IncellChartForm(WorkbookSet workbookSet, Workbook workbook, Range cell)
			: this(workbookSet, new InCellChart { AxisRange = cell })
		{
			if (new FormulaController(workbookSet.DataEngine, workbook).IsInCellChart(cell, out MicroChartTypes type, out string function))
			{
				string[] args = workbook.QueryEngine.SpreadsheetCommon.ParseFormulaArguments(InCellChartFormulaeConvertor.ConvertFormulaXL3ToMC(cell.Formula, CultureInfo.InvariantCulture), function);
				_type.SelectedItem = type;
				if (args.Length > 0) _dataSource.SetSelection(args[0]);
				if (args.Length > 1) _dataInColumns.Checked = args[1] == "0";
				if (args.Length > 2) _destination.SetSelection(args[2]);
				_parameters = args.Skip(3).ToList();
			}
		}

		private IncellChartForm(WorkbookSet workbookSet, InCellChart chart)
		{
			_workbookSet = workbookSet;
			_chart = chart;
			_parameters = chart.Parameters.ToList();
			Text = TextResources.GetString("IncellCharts");
			ClientSize = new Size(440, 200);
			_type.Items.AddRange(System.Enum.GetValues(typeof(MicroChartTypes)).Cast<object>().Where(t => (MicroChartTypes)t != MicroChartTypes.None).ToArray());
			_type.SelectedItem = chart.ChartType == MicroChartTypes.None ? MicroChartTypes.Line : chart.ChartType;
			_dataSource.InitExcelRangePicker(workbookSet, true);
			_destination.InitExcelRangePicker(workbookSet, true);
			if (chart.DataSource != null) _dataSource.SetSelection(chart.DataSource);
			if (chart.Destination != null) _destination.SetSelection(chart.Destination);
			_dataInColumns.Checked = chart.DataInColumns;

			var format = new Button { Text = TextResources.GetString("Format"), AutoSize = true };
			format.Click += (s, e) => FormatChart();
			var rows = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
			rows.Controls.Add(new Label { Text = TextResources.GetString("ChartType"), AutoSize = true });
			rows.Controls.Add(_type);
			rows.Controls.Add(new Label { Text = TextResources.GetString("DataSource"), AutoSize = true });
			rows.Controls.Add(_dataSource);
			rows.Controls.Add(new Label());
			rows.Controls.Add(_dataInColumns);
			rows.Controls.Add(new Label { Text = TextResources.GetString("Destination"), AutoSize = true });
			rows.Controls.Add(_destination);
			var ok = new Button { Text = TextResources.GetString("OK") };
			ok.Click += (s, e) => Accept();
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok, format });
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.Add(rows);
			Controls.Add(buttons);
		}

		/// <summary>Set when the chart is written as a spark chart formula rather than kept as a chart object.</summary>
		public bool ForFormula { get; set; }

		public InCellChart InCellChartObject => _chart;

		private MicroChartTypes ChartType => (MicroChartTypes)_type.SelectedItem;

		/// <summary>The chart's settings (colours, markers, axes…) in the in-cell chart designer.</summary>
		private void FormatChart()
		{
			using (var designer = new InCellChartDesigner(_workbookSet))
			{
				designer.Init(ChartType, _parameters, false);
				if (designer.ShowDialog(this) == DialogResult.OK)
				{
					_parameters = designer.ParametersWithoutFirstThree.ToList();
				}
			}
		}

		/// <summary>Both ranges are needed; the chart takes the choices and the form closes with OK.</summary>
		private void Accept()
		{
			if (_dataSource.SelectionRange == null || _destination.SelectionRange == null)
			{
				MessageBox.Show(TextResources.GetString("PleaseSelectARange"));
				return;
			}
			_chart.ChartType = ChartType;
			_chart.DataSource = _dataSource.SelectionRange;
			_chart.Destination = _destination.SelectionRange;
			_chart.DataInColumns = _dataInColumns.Checked;
			_chart.Parameters.Clear();
			_chart.Parameters.AddRange(_parameters);
			DialogResult = DialogResult.OK;
		}
	}
}
