/*
 * Turns actions from the web page into changes on the workbook: combo box, validation, checkbox
 * and radio button choices, grid options, slice highlights, number formats, chart deletion and
 * written cell or name values. Most changes are built as Commands that pair a do delegate with an
 * undo delegate, and each Command captures the old state at the moment it is built. The Commands
 * are collected in an Action, which ExecuteAndAddAction then runs and records. SetReferenceValues
 * sends each written reference down one of several paths: grid writeback, writeback through a
 * lookup formula, a plain cell value, or a named formula. Writeback events are fired directly
 * rather than queued as Commands.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;

using SpreadsheetGear;
using GemBox;


using System.Xml.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;

using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Data;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using IName = SpreadsheetGear.IName;
using IWorksheet = SpreadsheetGear.IWorksheet;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Web.Mvc.Controller;

using TalmeVio.Web.Core;

using Action = TalmeVio.Controller.Action;
using ValueTuple = TalmeVio.Data.ValueTuple;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;

namespace TalmeVio.Web.Mvc.Controller
{
	/// <summary>
	/// This class links the <see cref="TalmeVio.Web.Mvc.Model.WebBook"/> to the <see cref="TalmeVio.Controller.WorkbookController"/> class.
	/// It is also able to raise writebacks when these are required.
	/// </summary>
	public partial class WebBookController : UndoableController, IWebBookController
	{
		#region Worksheet manipulation

		/// <summary>
		/// References and Values are paired by index, so Values must hold at least
		/// References.Length items. Grid and lookup-cell writebacks become events fired at the end
		/// of this method. Plain cell values, names and the slicer refresh become Commands on the
		/// action, which the caller must still execute.
		/// </summary>
		private void SetReferenceValues(IWorksheet sheet, String[] References, object[] Values, Action action)
		{
			// The model sheet is looked up by the name of the spreadsheet sheet, so both must
			// share that name.
			Worksheet book_sheet = Book.Worksheets[sheet.Name];

			List<TalmeVio.Model.DimensionSlicer> slicersWithIntersections = new List<TalmeVio.Model.DimensionSlicer>();

			List<WritebackEventArgs> WBEvents = new List<WritebackEventArgs>();

			// These are filled by the argument sniffer for each writable cell, and each call
			// overwrites them.
			int ConnIndex = 0;
			string[] SetName = null;
			string[] CoordStrings = null;

			for (int i = 0; i < References.Length; i++)
			{

				String Ref = References[i];
				// A null result means the reference is not a cell address, so it is handled as a
				// defined name in the else branch.
				TalmeVio.Model.Range book_rng = book_sheet.EvaluateRange(Ref);
				if (book_rng != null)
				{

					object NewValue = Values[i];
					// The old value is read now, before any Command runs, so undo can restore the
					// value from before the edit.
					object OldValue = book_rng.Value;
					// Try grid writeback if the range is in a grid
					if (book_rng.Worksheet.TryGetGrid(book_rng.Location, out var Gr) && Gr.WritebackOptions.AllowWriteback)
					{
						// Subtracting the data origin gives coordinates relative to the grid. For
						// example, a cell at (4,7) in a grid whose origin is (3,5) is sent as
						// offsets (1,2).
						System.Drawing.Point dataorigin = Gr.GetDataOrigin();
						WritebackEventArgs WBEvent = new WritebackEventArgs(Gr.Report.Connection, Gr.WritebackOptions, Enumerable.Empty<ValueTuple>(), null);
						foreach ((TalmeVio.Model.Range range, object OldVal, object NewVal) in FindWBRanges(book_rng, OldValue, NewValue))
						{
							TalmeVio.Model.Range WBRange = range;
							object CellNewValue = NewVal;

							System.Drawing.Point p = WBRange.Location;
							// Cells for which CreateValueTuple returns null are skipped. The grid
							// event is kept, and the grid change is announced, only when at least
							// one value was collected.
							ValueTuple vt = CreateValueTuple(Gr, p.X - dataorigin.X, p.Y - dataorigin.Y, CellNewValue, Gr.WritebackOptions.SpreadMethod, Gr.WritebackOptions.WeightExpression);
							if (vt != null)
							{
								WBEvent.Values.Add(vt);
							}
						}
						if (WBEvent.Values.Count > 0)
						{
							WBEvents.Add(WBEvent);
							OnAfterGridChanged(Gr);
						}
					}
					else if (CanWritebackToRange(book_rng))
					{
						foreach ((TalmeVio.Model.Range range, object OldVal, object NewVal) in FindWBRanges(book_rng, OldValue, NewValue))
						{
							TalmeVio.Model.Range WBRange = range;
							object CellNewValue = NewVal;
							// When the book requires unlocked cells, a locked cell only adds a
							// warning and sends no writeback.
							if (Book.WritebackOptions.CellMustBeUnlocked && WBRange.Locked)
							{
								AddMessage(new UIMessage(LoggedException.ExceptionSeverity.Warning, "Writeback cell was locked: " + WBRange.GetAddress()));
							}
							else
							{
								// The connection index and coordinate strings come from the
								// XL3LookupRW arguments in the cell's formula. ConnIndex then
								// selects the entry in Book.Connections.
								Book.ArgumentSniffer.EvaluateXL3LookupRWArguments(WBRange, true, out ConnIndex, out SetName, out CoordStrings);

								// Each cell gets its own event here, whereas the grid branch
								// collects all of a grid's cells into one event.
								ValueTuple vt = new ValueTuple(OldVal, CellNewValue, CoordStrings, Book.WritebackOptions.SpreadMethod, Book.WritebackOptions.WeightExpression);

								WritebackEventArgs WEvent = new WritebackEventArgs(Book.Connections[ConnIndex], Book.WritebackOptions, vt);
								WBEvents.Add(WEvent);
							}
						}
						// The whole block is marked dirty once, after all of its cells have been
						// queued.
						book_rng.Dirty();
					}
					else
					{
						// When neither writeback path applies, the value is written as an undoable
						// Command. Ref, NewValue and OldValue are declared inside the loop, so
						// each closure keeps the values of its own iteration.
						Command cmd = new Command(
							delegate()
							{
								SetCellValueExec(sheet, Ref, NewValue); // Used the normal Net SetValue - no writeback yet!
							},
							delegate()
							{
								SetCellValueExec(sheet, Ref, OldValue); // Used the normal Net SetValue - no writeback yet!
							}
						);
						action.Commands.Add(cmd);
					}

					//Find the Slicers that output to this range

					foreach (DimensionSlicer sl in SlicerController.GetSlicersOutputtingAt(book_rng))
					{ if (!slicersWithIntersections.Contains(sl)) slicersWithIntersections.Add(sl); }

				}
				else
				{
					//Set a name value
					IName nm = FindName(sheet, Ref);
					// A null value becomes an empty string, which never creates a name.
					String NewFormula = Values[i] == null ? "" : Values[i].ToString();
					if (nm == null)
					{
						// A missing name is created only when the value is a formula starting with
						// '='. It is created at workbook level, and undo removes it again through
						// FindName.
						if (!NewFormula.IsNullOrEmpty() && NewFormula[0] == '=')
						{
							Command cmd = new Command(
								delegate()
								{
									CreateName(sheet, false, Ref, NewFormula);
								},
								delegate()
								{
									DeleteName(sheet, Ref);
								}
							);
							action.Commands.Add(cmd);
						}
					}
					else
					{
						// The current RefersTo is kept so that undo can put it back.
						String OldFormula = nm.RefersTo;
						Command cmd = new Command(
							delegate()
							{
								SetNameFormulaExec(sheet, Ref, NewFormula);
							},
							delegate()
							{
								SetNameFormulaExec(sheet, Ref, OldFormula);
							}
						);
						action.Commands.Add(cmd);
					}
				}
			}
			if (WBEvents.Count > 0)
			{
				// The events are fired now, while this method has only queued the action's
				// Commands and not run them.
				FireWritebackEvents(WBEvents);
			}
			if (slicersWithIntersections.Count > 0)
			{
				// Both delegates just refresh the collected slicers from the workbook's current
				// state, so the same call serves for do and undo. The list holds each slicer once,
				// so a slicer hit by several references is refreshed once.
				Command cmd = new Command(
					delegate ()
					{
						UpdateSlicersExec(slicersWithIntersections);
					},
					delegate ()
					{
						UpdateSlicersExec(slicersWithIntersections);
					}
				);
				action.Commands.Add(cmd);
			}
		}

		/// <summary>
		/// The cells a write covers, each with its old and new value: a single cell gives itself; a block gives every
		/// cell with the matching items of the old and new value arrays (a new value that is no array goes to each cell).
		/// </summary>
		private static IEnumerable<(TalmeVio.Model.Range, object, object)> FindWBRanges(TalmeVio.Model.Range rng, object oldValue, object newValue)
		{
			if (rng.RowCount == 1 && rng.ColumnCount == 1)
			{
				yield return (rng, oldValue, newValue);
				yield break;
			}
			// A value that is not a 2-D array gives null here: each cell then gets a null old
			// value, or the same single new value. Indexes are offset by the array's lower bounds,
			// so for a 2x2 block with a new-value array based at 1, cell (1,0) takes news[2,1].
			var olds = oldValue as object[,];
			var news = newValue as object[,];
			for (int r = 0; r < rng.RowCount; r++)
				for (int c = 0; c < rng.ColumnCount; c++)
					yield return (rng[r, c],
						olds?[olds.GetLowerBound(0) + r, olds.GetLowerBound(1) + c],
						news != null ? news[news.GetLowerBound(0) + r, news.GetLowerBound(1) + c] : newValue);
		}

		/// <summary>
		/// A single ineligible cell sends the whole block to the plain-value path in
		/// SetReferenceValues.
		/// </summary>
		public bool CanWritebackToRange(TalmeVio.Model.Range rng)
		{
			return rng.All(c => CanWritebackToCell(c));
		}
		public bool CanWritebackToCell(TalmeVio.Model.Range cell)
		{

			// A cell with no entry in the web cell grid cannot take a writeback.
			if (Model.CellGrid.TryGetValue(cell.Worksheet.CellGrid, cell.Location, out var webcell) == false)
			{
				return false;
			}

			// Still need to keep writeable because we need it to go readonly when populating the cell
			if (webcell.CellContentType.HasFlag(WebCellInfo.CellContentTypes.XL3LookupRWWriteable) && cell.Formula.Contains("XL3LookupRW(", StringComparison.OrdinalIgnoreCase))
			{
				// Both conditions must hold: the writable content flag, and a formula that
				// contains XL3LookupRW( in any letter case.
				return true;
			}

			return false;
		}
		private void UpdateSlicersExec(List<TalmeVio.Model.DimensionSlicer> slicers)
		{
			SlicerController.UpdateSlicers(slicers);
		}
		/// <summary>
		/// Names on the sheet are searched first. Names on the workbook are then compared with a
		/// case-sensitive ==, and the first match is returned.
		/// </summary>
		private static IName FindName(IWorksheet sheet, String Name)
		{
			IName nm = sheet.Names[Name];
			if (nm == null)
			{
				// Search workbook level names
				foreach (IName test in sheet.Workbook.Names)
				{
					if (test.Name == Name)
					{
						nm = test;
						break;
					}
				}
			}
			return nm;
		}
		private void CreateName(IWorksheet sheet, bool SheetLevel, String Name, String Formula)
		{
			if(SheetLevel)
			{
				sheet.Names.Add(Name,Formula);
			}
			else
			{
				sheet.Workbook.Names.Add(Name,Formula);
			}
		}
		private void DeleteName(IWorksheet sheet, String Name)
		{
			IName nm = FindName(sheet, Name);
			if (nm != null)
			{
				nm.Delete();
			}
		}
		private void SetCellValueExec(IWorksheet sheet, String CellReference, object Value)
		{
			// A reference that cannot be evaluated is ignored.
			IRange rng = sheet.EvaluateRange(CellReference);
			if (rng != null)
			{
				try
				{
					if (Value is object[,])
					{
						object[,] ArrayValue = (object[,])Value;
						//Do we need to resize the array
						if (ArrayValue.GetUpperBound(0) - ArrayValue.GetLowerBound(0) + 1 != rng.RowCount ||
							 ArrayValue.GetUpperBound(1) - ArrayValue.GetLowerBound(1) + 1 != rng.ColumnCount)
						{
							Value = ArrayValue.ResizeArray<object>(rng.RowCount, rng.ColumnCount);
						}
					}
					// If the assignment throws ArgumentException, the exception is swallowed and
					// OnAfterRangeChanged is not raised.
					rng.Value = Value;
					OnAfterRangeChanged(rng);
				}
				catch (ArgumentException)
				{
					// Possibly protected sheet so don't try and update this cell.
				}
			}

		}
		private void SetNameFormulaExec(IWorksheet sheet, String Name, String Formula)
		{
			IName nm = FindName(sheet, Name);
			if (nm != null)
			{
				try
				{
					// An ArgumentException here is swallowed, so the name keeps its old formula.
					nm.RefersTo = Formula;
				}
				catch (ArgumentException)
				{
					// Possibly protected sheet so don't try and update this cell.
				}
			}
		}
		#endregion
		#region Website actions

		/// <summary>
		/// The item text comes either from the cells of the list fill range or from the combo's own
		/// Items.
		/// </summary>
		public void ComboBoxSetOutput(String SheetName, int ComboboxIndex, int SelectedIndex)
		{
			WebComboBox combo = Book.WebSheets[SheetName].ComboBoxes[ComboboxIndex];

			IWorksheet websheet = Book.Workbook.Worksheets[SheetName];
			string SelectedItem;
			if (combo.IsFilledFromBook)
			{
				SelectedItem = GetIndexedCellText(websheet.EvaluateRange(combo.ListFillRangeAddress), SelectedIndex);
			}
			else
			{
				SelectedItem = combo.Items[SelectedIndex];
			}

			Action action = CreateAction("Change combo to " + SelectedItem);

			if (combo.IsLinkedToBook)
			{
				IRange cellrng = websheet.EvaluateRange(combo.LinkedCellAddress);
				// "indexbase1" writes the 1-based position, so a SelectedIndex of 0 is stored as
				// 1. "text" writes the item text. Any other output type writes nothing to the
				// book.
				switch (combo.OutputType)
				{
					case "indexbase1":
						object newval = (SelectedIndex + 1);
						SetCellValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, newval, action);
						break;
					case "text":
						SetCellFormulaOrValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, SelectedItem, action);
						break;
					default:
						break;
				}
			}
			// The selection is stored on the combo directly, outside the action, so undo does not
			// change it.
			combo.SelectedIndex = SelectedIndex;

			ExecuteAndAddAction(action);
		}

		public void ComboBoxSetOutput(WebComboBox combo, String Value)
		{
			// The linked cell address is always evaluated against the first worksheet.
			IWorksheet websheet = Book.Workbook.Worksheets[0];
			IRange cellrng = websheet.EvaluateRange(combo.LinkedCellAddress);
			Action action = CreateAction("Change combo to " + Value);

			SetCellFormulaOrValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, Value, action);

			ExecuteAndAddAction(action);

		}

		public void ValidationSetOutput(String SheetName, int X, int Y, int SelectedIndex)
		{
			IWorksheet sheet = Book.Workbook.Worksheets[SheetName];
			// Cells is indexed row first, so Y is the row and X is the column.
			IRange rng = sheet.Cells[Y, X];
			String[] VValues;
			// The valid values of the cell's validation list are read here. An index outside that
			// list yields "".
			WebValidationCell.HasValidation(rng, Book, out VValues);
			String SelectedItem = GetIndexedCellText(VValues, SelectedIndex);

			Action action = CreateAction("Change combo to " + SelectedItem);

			SetCellFormulaOrValue(rng.Worksheet.Name, rng.Column, rng.Row, SelectedItem, action);

			ExecuteAndAddAction(action);
			// The grid writeback runs after the action has been executed.
			CheckAndHandleGridWriteback(SheetName, X, Y, SelectedItem);
		}

		private void CheckAndHandleGridWriteback(string SheetName, int X, int Y, string CellText)
		{
			Worksheet sheet = Book.Worksheets[SheetName];
			Point pt = new Point(X, Y);
			// The first grid whose data area contains the point is used.
			Grid grid = sheet.Grids.FirstOrDefault(g => g.GetDataArea().Contains(pt));
			if (grid != null && grid.WritebackOptions.AllowWriteback)
			{
				object CellValue = CellText;
				string DummyFormulaUnused;
				double DoubleCellValue;
				// Text such as "12.5" is sent as the number 12.5. A value such as "=A1", or any
				// text that does not parse, stays a string.
				if (CheckStringForNumber(CellText, out DummyFormulaUnused, out DoubleCellValue))
					CellValue = DoubleCellValue;

				Point GridOrigin = grid.GetDataOrigin();

				WriteBackGrids(new List<Grid>() { grid }, new List<int>() { pt.X - GridOrigin.X }, new List<int>() { pt.Y - GridOrigin.Y }, new List<Object>() { CellValue }, new List<string>() { grid.WritebackOptions.SpreadMethod }, new List<string>() { grid.WritebackOptions.WeightExpression }); ;
			}
		}


		public void CheckBoxSetChecked(String SheetName, int CheckBoxIndex, bool Checked)
		{
			WebCheckBox webchk = Book.WebSheets[SheetName].CheckBoxes[CheckBoxIndex];

			if (webchk.IsLinkedToBook)
			{
				// The linked cell is resolved on the first worksheet, and a bool is written to it.
				IWorksheet websheet = Book.Workbook.Worksheets[0];
				IRange cellrng = websheet.EvaluateRange(webchk.LinkedCellAddress);
				Action action = CreateAction("Change checkbox to " + Checked.ToString());

				SetCellValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, Checked, action);

				ExecuteAndAddAction(action);
			}
			// The checked state is set even when the box is not linked to the book, and it is set
			// outside the action.
			webchk.Checked = Checked;
		}

		public void RadioButtonSetChecked(String SheetName, int RadioButtonIndex, bool Checked)
		{
			WebRadioButton webrb = Book.WebSheets[SheetName].RadioButtons[RadioButtonIndex];
			Object linkedvalue = null;
			Action action = CreateAction("Change radio button to " + Checked.ToString());

			if (Checked)
			{
				// Checking a button clears the other buttons in its group. For example, with
				// boolean buttons 0, 1 and 2 that each have their own cell, checking button 1
				// writes false to the cells of 0 and 2 and true to the cell of 1.
				foreach (WebRadioButton weboth in Book.WebSheets[SheetName].RadioButtons.GetByGroup(webrb.GroupName))
				{
					if (weboth.GroupIndex != webrb.GroupIndex)
					{
						// A sibling that shares the selected button's linked cell gets no write,
						// so the selected button's value is not overwritten.
						if (weboth.IsLinkedToBook && weboth.LinkedCellAddress != webrb.LinkedCellAddress)
						{
							switch (weboth.OutputType)
							{
								case "indexbase1":
									// With "indexbase1", each sibling writes its own 1-based
									// index.
									linkedvalue = weboth.GroupIndex + 1;
									break;
								case "boolean":
									linkedvalue = false;
									break;
							}
							IRange cellrng = Book.Workbook.Worksheets[0].EvaluateRange(weboth.LinkedCellAddress);
							SetCellValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, linkedvalue, action);
						}

						weboth.Checked = false;
					}
				}
			}

			if (webrb.IsLinkedToBook)
			{
				IWorksheet websheet = Book.Workbook.Worksheets[0];
				IRange cellrng = websheet.EvaluateRange(webrb.LinkedCellAddress);
				switch (webrb.OutputType)
				{
					case "indexbase1":
						linkedvalue = webrb.GroupIndex + 1;
						break;
					case "boolean":
						linkedvalue = Checked;
						break;
				}
				SetCellValue(cellrng.Worksheet.Name, cellrng.Column, cellrng.Row, linkedvalue, action);
			}
			webrb.Checked = Checked;

			// The action is run only when at least one cell write was queued.
			if (action.Commands.Count > 0)
			{
				ExecuteAndAddAction(action);
			}
		}

		public void ButtonClick(String SheetName, int ButtonIndex)
		{
		}

		public void SheetClick(String SheetName, int Column, int Row)
		{
		}

		public void SheetDoubleClick(String SheetName, int Column, int Row)
		{
		}

		private static string GetIndexedCellText(String[] ValidValues, int SelectedIndex)
		{
			// An index of -1, or one past the end, yields "".
			if (SelectedIndex > -1 && SelectedIndex < ValidValues.Length)
			{
				return ValidValues[SelectedIndex];
			}
			return "";
		}

		private static string GetIndexedCellText(IRange inputrange, int SelectedIndex)
		{
			if (SelectedIndex > -1 && SelectedIndex < inputrange.CellCount)
			{
				int i = 0;
				// Cells are counted in the range's enumeration order, so index 0 is the first
				// cell.
				foreach (IRange cell in inputrange)
				{
					if (i == SelectedIndex)
					{
						return cell.Text;
					}
					i++;
				}
			}
			return "";
		}

		/// <summary>
		/// Returns true only when the text parses as a number under the book's culture. For
		/// example, "42" gives 42.0 with a null formula, while "=SUM(A1)" or unparsable text gives
		/// false with a formula prefixed by a quote, such as "'=SUM(A1)". Null or empty text is
		/// returned unchanged as the formula.
		/// </summary>
		private bool CheckStringForNumber(string s, out string cellFormula, out double cellValue)
		{

			if (string.IsNullOrEmpty(s) == false)
			{
				if (s[0] == '=')
				{
					cellFormula = "'" + s;
					cellValue = 0.0;
					return false;
				}
				double val;
				if (SpreadsheetCommon.TryParseDouble(s, Book.CurrentCulture, out val))
				{
					cellFormula = null;
					cellValue = val;
					return true;
				}
				else
				{
					cellFormula = "'" + s;
					cellValue = 0.0;
					return false;
				}
			}
			cellFormula = s;
			cellValue = 0.0;
			return false;
		}

		public void GridSetActiveCellTracking(TalmeVio.Model.Grid grd, int x, int y)
		{
			TalmeVio.Controller.Action action = CreateAction("Grid Set ActiveCell Tracking");
			GridSetActiveCellTracking(grd, x, y, action);
			ExecuteAndAddAction(action);
		}
		private void GridSetActiveCellTracking(TalmeVio.Model.Grid grd, int x, int y, TalmeVio.Controller.Action action)
		{

			Command cmd = new Command(
				delegate ()
				{
					GridSetActiveCellTrackingExec(grd, x, y);
				},
				delegate ()
				{
					// Undo passes (-1,-1), which the guard in GridSetActiveCellTrackingExec treats
					// as no position, so undo makes no change.
					GridSetActiveCellTrackingExec(grd, -1, -1);
				});

			action.Commands.Add(cmd);
		}

		private void GridSetActiveCellTrackingExec(TalmeVio.Model.Grid grd, int x, int y)
		{
			if (grd.ActiveCellTracking)
			{
				// The method proceeds when either coordinate is set. For example, x -1 with y 4
				// still goes ahead.
				if (x >- 1 || y > -1)
				{
					TalmeVio.Controller.GridController controller = new TalmeVio.Controller.GridController(DataEngine, (TalmeVio.Model.Workbook)Book, grd);
					// A new GridController is built on each call. The grid is refreshed only when
					// it reports a handled move and ActiveCellApplyFormat is on.
					if (controller.HandleActiveCellTracking(x, y))
					{
						if (grd.ActiveCellApplyFormat)
						{
							// The active cell has moved as we are carrying out this command first call back change object selection.
							ObjectSelectionChanged(grd);
							OnBeforeGridChanged(grd);
							Book.RefreshGridAndPager(grd, false);
							OnAfterGridChanged(grd,false);
						}
					}

					// A valid link activates the sheet it points to and records the link in
					// LastActionInfo.
					if (grd.LinkTo != null && grd.LinkTo.IsValid)
					{
						ActivateSheetExec(grd.LinkTo.Worksheet.Name);
						Book.LastActionInfo.GridClickInfo = new TalmeVio.Web.Mvc.Model.ActionInfo.GridLinkInfo(grd.LinkTo);
					}

					ActivateRange(grd.ActivateRangeOnSelection);
				}
			}
		}

		/// <summary>
		/// Processes information from Javascript to update the Grid Options. The options are passed in XLC#2 format using a number as a string.
		/// For example a wrap value = 2 is shown as "2".
		/// </summary>
		/// <param name="grd"></param>
		/// <param name="Options"></param>
		public void GridSetOptions(TalmeVio.Model.Grid grd, String Options)
		{
			TalmeVio.Controller.Action action = CreateAction("Update Grid Options");
			SetGridOptions(grd, Options, action);
			ExecuteAndAddAction(action);
		}

		public void UpdateDimensions(TalmeVio.Model.Grid grd, string[][] Setups)
		{

			// Each row is [dimension unique name, hidden flag], the same shape that
			// GetDimensionsSetups returns. "Y" hides the dimension, and any other value shows it.
			// The change is applied directly and is not undoable.
			foreach (string[] Row in Setups)
			{
				TalmeVio.Data.ReportDefinition.Dimension dimension = grd.Report.FindDimension(Row[0]);
				bool ishiddendim = Row[1] == "Y";
				dimension.Visible = !ishiddendim;
			}
		}

		public string[][] GetDimensionsSetups(TalmeVio.Model.Grid grd)
		{
			List<string[]> output = new List<string[]>();
			
			foreach (TalmeVio.Data.ReportDefinition.Axis ax in grd.Report.Axes)
			{
				foreach (TalmeVio.Data.ReportDefinition.Dimension dim in ax.Dimensions)
				{
					// Rows follow axis order, then dimension order within each axis. A visible
					// dimension is written as "N".
					output.Add(new string[] { dim.UniqueName, dim.Visible ? "N" : "Y" });
				}
			}

			return output.ToArray();
		}

		/// <summary>
		/// This is the main method for switching on and off options for a grid.
		/// The options are passed in XLC#2 number as a string format to the class.
		/// </summary>
		/// <param name="grd"></param>
		/// <param name="Options"></param>
		/// <param name="action"></param>
		private void SetGridOptions(TalmeVio.Model.Grid grd, String Options, TalmeVio.Controller.Action action)
		{
			// Save grid options
			XmlDocument OriginalOptsDoc = new XmlDocument();
			// The options are captured as XML before any change, so undo can restore them.
			OriginalOptsDoc.AppendChild(grd.GetOptionsXml(OriginalOptsDoc));
			Command cmd = new Command(
				delegate()
				{
					SetGridOptionsExec(grd, Options);
				},
				delegate()
				{
					SetGridOptionsExec(grd, OriginalOptsDoc);
				}
			);
			action.Commands.Add(cmd);
		}


		private void SetGridOptionsExec(TalmeVio.Model.Grid grd, String Options)
		{
			// The string overload applies the new options, and the XmlDocument overload below
			// restores the saved snapshot.
			OnBeforeGridChanged(grd); // This is required as the Grid Options set will hide rows and columns where required
			UpdateGridCollections(grd);
			grd.UpdateOptions(Options);
			OnAfterGridChanged(grd);
		}

		private void SetGridOptionsExec(TalmeVio.Model.Grid grd, XmlDocument Options)
		{
			OnBeforeGridChanged(grd); // This is required as the Grid Options set will hide rows and columns where required
			UpdateGridCollections(grd);
			grd.UpdateOptions(Options.DocumentElement);
			OnAfterGridChanged(grd);
		}
		private void UpdateGridCollections(TalmeVio.Model.Grid grd)
		{
		}

		#endregion

		#region Slice Highlights

		/// <summary>
		/// Adds a slice highlight to the current sheet.
		/// </summary>
		/// <param name="hierarchies">List of Hierarchy Unique Names.</param>
		/// <param name="members">List of Member Unique Names.</param>
		/// <param name="MemberFormat">Format to apply to a matching member.</param>
		/// <param name="DataFormat">Format to apply to matching data.</param>
		public void AddSliceHighlight(List<string> hierarchies, List<string> members, TalmeVio.Model.CellFormat MemberFormat, TalmeVio.Model.CellFormat DataFormat)
		{
			string ActionName = "Add SliceHighlight";
			TalmeVio.Controller.Action action = CreateAction(ActionName);
			// BookController adds its own Commands first, and the refresh Command is added after
			// them.
			BookController.AddSliceHighlight(hierarchies, members, MemberFormat, DataFormat, action);
			action.Commands.Add(
					new Command(
					delegate()
					{
						DirtyAllGrids();
					},
					delegate()
					{
						DirtyAllGrids();
					}));
			ExecuteAndAddAction(action);
		}

		private void DirtyAllGrids()
		{
			// Every grid on every worksheet is passed to Book.GridChanged.
			Book.Worksheets.SelectMany(sheet => sheet.Grids, (sheet, grid) => grid).ForEach(g => Book.GridChanged(g));

		}

		public void SetDataNumberFormat(String NumberFormat)
		{
			string ActionName = "Add NumberFormat";
			TalmeVio.Controller.Action action = CreateAction(ActionName);
			SetDataNumberFormat(NumberFormat, action);
			ExecuteAndAddAction(action);
		}

		private void SetDataNumberFormat(String NumberFormat, TalmeVio.Controller.Action action)
		{
			// The number format of the Data format range is read before any change, and undo puts
			// it back.
			string oldFormt = CellFormat.Get(Book.GridFormats.GetCellFormatRange(GridFormatType.Data)).NumberFormat;
			Command cmd = new Command(
				delegate()
				{
					SetDataNumberFormatExec(NumberFormat);
				},
				delegate()
				{
					SetDataNumberFormatExec(oldFormt);
				}
			);
			action.Commands.Add(cmd);
		}

		private void SetDataNumberFormatExec(string NumberFormat)
		{
			CellFormat cellFormat = new CellFormat();
			cellFormat.NumberFormat = NumberFormat;
			// With V9 formatting, the number format goes to the member, data and alternate-data
			// formats. Otherwise only the Data format gets it. Formats are then updated and every
			// grid is refreshed.
			foreach (GridFormatType gridFormatType in Book.GridFormats.IsV9Formatting ?
				new GridFormatType[] { GridFormatType.ColumnMember, GridFormatType.RowMember, GridFormatType.FilterMember, GridFormatType.Data, GridFormatType.DataAlternate } :
				new GridFormatType[] { GridFormatType.Data })
			{
				CellFormat.Apply(cellFormat, Book.GridFormats.GetCellFormatRange(gridFormatType));
			}
			Book.UpdateFormats();
			DirtyAllGrids();
		}

		#endregion

		/// <summary>
		/// Column members at x are added first, one per column dimension, followed by row members
		/// at y. A coordinate of -1 skips that axis. For example, 2 column dimensions and 1 row
		/// dimension with x 3 and y 0 give three unique names.
		/// </summary>
		public List<String> GridGetMembersAtPoint(TalmeVio.Model.Grid grd, int x, int y)
		{
			CreateGridController(grd);
			List<String> coords = new List<string>();
			//Get Members on Columns
			if (x > -1)
			{
				for (int i = 0; i < grd.Report.Axes[Axes.Columns].Dimensions.Count; i++)
				{
					coords.Add(grd.MembersOnColumns[i][x].UniqueName);
				}
			}

			//Get Members on Rows
			if (y > -1)
			{
				for (int i = 0; i < grd.Report.Axes[Axes.Rows].Dimensions.Count; i++)
				{
					coords.Add(grd.MembersOnRows[i][y].UniqueName);
				}
			}

			return coords;
		}

		private void GridChartChanged(WebChart chart)
		{
			TalmeVio.Model.GridChart gridChart;
			// The first grid chart on any sheet whose ChartName equals the web chart's name is
			// used. If none matches, nothing happens.
			gridChart = Book.Worksheets.SelectMany(sheet => sheet.Grids, (sheet, grid) => new { sheet, grid }).SelectMany(a => a.grid.Charts, (a, gridchart) => new { a.sheet, a.grid, gridchart }).Where(a => a.gridchart.ChartName == chart.Name).Select(a => a.gridchart).FirstOrDefault();
			if (gridChart != null)
			{
				Book.GridChartChanged(gridChart);
			}
		}

		public void ChartDelete(string SheetName, int Index)
		{
			string ActionName = "Delete Chart";
			TalmeVio.Controller.Action action = CreateAction(ActionName);
			DeleteChart(SheetName, Index, action);
			ExecuteAndAddAction(action);
		}

		private void DeleteChart(string SheetName, int Index, TalmeVio.Controller.Action action)
		{
			TalmeVio.Model.Grid grid;
			TalmeVio.Model.GridChart gridChart;

			WebSheet sheet = Book.WebSheets[SheetName];
			WebChart chart = sheet.Charts[Index];
			String name = chart.Name;

			// The chart stays on its own sheet; grid and gridChart stay null for a chart outside any grid.
			Book.ChartIsGridChart(chart, out _, out grid, out gridChart);

			// The chart's position in its grid's chart list is -1 when the chart is not a grid
			// chart.
			int currentPos = grid?.Charts.IndexOf(gridChart) ?? -1;

			// Undo reinserts the same chart, grid and grid chart objects that were captured here.
			Command cmd = new Command(
				   delegate ()
				   {
					   DeleteChartExec(sheet, grid, gridChart, chart);
				   },
				   delegate ()
				   {
					   InsertChartExec(sheet, grid, gridChart, chart);
				   }
			   );

			action.Commands.Add(cmd);
		}
	}
}
