using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Resources;
using XL = Microsoft.Office.Interop.Excel;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;
using Worksheet = TalmeVio.Excel.Model.Worksheet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// A grid's Excel charts. For a new chart the user picks its chart type, how many series it plots and whether the
	/// grid's columns are the series; after OK the chart is built, empty, in a workbook of the form's own
	/// (SelectedChart, in GetWB()) for the caller to copy, and the caller closes that workbook with CloseWB. For a grid,
	/// the charts it has are listed and those removed leave the grid (and its sheet) after OK.
	/// </summary>
	public class GridChartForm : BaseForm
	{
		private static readonly XL.XlChartType[] ChartTypes =
		{
			XL.XlChartType.xlColumnClustered, XL.XlChartType.xlBarClustered, XL.XlChartType.xlLine, XL.XlChartType.xlPie,
			XL.XlChartType.xlArea, XL.XlChartType.xlXYScatter, XL.XlChartType.xlDoughnut,
		};

		private readonly WorkbookSet _workbookSet;
		private readonly GridChart _chart;
		private readonly Grid _grid;
		private readonly Worksheet _worksheet;
		private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill };
		private readonly NumericUpDown _maxSeries = new NumericUpDown { Minimum = 1, Maximum = 255, Value = 10 };
		private readonly CheckBox _columnsAsSeries = new CheckBox { Text = TextResources.GetString("PlotColumnsAsSeries"), AutoSize = true };
		private XL.Workbook _book;

		/// <summary>A new chart of the grid, set up in chart.</summary>
		public GridChartForm(WorkbookSet workbookSet, Connection connection, GridChart chart, Worksheet worksheet)
			: this(workbookSet, worksheet, TextResources.GetString("GridChart"))
		{
			_chart = chart;
			_list.Items.AddRange(ChartTypes.Cast<object>().ToArray());
			_list.SelectedIndex = 0;
			_maxSeries.Value = System.Math.Max(1, System.Math.Min(255, chart.MaxSeries > 0 ? chart.MaxSeries : 10));
			_columnsAsSeries.Checked = chart.PlotColumnsAsSeries;
			var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
			options.Controls.Add(new Label { Text = TextResources.GetString("MaxSeries"), AutoSize = true });
			options.Controls.Add(_maxSeries);
			options.Controls.Add(_columnsAsSeries);
			Controls.Add(options);
		}

		/// <summary>The charts of a grid.</summary>
		public GridChartForm(WorkbookSet workbookSet, Grid grid, Worksheet worksheet)
			: this(workbookSet, worksheet, TextResources.GetString("ManageGridCharts"))
		{
			_grid = grid;
			_list.Items.AddRange(grid.Charts.Cast<object>().ToArray());
			var remove = new Button { Text = TextResources.GetString("Remove") };
			remove.Click += (s, e) => _list.Items.Remove(_list.SelectedItem);
			var options = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 32 };
			options.Controls.Add(remove);
			Controls.Add(options);
		}

		private GridChartForm(WorkbookSet workbookSet, Worksheet worksheet, string title)
		{
			_workbookSet = workbookSet;
			_worksheet = worksheet;
			Text = title;
			ClientSize = new Size(360, 280);
			var ok = new Button { Text = TextResources.GetString("OK") };
			ok.Click += (s, e) => { Accept(); DialogResult = DialogResult.OK; };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			CancelButton = cancel;
			Controls.Add(_list);
			Controls.Add(buttons);
		}

		/// <summary>The chart built for a new grid chart (null until OK).</summary>
		public XL.ChartObject SelectedChart { get; private set; }

		public XL.Workbook GetWB() => _book;

		public void CloseWB()
		{
			_book?.Close(false);
			_book = null;
		}

		private void Accept()
		{
			if (_chart != null)
			{
				_chart.MaxSeries = (int)_maxSeries.Value;
				_chart.PlotColumnsAsSeries = _columnsAsSeries.Checked;
				_book = _workbookSet.Application.Workbooks.Add();
				dynamic sheet = _book.Worksheets[1];
				SelectedChart = sheet.ChartObjects().Add(0, 0, 360, 216);
				SelectedChart.Chart.ChartType = (XL.XlChartType)_list.SelectedItem;
				return;
			}

			// The charts no longer listed leave the grid, with the Excel chart of the same name.
			foreach (GridChart chart in _grid.Charts.Where(c => !_list.Items.Contains(c)).ToList())
			{
				_grid.Charts.Remove(chart);
				foreach (dynamic chartObject in _worksheet.ExcelWorksheet.ChartObjects())
				{
					if (chartObject.Name == chart.ChartName)
					{
						chartObject.Delete();
						break;
					}
				}
			}
		}
	}
}
