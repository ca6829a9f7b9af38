/*
 * Implements an Excel worksheet function that changes one property of a named object in the
 * calling workbook and returns the resulting message to the cell. It reads the caller's workbook,
 * sheet and formula, and collects up to 100 optional arguments with trailing nulls trimmed. A
 * SetPropertyController then does the work; its change events are wired to handlers that apply the
 * change through Excel interop or the workbook's embedded controls (charts, axes, shapes, slicers,
 * viewports, Power BI views). Every handler shares the captured book and worksheetname. If the
 * result names an argument to reset, a FormulaAction aimed at that argument's cell is queued on
 * the workbook.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using GemBox.Presentation;
using Google.Apis.Requests;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data.Client;
using TalmeVio.Excel.Controller;
using TalmeVio.Excel.Extensions;
using TalmeVio.Excel.Licensing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.Model.SpreadsheetCharts;
using TalmeVio.Excel.Publication.Advanced;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Controls.Excel;
using TalmeVio.Excel.UserInterface.Wpf.Controls;
using TalmeVio.Excel.UserInterface.Wpf.Controls.Excel;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.Charting;
using TalmeVio.Model.Shapes;
using TalmeVio.Model.SpreadsheetCharts;
using TalmeVio.Resources;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.WebServiceClient;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;
using PictureLinkController = TalmeVio.Excel.Controller.PictureLinkController;

namespace TalmeVio.Excel.Addin
{
	public static partial class Functions
	{
		/// <summary>
		/// IsMacroType registers the function with Excel-DNA as macro-sheet equivalent, which
		/// allows caller and formula lookups that plain worksheet functions cannot make.
		/// IsExceptionSafe tells Excel-DNA not to add its own exception wrapper, so the try/catch
		/// below is what turns failures into a cell value.
		/// </summary>
		[ExcelFunction(Description = "Updates an object in the workbook.", Category = "DorriliaXL", IsExceptionSafe = true, IsMacroType = true)]
		public static Object XL3SetProperty([ExcelArgument(Description = "Object Type", Name = "ObjectType")] String ObjectType, [ExcelArgument(Description = "Object Name", Name = "ObjectName")] String ObjectID, [ExcelArgument(Description = "Property Name", Name = "Property")] String Property,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 0 (optional)")] Object param0, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 1 (optional)")] Object param1, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 2 (optional)")] Object param2, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 3 (optional)")] Object param3,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 4 (optional)")] Object param4, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 5 (optional)")] Object param5, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 6 (optional)")] Object param6, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 7 (optional)")] Object param7,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 8 (optional)")] Object param8, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 9 (optional)")] Object param9, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 10 (optional)")] Object param10, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 11 (optional)")] Object param11,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 12 (optional)")] Object param12, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 13 (optional)")] Object param13, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 14 (optional)")] Object param14, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 15 (optional)")] Object param15,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 16 (optional)")] Object param16, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 17 (optional)")] Object param17, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 18 (optional)")] Object param18, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 19 (optional)")] Object param19,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 20 (optional)")] Object param20, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 21 (optional)")] Object param21, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 22 (optional)")] Object param22, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 23 (optional)")] Object param23,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 24 (optional)")] Object param24, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 25 (optional)")] Object param25, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 26 (optional)")] Object param26, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 27 (optional)")] Object param27,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 28 (optional)")] Object param28, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 29 (optional)")] Object param29, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 30 (optional)")] Object param30, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 31 (optional)")] Object param31,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 32 (optional)")] Object param32, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 33 (optional)")] Object param33, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 34 (optional)")] Object param34, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 35 (optional)")] Object param35,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 36 (optional)")] Object param36, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 37 (optional)")] Object param37, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 38 (optional)")] Object param38, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 39 (optional)")] Object param39,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 40 (optional)")] Object param40, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 41 (optional)")] Object param41, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 42 (optional)")] Object param42, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 43 (optional)")] Object param43,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 44 (optional)")] Object param44, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 45 (optional)")] Object param45, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 46 (optional)")] Object param46, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 47 (optional)")] Object param47,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 48 (optional)")] Object param48, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 49 (optional)")] Object param49, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 50 (optional)")] Object param50, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 51 (optional)")] Object param51,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 52 (optional)")] Object param52, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 53 (optional)")] Object param53, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 54 (optional)")] Object param54, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 55 (optional)")] Object param55,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 56 (optional)")] Object param56, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 57 (optional)")] Object param57, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 58 (optional)")] Object param58, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 59 (optional)")] Object param59,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 60 (optional)")] Object param60, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 61 (optional)")] Object param61, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 62 (optional)")] Object param62, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 63 (optional)")] Object param63,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 64 (optional)")] Object param64, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 65 (optional)")] Object param65, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 66 (optional)")] Object param66, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 67 (optional)")] Object param67,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 68 (optional)")] Object param68, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 69 (optional)")] Object param69, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 70 (optional)")] Object param70, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 71 (optional)")] Object param71,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 72 (optional)")] Object param72, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 73 (optional)")] Object param73, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 74 (optional)")] Object param74, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 75 (optional)")] Object param75,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 76 (optional)")] Object param76, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 77 (optional)")] Object param77, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 78 (optional)")] Object param78, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 79 (optional)")] Object param79,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 80 (optional)")] Object param80, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 81 (optional)")] Object param81, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 82 (optional)")] Object param82, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 83 (optional)")] Object param83,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 84 (optional)")] Object param84, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 85 (optional)")] Object param85, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 86 (optional)")] Object param86, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 87 (optional)")] Object param87,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 88 (optional)")] Object param88, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 89 (optional)")] Object param89, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 90 (optional)")] Object param90, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 91 (optional)")] Object param91,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 92 (optional)")] Object param92, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 93 (optional)")] Object param93, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 94 (optional)")] Object param94, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 95 (optional)")] Object param95,
			[Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 96 (optional)")] Object param96, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 97 (optional)")] Object param97, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 98 (optional)")] Object param98, [Optional][ExcelArgument(Description = "Arg Value", Name = "Arg 99 (optional)")] Object param99)
		{
			// Any exception, including those thrown by the event handlers below if the controller
			// lets them through, ends in the catch at the bottom rather than escaping to Excel.
			try
			{
				// Get worksheet, workbook and address
				string worksheetname;
				ExcelReference caller;
				string workbookName;
				string formula;
				// formula is the caller cell's formula text; it is needed at the end to find which
				// cell feeds a given argument so that cell can be reset.
				GetCallerInfo(out caller, out workbookName, out worksheetname, out formula);
				var book = GetWorkbook(workbookName);
				if (book == null)
				{
					// An unrecognised workbook is not processed further; the caller's column and
					// row are passed so the unknown-book case can be reported against that cell.
					return HandleBookIsUnknown(workbookName, worksheetname, caller.ColumnFirst, caller.RowFirst);
				}
				// While the workbook's in-cell chart insertions are running, the function makes no
				// change and returns null to the cell.
				if (book.InCellChartFormulae.InsertionsExecuting)
				{
					return null;
				}


				// Each of the 100 optional arguments is normalised and placed in its own slot, so
				// list index n always matches "Arg n" in the formula. That position is what
				// ResetArgIndex refers to later.
				var list = new List<Object>();
				list.Add(GetOptionalObjectParm(param0));
				list.Add(GetOptionalObjectParm(param1));
				list.Add(GetOptionalObjectParm(param2));
				list.Add(GetOptionalObjectParm(param3));
				list.Add(GetOptionalObjectParm(param4));
				list.Add(GetOptionalObjectParm(param5));
				list.Add(GetOptionalObjectParm(param6));
				list.Add(GetOptionalObjectParm(param7));
				list.Add(GetOptionalObjectParm(param8));
				list.Add(GetOptionalObjectParm(param9));
				list.Add(GetOptionalObjectParm(param10));
				list.Add(GetOptionalObjectParm(param11));
				list.Add(GetOptionalObjectParm(param12));
				list.Add(GetOptionalObjectParm(param13));
				list.Add(GetOptionalObjectParm(param14));
				list.Add(GetOptionalObjectParm(param15));
				list.Add(GetOptionalObjectParm(param16));
				list.Add(GetOptionalObjectParm(param17));
				list.Add(GetOptionalObjectParm(param18));
				list.Add(GetOptionalObjectParm(param19));
				list.Add(GetOptionalObjectParm(param20));
				list.Add(GetOptionalObjectParm(param21));
				list.Add(GetOptionalObjectParm(param22));
				list.Add(GetOptionalObjectParm(param23));
				list.Add(GetOptionalObjectParm(param24));
				list.Add(GetOptionalObjectParm(param25));
				list.Add(GetOptionalObjectParm(param26));
				list.Add(GetOptionalObjectParm(param27));
				list.Add(GetOptionalObjectParm(param28));
				list.Add(GetOptionalObjectParm(param29));
				list.Add(GetOptionalObjectParm(param30));
				list.Add(GetOptionalObjectParm(param31));
				list.Add(GetOptionalObjectParm(param32));
				list.Add(GetOptionalObjectParm(param33));
				list.Add(GetOptionalObjectParm(param34));
				list.Add(GetOptionalObjectParm(param35));
				list.Add(GetOptionalObjectParm(param36));
				list.Add(GetOptionalObjectParm(param37));
				list.Add(GetOptionalObjectParm(param38));
				list.Add(GetOptionalObjectParm(param39));
				list.Add(GetOptionalObjectParm(param40));
				list.Add(GetOptionalObjectParm(param41));
				list.Add(GetOptionalObjectParm(param42));
				list.Add(GetOptionalObjectParm(param43));
				list.Add(GetOptionalObjectParm(param44));
				list.Add(GetOptionalObjectParm(param45));
				list.Add(GetOptionalObjectParm(param46));
				list.Add(GetOptionalObjectParm(param47));
				list.Add(GetOptionalObjectParm(param48));
				list.Add(GetOptionalObjectParm(param49));
				list.Add(GetOptionalObjectParm(param50));
				list.Add(GetOptionalObjectParm(param51));
				list.Add(GetOptionalObjectParm(param52));
				list.Add(GetOptionalObjectParm(param53));
				list.Add(GetOptionalObjectParm(param54));
				list.Add(GetOptionalObjectParm(param55));
				list.Add(GetOptionalObjectParm(param56));
				list.Add(GetOptionalObjectParm(param57));
				list.Add(GetOptionalObjectParm(param58));
				list.Add(GetOptionalObjectParm(param59));
				list.Add(GetOptionalObjectParm(param60));
				list.Add(GetOptionalObjectParm(param61));
				list.Add(GetOptionalObjectParm(param62));
				list.Add(GetOptionalObjectParm(param63));
				list.Add(GetOptionalObjectParm(param64));
				list.Add(GetOptionalObjectParm(param65));
				list.Add(GetOptionalObjectParm(param66));
				list.Add(GetOptionalObjectParm(param67));
				list.Add(GetOptionalObjectParm(param68));
				list.Add(GetOptionalObjectParm(param69));
				list.Add(GetOptionalObjectParm(param70));
				list.Add(GetOptionalObjectParm(param71));
				list.Add(GetOptionalObjectParm(param72));
				list.Add(GetOptionalObjectParm(param73));
				list.Add(GetOptionalObjectParm(param74));
				list.Add(GetOptionalObjectParm(param75));
				list.Add(GetOptionalObjectParm(param76));
				list.Add(GetOptionalObjectParm(param77));
				list.Add(GetOptionalObjectParm(param78));
				list.Add(GetOptionalObjectParm(param79));
				list.Add(GetOptionalObjectParm(param80));
				list.Add(GetOptionalObjectParm(param81));
				list.Add(GetOptionalObjectParm(param82));
				list.Add(GetOptionalObjectParm(param83));
				list.Add(GetOptionalObjectParm(param84));
				list.Add(GetOptionalObjectParm(param85));
				list.Add(GetOptionalObjectParm(param86));
				list.Add(GetOptionalObjectParm(param87));
				list.Add(GetOptionalObjectParm(param88));
				list.Add(GetOptionalObjectParm(param89));
				list.Add(GetOptionalObjectParm(param90));
				list.Add(GetOptionalObjectParm(param91));
				list.Add(GetOptionalObjectParm(param92));
				list.Add(GetOptionalObjectParm(param93));
				list.Add(GetOptionalObjectParm(param94));
				list.Add(GetOptionalObjectParm(param95));
				list.Add(GetOptionalObjectParm(param96));
				list.Add(GetOptionalObjectParm(param97));
				list.Add(GetOptionalObjectParm(param98));
				list.Add(GetOptionalObjectParm(param99));

				//Remove trailing nulls
				int lastIndex = 0;
				// Scans from the end for the highest slot that is not null; nulls before that slot
				// are kept so argument positions do not shift.
				for (var n = list.Count - 1; n >= 0; n--)
				{
					if (list[n] != null)
					{
						// lastIndex now holds the position of the last supplied argument, e.g. 2
						// when the user filled Arg 0 to Arg 2.
						lastIndex = n;
						break;
					}
				}
				// Removes everything after the last non-null slot. With lastIndex = 2 and 100 items this
				// removes 97, leaving 3.
				list.RemoveRange(lastIndex + 1, list.Count - lastIndex - 1);

				// The controller receives the workbook set's data engine and this book. Each
				// handler below must be attached before SetProperty is called, or events raised
				// during that call would find no subscriber.
				var setprop = new SetPropertyController(WorkbookSet.DataEngine, book);
				// Looks up the dashboard by the event's Guid in this book. An unknown dashboard is
				// ignored, and only a change to "target" triggers a redraw.
				setprop.DashboardPropertyChange += (sender, e) =>
				{
					var dashboard = ExcelDashboardHelper.GetDashboard(e.Guid, book);
					if (dashboard == null)
						return;
					if (e.Property == "target")
						dashboard.RedrawDashboard();
					return;
				};
				// Applies chart-level changes through Excel interop on a chart found by name on
				// the calling sheet; an unknown chart name throws.
				setprop.ChartPropertyChange += (sender, e) =>
				{
					var chart = FindChart(book, worksheetname, e.ObjectName);
					if (chart == null)
						throw new System.ArgumentException("Invalid Chart Name");
					switch (e.Property)
					{
						// Setting visibility on the ChartObject that contains the chart shows or
						// hides the whole embedded chart, not just the plot.
						case "visible":
							(chart.Parent as ChartObject).Visible = (bool)e.Value;
							break;
						// e.Value carries a zero-based series index in v[0] and a System.Drawing
						// colour in v[1]; ToOle converts the colour to the integer form Excel's
						// RGB property expects.
						case "seriesfillcolor": {
							var v = (Object[])e.Value;
							// Excel's SeriesCollection is one-based, hence the +1: series index 0
							// in the event selects series 1.
							var series = chart.SeriesCollection(((int)v[0] + 1));
							series.Format.Fill.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle((DrawingColor)v[1]);
							break;
						}
						case "seriesbordercolor": {
							var v = (Object[])e.Value;
							var series = chart.SeriesCollection(((int)v[0] + 1));
							series.Border.Color = System.Drawing.ColorTranslator.ToOle((DrawingColor)v[1]);
							break;
						}
						// v[1] is a cell address on the calling sheet whose values become the
						// point labels of series v[0], in order.
						case "seriesdatalabels": {
							var v = (Object[])e.Value;
							var series = chart.SeriesCollection(((int)v[0] + 1));
							// The range is read from the book model on the caller's sheet, not
							// from the chart's own data.
							var range = book.Worksheets[worksheetname].Cells[(string)v[1]];
							int index = 1;
							// Points are also one-based. With a 3-cell range and 5 points, points
							// 1 to 3 get the cell text and the loop below clears points 4 and 5;
							// with 6 cells and 5 points the sixth cell is skipped by the break.
							foreach (TalmeVio.Model.Range element in range)
							{
								if (index > series.Points.Count)
									break;
								// A point with no data label is skipped, but index still advances
								// so later cells stay paired with later points. A null cell value
								// becomes an empty label.
								if (series.Points[index].DataLabel != null)
									series.Points[index].DataLabel.Text = element.Value?.ToString() ?? "";
								index++;
							}
							// Clears the labels of any points left over after the range ran out,
							// so stale text from an earlier call does not remain.
							while (index <= series.Points.Count)
							{
								if (series.Points[index].DataLabel != null)
									series.Points[index].DataLabel.Text = "";
								index++;
							}
							break;
						}
						// Property names other than these three are ignored by this handler.
						default:
							return;
					}
				};
				// Unlike the other handlers, this one returns data: it resolves the interop axis
				// and hands a wrapper back to the controller through e.Axis.
				setprop.ChartAxisChange += (sender, e) =>
				{
					var chart = FindChart(book, worksheetname, e.ObjectName);
					if (chart == null)
						throw new System.ArgumentException("Invalid Chart Name");
					// X and Y map to category and value axes on the primary group, X2 and Y2 to
					// the same types on the secondary group; any other name falls back to the
					// primary value axis.
					ExcelInterop.XlAxisType axistype;
					ExcelInterop.XlAxisGroup axisgrp;
					switch (e.AxisName)
					{
						case AxisName.X:
							axistype = ExcelInterop.XlAxisType.xlCategory;
							axisgrp = ExcelInterop.XlAxisGroup.xlPrimary;
							break;
						case AxisName.Y:
							axistype = ExcelInterop.XlAxisType.xlValue;
							axisgrp = ExcelInterop.XlAxisGroup.xlPrimary;
							break;
						case AxisName.X2:
							axistype = ExcelInterop.XlAxisType.xlCategory;
							axisgrp = ExcelInterop.XlAxisGroup.xlSecondary;
							break;
						case AxisName.Y2:
							axistype = ExcelInterop.XlAxisType.xlValue;
							axisgrp = ExcelInterop.XlAxisGroup.xlSecondary;
							break;
						default:
							axistype = ExcelInterop.XlAxisType.xlValue;
							axisgrp = ExcelInterop.XlAxisGroup.xlPrimary;
							break;
					}
					// Excel's Axes takes type and group together; asking for a secondary axis the
					// chart does not have makes the interop call fail, which surfaces through the
					// outer catch.
					e.Axis = new Excel.Model.SpreadsheetCharts.Axis((ExcelInterop.Axis)chart.Axes(axistype, axisgrp));
				};
				// Finds the slicer control by Guid and tells it that its enabled state changed; if
				// no control is found, nothing happens.
				setprop.DimensionSlicerEnabledChange += (sender, e) =>
				{
					var ctrl = DimensionSlicerView.GetSlicer(book, e.Slicer.Guid);
					ctrl?.EnabledChanged();
				};
				setprop.FloatingObjectVisibleChange += (sender, e) =>
				{
					// Only floating objects that carry a Guid can be matched to an embedded
					// control; others are ignored.
					if (e.FloatingObject is not IGuidObject guidObj)
						return;
					//Get IWPFContainer with matching identity
					var container = book.GetOleObject<IWPFContainer>(o => o.Guid == guidObj.Guid);
					// A WPF container takes precedence: when one matches, its ShapeVisible is set
					// and the Excel shape lookup below is skipped.
					if (container != null)
					{
						container.ShapeVisible = !e.FloatingObject.Hidden;
						return;
					}
					//Get IExcelResizeableControl with matching identity
					var excelResizeableControl = book.GetOleObject<IExcelResizeableControl>(o => o.Guid == guidObj.Guid);
					// Otherwise, a resizeable control's Excel shape is shown or hidden directly.
					// Hidden maps to msoFalse and visible to msoTrue, the tri-state values Office
					// expects.
					if (excelResizeableControl != null)
					{
						excelResizeableControl.Shape.Visible = e.FloatingObject.Hidden ? Microsoft.Office.Core.MsoTriState.msoFalse : Microsoft.Office.Core.MsoTriState.msoTrue;
						return;
					}
				};
				setprop.PictureLinkEnabledChange += (sender, e) =>
				{
					// Find the attached picture
					var pictureLinkShape = book.Worksheets.SelectMany(ws => ws.Shapes, (ws, s) => new { ws, s }).Where(a => a.s.Name == e.PictureLink.Name).Select(a => a.s).FirstOrDefault();
					// The search spans every worksheet and takes the first shape whose name
					// matches the picture link's name; if none matches, the link is left as it is.
					if (pictureLinkShape != null)
					{
						// SetupShape re-applies the picture link's state to the found shape.
						PictureLinkController.SetupShape(e.PictureLink, pictureLinkShape);
					}
				};
				// Shapes are searched by name across all worksheets, not only the calling sheet,
				// and the first match is used.
				setprop.ShapePropertyChange += (sender, e) =>
				{
					// Find the attached shape
					var shape = book.Worksheets.SelectMany(ws => ws.Shapes, (ws, s) => new { ws, s }).Where(a => a.s.Name == e.ObjectName).Select(a => a.s).FirstOrDefault();
					// An unknown shape name throws, so the cell shows the function's error result
					// instead of a message.
					if (shape == null)
					{
						throw new System.ArgumentException("Invalid Shape Name");
					}
					// Only "visible" is acted on; other property names fall through with no
					// effect.
					switch (e.Property)
					{
						case "visible":
							shape.Visible = (bool)e.Value;
							break;
					}
				};
				setprop.PowerBIPropertyChange += (sender, e) =>
				{
					// Power BI objects are matched by the Guid of their display object, not of the
					// OLE wrapper itself.
					var powerBIObject = book.GetOleObject<IExcelPowerBIDisplayObject>(o => o.DisplayObject.Guid == e.Object.Guid);
					// Only "activepage" is handled. e.Value is passed with an as-cast, so a value
					// that is not a string arrives as null.
					if (powerBIObject != null && e.Property == "activepage")
					{
						powerBIObject.SetActivePage(e.Value as string);
					}
				};
				// Switches a paged viewport control to the viewport the model marks as active,
				// then refreshes it.
				setprop.PagedViewportPropertyChange += (sender, e) =>
				{
					// Only WPF containers whose hosted control is a PagedViewportView are handled;
					// any other container, or none, ends the handler.
					var wpfObject = book.GetOleObject<IWPFContainer>(o => o.Guid == e.Object.Guid);
					if (wpfObject != null)
					{
						var viewportView = wpfObject.ContainedControl as PagedViewportView;
						if (viewportView == null)
						{
							return;
						}
						// The target is the view model entry whose viewport Guid equals the
						// model's ActiveViewport Guid; if the model's active viewport has no entry
						// in the view, nothing is changed.
						var viewport = viewportView.ViewModel.ViewPorts.FirstOrDefault(m => m.Viewport.Guid == e.Object.ActiveViewport.Guid);
						if (viewport != null)
						{
							//Invalidate active viewport and force a switch
							viewportView.ViewModel.ActiveViewPort = null;
							// Going through null means this assignment always differs from the
							// current value, even when the requested viewport was already active.
							viewportView.ViewModel.ActiveViewPort = viewport;

							// The workbook refresh runs after the view model has switched, so it
							// sees the new active viewport.
							book.RefreshPagedViewport(e.Object.Guid);
						}
					}
				};
				// Only the case of setting "Highlights" to null is handled here: it clears the
				// chart's highlights when the chart is found. Other values make no change in this
				// handler.
				setprop.SmallMultipleChartPropertyChange += (_, e) =>
				{
					var chartObject = book.GetOleObject<INewSmallMultipleChart>(x => x.Guid == e.Object.Guid);

					if (e.Property == "Highlights" && e.Value == null && chartObject is not null)
					{
						chartObject.ClearHighlights();
					}
				};

				// SetProperty receives the calling sheet and the trimmed argument array; handlers
				// above may run during this call. res carries the cell's message and
				// ResetArgIndex, which is -1 when no argument needs resetting.
				var res = setprop.SetProperty(worksheetname, ObjectType, ObjectID, Property, list.ToArray());

				// Handle reset errors
				if (res.ResetArgIndex > -1)
				{
					// Reset the argument cell
					var address = book.QueryEngine.SpreadsheetCommon.ParseFormulaLocalArgument(formula, "XL3SETPROPERTY", res.ResetArgIndex + 3);
					// Resolution can fail, e.g. when the argument is not a cell reference; then no
					// reset is queued and only the message is returned.
					if (GetAddressInfo(book, address, worksheetname, out var ws, out var location))
					{
						// The action names the worksheet and location to reset and the value false
						// to write there; it is handed to the book rather than run now.
						var resetAction = new FormulaAction();
						resetAction.ResetWorksheet = ws;
						resetAction.ResetLocation = location;
						resetAction.ResetValue = false;
						resetAction.Action = () =>
						{
						};
						// Queuing on the book rather than writing the cell here keeps this
						// function from changing other cells while it is being calculated.
						book.AddFormulaAction(resetAction);
					}
				}

				// The controller's message becomes the cell's displayed value.
				return res.Message;
			}
			catch (Exception ex)
			{
				// The exception is reported first, then converted into the value the cell shows,
				// so a failure yields a cell result rather than an unhandled error.
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}
	}
}
