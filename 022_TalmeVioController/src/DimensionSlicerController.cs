using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Controller class for manipulating dimension slicers
	/// </summary>
	/// <remarks>This class contains methods for changing a dimension slicer's properties where there is more to it than
	/// simply setting a property on the model object e.g. it creates or destroys related objects
	/// </remarks>
	public class DimensionSlicerController
	{
		private DataEngine _de;
		private Workbook _workbook;

		/// <param name="de">unconnected for preference. It won't be connected.</param>
		/// <param name="workbook"></param>
		public DimensionSlicerController(DataEngine de, Workbook workbook)
		{
			_de = de;
			_workbook = workbook;
		}

		public void SetupDefaultAppearance(DimensionSlicer slicer)
		{
			slicer.TreeCheckboxesRelated = false;
		}

		/// <summary>
		/// Get all slicers whose output range intersects rng
		/// </summary>
		/// <param name="rng"></param>
		/// <returns></returns>
		public List<DimensionSlicer> GetSlicersOutputtingAt(Range rng)
		{
			var collection = new List<DimensionSlicer>();
			foreach (var weo in _workbook.AllDimensionSlicers)
			{
				if (weo.OutputRange == null) continue;
				// Ranges on different worksheets are skipped before intersecting.
				if (weo.OutputRange.Worksheet != rng.Worksheet) continue;
				if (weo.OutputRange.Intersect(rng) != null)
				{
					// The Contains check keeps each slicer in the result at most once.
					if (!collection.Contains(weo)) collection.Add(weo);
				}
			}
			return collection;
		}

		/// <summary>
		/// Set the slicer's selected members to the ones specified
		/// </summary>
		/// <param name="slicer"></param>
		/// <param name="newSelections"></param>
		public void SetSlicerSelection(DimensionSlicer slicer, List<string> newSelections)
		{
			slicer.SetMembersSelected(newSelections);
		}

		public List<DimensionSlicer> UpdateSlicers(List<DimensionSlicer> SlicersToUpdate)
		{
			var updatedSlicer = new List<DimensionSlicer>();
			foreach (var slicer in SlicersToUpdate)
			{
				// Only slicers whose selection changed from their output range go on to reapply
				// links and are returned.
				if (slicer.UpdateSelectionFromOutputRange(_de))
				{
					// Result links are reapplied only for slicers backed by a DataSource; custom
					// member selection links are reapplied for every updated slicer.
					if (slicer.DataSourceType == DataSourceTypes.DataSource)
					{
						_workbook.ApplyResultLinks(slicer);
					}
					_workbook.ApplyCustomMemberSelectionLinks(slicer);
					updatedSlicer.Add(slicer);
				}
			}
			return updatedSlicer;
		}

		/// <summary>
		/// Replace the slicer's variables of type TFrom with variables of type TTo
		/// </summary>
		public void UpdateSlicerType<TFrom, TTo>(DimensionSlicer slicer)
		{
			Func<IVariable> createVariable;
			var target = typeof(TTo);

			// Each supported target type maps to its own variable class; any other TTo throws
			// before any variable is replaced.
			if (target == typeof(string)) createVariable = () => new DimensionSlicerStringVariable(_workbook, slicer);
			else if (target == typeof(int)) createVariable = () => new DimensionSlicerIntVariable(_workbook, slicer);
			else if (target == typeof(double)) createVariable = () => new DimensionSlicerDoubleVariable(_workbook, slicer);
			else if (target == typeof(DateTime)) createVariable = () => new DimensionSlicerDateTimeVariable(_workbook, slicer);
			else if (target == typeof(bool)) createVariable = () => new DimensionSlicerBoolVariable(_workbook, slicer);
			else if (target == typeof(int?)) createVariable = () => new DimensionSlicerIntNullVariable(_workbook, slicer);
			else if (target == typeof(double?)) createVariable = () => new DimensionSlicerDoubleNullVariable(_workbook, slicer);
			else if (target == typeof(DateTime?)) createVariable = () => new DimensionSlicerDateTimeNullVariable(_workbook, slicer);
			else if (target == typeof(bool?)) createVariable = () => new DimensionSlicerBoolNullVariable(_workbook, slicer);
			else if (target == typeof(string[])) createVariable = () => new DimensionSlicerStringArrayVariable(_workbook, slicer);
			else if (target == typeof(int[])) createVariable = () => new DimensionSlicerIntArrayVariable(_workbook, slicer);
			else if (target == typeof(double[])) createVariable = () => new DimensionSlicerDoubleArrayVariable(_workbook, slicer);
			else if (target == typeof(DateTime[])) createVariable = () => new DimensionSlicerDateTimeArrayVariable(_workbook, slicer);
			else if (target == typeof(bool[])) createVariable = () => new DimensionSlicerBoolArrayVariable(_workbook, slicer);
			else if (target == typeof(int?[])) createVariable = () => new DimensionSlicerIntNullArrayVariable(_workbook, slicer);
			else if (target == typeof(double?[])) createVariable = () => new DimensionSlicerDoubleNullArrayVariable(_workbook, slicer);
			else if (target == typeof(DateTime?[])) createVariable = () => new DimensionSlicerDateTimeNullArrayVariable(_workbook, slicer);
			else if (target == typeof(bool?[])) createVariable = () => new DimensionSlicerBoolNullArrayVariable(_workbook, slicer);
			else throw new ArgumentException("Invalid To type");

			var wbController = new WorkbookController(_workbook);
			// Only variables of type TFrom that belong to this exact slicer instance are replaced.
			wbController.UpdateVariantVariables(
				v => v is IVariable<TFrom>
					 && v is DimensionSlicerVariable slicerVariable
					 && ReferenceEquals(slicerVariable.Slicer, slicer),
				createVariable);
		}

		/// <summary>
		/// Make a copy of this slicer, as a peer of this one
		/// </summary>
		/// <param name="sourceSlicer"></param>
		/// <param name="destinationSheet">Sheet to put the clone on - can have a different workbook</param>
		/// <param name="destinationPosition"></param>
		/// <param name="addToWorksheet"></param>
		/// <returns></returns>
		public DimensionSlicer CopySlicer(DimensionSlicer sourceSlicer, Worksheet destinationSheet, RectangleF destinationPosition, bool addToWorksheet = true)
		{
			// we want identical settings, except those we change below
			var clSlicer = sourceSlicer.Clone(_de, _workbook);

			//Need to add Variable connection to the destination workbook if it's not already there as this is needed for refresh etc.
			var wbController = new WorkbookController(destinationSheet.Workbook);
			// The clone can go to a sheet in another workbook, so its connection is added to the
			// destination workbook before the copy is used there.
			switch (clSlicer.DataSourceType)
			{
				case DataSourceTypes.DataSource:
					wbController.CheckConnectionIsInWorkbook(clSlicer.Report, sourceSlicer.Report.Connection);
					break;
				case DataSourceTypes.TableQuery:
					wbController.CheckConnectionIsInWorkbook(clSlicer.Query, clSlicer.Query.Connection);
					break;
			}

			// The clone gets a new GUID before links are copied, so the links are keyed to the new
			// slicer rather than to the source.
			UpdateNewDuplicatedSlicer(clSlicer);

			_workbook.CopyLinks(sourceSlicer.Guid, clSlicer.Guid);

			// When addToWorksheet is false the clone is returned without being placed on any
			// sheet.
			if (addToWorksheet)
			{
				destinationSheet.DimensionSlicers.Add(clSlicer);
			}

			return clSlicer;
		}

		/// <summary>
		/// Give the duplicated slicer a new GUID
		/// </summary>
		/// <param name="slicer">The slicer to update GUIDs for</param>
		public static void UpdateNewDuplicatedSlicer(DimensionSlicer slicer)
		{
			slicer.Guid = Guid.NewGuid();
		}

		public void ConfigureForDrillableAttributePaths(DimensionSlicer slicer, bool useDrillableAttrs)
		{
			if (useDrillableAttrs)
			{
				slicer.Report.UseDrillableAttributePaths = true;
			}
			else
			{
				slicer.Report.UseDrillableAttributePaths = false;
			}
		}

		/// <summary>
		/// Make a name to output the results for this name to
		/// </summary>
		/// <param name="oSlicer"></param>
		/// <remarks>Given a selected dimension slicer, does nothing if no Excel name
		/// If members.Count == 0, creates a 1-height, 1-width range to use as a hidden output
		/// If fewer members than the output range, members must be arranged as with the range
		///  W H
		///  e.g. if Width == 1, just use the range (works for all members in columns, using 1 column and multiple rows)
		///  If Height == 1, just use the range (works for all members in rows, using 1 row and multiple columns)
		/// If Width > 1, create a range with the first row matching the range, and add additional rows until 
		///  there are enough cells for all of the members 
		/// </remarks>
		public void CreateExcelName(DimensionSlicer oSlicer, IList<object> members)
		{
			bool RefersToMatch(string s1, string s2)
			{
				return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase)
					   || string.Equals(s1.Replace("'", ""), s2.Replace("'", ""), StringComparison.OrdinalIgnoreCase);
			}

			if (oSlicer.ExcelName == null) return;

			// An empty selection still writes one empty cell, so the name always refers to at
			// least one cell.
			if (members.Count == 0) members = new object[1] { null };

			var output = GetNameForOutput(oSlicer);
			var useRange = GetOutputRange(oSlicer, members, out var writeToRange);
			if (writeToRange) OutputMembersToHiddenSheet(oSlicer, useRange, members);

			// Both this address and the existing RefersTo are compared after quotes are removed in
			// RefersToMatch, so a sheet name written with or without quotes counts as the same
			// target.
			var refersTo = "=" + useRange.GetAddress(true, true, true);

			// The name is only created when it does not exist yet; otherwise it is repointed only
			// if its target has changed.
			if (output == null)
			{
				Worksheet outputSheet = _workbook.GetSheetForSlicer(oSlicer);
				output = (oSlicer.ExcelName.Scope == Name.Scopes.Workbook ? _workbook.Names : outputSheet.Names).Add(oSlicer.ExcelName.Name, refersTo);
			}
			else if (!RefersToMatch(output.RefersTo, refersTo))
			{
				var refersToR1C1 = "=" + useRange.GetAddress(true, true, true, ReferenceStyles.R1C1);
				try
				{
					// The R1C1 form is tried first; if setting it throws, the A1 form is assigned
					// instead.
					output.RefersToR1C1 = refersToR1C1;
				}
				catch (Exception ex)
				{
					// GemBox seems easily confused by difference between things it thinks are names and things it thinks are cells
					// Suppress the exception (it will be finding the wrong conversion method for the item
					// because ambiguity between names or cell addresses
					output.RefersTo = refersTo;
				}
			}
		}

		private IName GetNameForOutput(DimensionSlicer oSlicer)
		{
			Worksheet w = _workbook.GetSheetForSlicer(oSlicer);
			// A sheet-scoped name cannot be looked up without its sheet, so this throws; a
			// workbook-scoped name is looked up even when no sheet is found.
			if (w == null && oSlicer.ExcelName.Scope == Name.Scopes.Worksheet)
				throw new InvalidOperationException("Can't find sheet for slicer name " + oSlicer.ExcelName.Name);
			return (oSlicer.ExcelName.Scope == Name.Scopes.Workbook
						? _workbook.Names
						: w.Names)[oSlicer.ExcelName.Name];
		}

		private Range GetOutputRange(DimensionSlicer oSlicer, IList<object> members, out bool writeToRange)
		{
			Worksheet sheet;
			Point location;
			int height, width;

			if (oSlicer.OutputRange != null)
			{
				writeToRange = false;
				// The range is only shrunk when there are fewer members than cells; with as many
				// or more members the full output range is used as it stands.
				if (members.Count < oSlicer.OutputRange.Count)
				{
					sheet = oSlicer.OutputRange.Worksheet;
					location = oSlicer.OutputRange.Location;
					if (oSlicer.OutputRange.ColumnCount == 1)
					{
						return sheet.Cells[location, new Size(1, members.Count)];
					}
					if (oSlicer.OutputRange.RowCount == 1)
					{
						return sheet.Cells[location, new Size(members.Count, 1)];
					}
					width = oSlicer.OutputRange.ColumnCount;
					// Height is rounded up so every member gets a cell: 7 members over a 3-wide
					// range gives 7 / 3 = 2, which the loop raises to 3, making a 3 x 3 block.
					height = members.Count / width;
					while ((width * height) < members.Count)
					{
						height++;
					}
					return sheet.Cells[location, new Size(width, height)];
				}

				return oSlicer.OutputRange;
			}

			Worksheet ws = _workbook.CreateSlicerOutputSheet();
			var col = GetColumnForHiddenOutput(oSlicer, ws, out var foundExisting);
			writeToRange = true;
			// The hidden output is a single column starting one row below the GUID header row, one
			// cell per member; with one member this is the single cell at row 1 of that column.
			return ws.Cells[1, col, 1 + members.Count - 1, col];
		}

		private static int GetColumnForHiddenOutput(DimensionSlicer oSlicer, Worksheet ws, out bool foundExisting)
		{
			var guid = oSlicer.Guid.ToString();
			int col = 0;
			// Scans columns from 0 until it reaches this slicer's GUID in the header row or the
			// first empty header cell, so a new slicer takes the first free column and an existing
			// one reuses its own.
			for (/* col */; /* no-op */; col++)
			{
				var value = ws.Cells[SlicerGuidRow, col].Value;
				if (value == null || (value is string text && text == guid))
				{
					// A null value means the scan stopped on an empty column, so nothing was found
					// for this slicer.
					foundExisting = value != null;
					break;
				}
			}

			return col;
		}

		private const int SlicerGuidRow = 0;
		private const int SlicerMemberRow = 1;
		
		private void OutputMembersToHiddenSheet(DimensionSlicer oSlicer, Range outputRange, IList<object> members)
		{
			var valuesArray = members as object[] ?? members.ToArray();
			var members2d = TalmeVio.Collections.IList.To2D(new[] { valuesArray }, false);
			var sheet = _workbook.CreateSlicerOutputSheet();
			var nameRow = sheet.Cells[SlicerGuidRow, outputRange.Column];
			// The whole column is cleared before writing, so members left over from a longer
			// earlier selection do not stay below the new ones.
			nameRow.EntireColumn.Clear();
			// The GUID header lets GetColumnForHiddenOutput find this column again on later writes
			// and on delete.
			nameRow.Value = oSlicer.Guid.ToString();
			outputRange.Value = members2d;
		}

		public void DeleteSlicer(DimensionSlicer oSlicer)
		{
			RemoveHiddenExcelName(oSlicer);
		}

		private void RemoveHiddenExcelName(DimensionSlicer oSlicer)
		{
			Worksheet ws = _workbook.Worksheets["TalmeVioSlicerSelections"];
			if (ws == null) return;
			// The column is deleted only when this slicer's GUID is found, so an empty column that
			// was merely reached by the scan is left alone.
			var col = GetColumnForHiddenOutput(oSlicer, ws, out var foundExisting);
			if (foundExisting)
				ws.DeleteColumns(col, col);
			// The defined name is removed only when the slicer has one; a missing name is skipped.
			if (oSlicer.ExcelName != null)
			{
				var oName = GetNameForOutput(oSlicer);
				oName?.Delete();
			}
		}
	}
}
