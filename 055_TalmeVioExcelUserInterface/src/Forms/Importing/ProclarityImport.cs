using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Controller;
using TalmeVio.Controller.Import;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Import.Proclarity;
using TalmeVio.Resources;
using TalmeVio.View;
using SmallMultipleChart = TalmeVio.Excel.Model.SmallMultipleChart;
using Workbook = TalmeVio.Excel.Model.Workbook;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms.Importing
{
	/// <summary>
	/// Imports the pages of a briefing book (read by ImportProclarityController) into the workbook: each page ticked
	/// gets a sheet holding its views as grids, treemaps or small multiples (the view's default type) and a slicer
	/// per page slicer. Grids are added to the sheets here; the slicers, treemaps and small multiples are handed to
	/// the caller with the cell each goes at, since their controls are made by the add-in.
	/// </summary>
	public class ProclarityImport : BaseForm
	{
		/// <summary>Rows left for each view on a page's sheet.</summary>
		private const int ViewRows = 30;

		private readonly WorkbookSet _workbookSet;
		private readonly Workbook _workbook;
		private readonly TextBox _file = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
		private readonly CheckedListBox _pages = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, DisplayMember = nameof(Page.Caption) };
		private ImportProclarityController _controller;

		public ProclarityImport(WorkbookSet workbookSet, Workbook workbook)
		{
			_workbookSet = workbookSet;
			_workbook = workbook;
			Text = TextResources.GetString("ImportProclarity");
			ClientSize = new Size(420, 320);
			var browse = new Button { Text = "...", Dock = DockStyle.Right, Width = 32 };
			browse.Click += (s, e) => Browse();
			var filePanel = new Panel { Dock = DockStyle.Top, Height = 24 };
			filePanel.Controls.Add(_file);
			filePanel.Controls.Add(browse);
			var ok = new Button { Text = TextResources.GetString("OK") };
			ok.Click += (s, e) => { Import(); DialogResult = DialogResult.OK; };
			var cancel = new Button { Text = TextResources.GetString("Cancel"), DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 32 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			CancelButton = cancel;
			Controls.Add(_pages);
			Controls.Add(filePanel);
			Controls.Add(buttons);
		}

		public Dictionary<TalmeVio.Model.Range, DimensionSlicer> SlicersAdded { get; } = new Dictionary<TalmeVio.Model.Range, DimensionSlicer>();

		public Dictionary<TalmeVio.Model.Range, Treemap> TreeMapsAdded { get; } = new Dictionary<TalmeVio.Model.Range, Treemap>();

		public Dictionary<TalmeVio.Model.Range, SmallMultipleChart> SmallMultsAdded { get; } = new Dictionary<TalmeVio.Model.Range, SmallMultipleChart>();

		/// <summary>Reads the briefing book chosen and lists its pages, all ticked.</summary>
		private void Browse()
		{
			using (var dlg = new OpenFileDialog { Filter = "Briefing books (*.bbk;*.xml)|*.bbk;*.xml|All files (*.*)|*.*" })
			{
				if (dlg.ShowDialog(this) != DialogResult.OK)
				{
					return;
				}
				_file.Text = dlg.FileName;
				_controller = new ImportProclarityController(dlg.FileName, _workbook);
				_pages.Items.Clear();
				foreach (Page page in _controller.BriefingBook.Pages.OrderBy(p => p.PageNumber))
				{
					_pages.Items.Add(page, true);
				}
			}
		}

		private void Import()
		{
			if (_controller == null)
			{
				return;
			}
			var dataEngine = _workbookSet.DataEngine;
			foreach (Page page in _pages.CheckedItems)
			{
				Connection conn = _controller.AddConnection(page);
				if (conn == null)
				{
					continue;
				}
				page.RunPostFixes(dataEngine, conn);
				var sheet = _workbook.CreateSheet(page.Caption);

				// The page's slicers go along the first row, one hierarchy each.
				int column = 0;
				foreach (string hierarchy in page.Slicers)
				{
					Report slicerReport = dataEngine.BuildReport(conn, false);
					if (!slicerReport.TryFindDimension(hierarchy, out Dimension dim))
					{
						continue;
					}
					foreach (var axis in new[] { Axes.Rows, Axes.Columns, Axes.Filters })
					{
						slicerReport.Axes[axis].Dimensions.ToList().ForEach(d => d.Move(Axes.Unused));
					}
					dim.Move(Axes.Columns);
					SlicersAdded.Add(sheet.Cells[0, column], new DimensionSlicer(slicerReport, DimensionSlicer.DimensionSlicerType.ComboTree));
					column += 2;
				}

				// Each view below, by its default type; views of other types are left out.
				int row = 2;
				foreach (TalmeVio.Model.Import.Proclarity.View view in page.Views)
				{
					if (view.ReportIndex < 0 || view.ReportIndex >= page.Reports.Count)
					{
						continue;
					}
					Report report = page.Reports[view.ReportIndex];
					report.Connection = conn;
					switch (view.DefaultType)
					{
						case "Grid":
							sheet.Grids.Add(new Grid { Report = report, Position = new Point(0, row) });
							break;
						case "TreeMap":
							var tree = new Treemap { DataSourceType = DataSourceTypes.Cube, Report = report };
							new TreemapController(dataEngine, _workbook, tree).SetupDefaultAppearance(ChartBuilder.AltColorGradients[0]);
							TreeMapsAdded.Add(sheet.Cells[row, 0], tree);
							break;
						case "SmallMultiple":
							SmallMultsAdded.Add(sheet.Cells[row, 0], new SmallMultipleChart { Report = report });
							break;
						default:
							continue;
					}
					row += ViewRows;
				}
			}
		}
	}
}
