using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.Controller;
using TalmeVio.Controller.Writeback;
using System.Globalization;
using Worksheet = TalmeVio.Excel.Model.Worksheet;
using WritebackOptions = TalmeVio.Model.WritebackOptions;

namespace TalmeVio.Excel.Controller
{
	/// <summary>
	/// Freestyle Report Controller
	/// </summary>
	public class FreestyleReportController : TalmeVio.Controller.FreestyleReportController
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="dataEngine">The Data Engine.</param>
		/// <param name="book">The book that contains the report.</param>
		/// <param name="freeRep">The Freestyle report that we're controlling.</param>
		public FreestyleReportController(DataEngine dataEngine, TalmeVio.Model.Workbook book, FreestyleReport freeRep)
		: base(dataEngine, book, freeRep)
		{
		}

		#region grid conversion
		/// <summary>
		/// This creates the left indent and member property header requirements of grids that have recently
		/// been converted to Freestyle.
		/// </summary>
		/// <param name="grid">Grid to fix.</param>
		/// <param name="sheet">Sheet the grid is on.</param>
		public void FixAfterGridConversion(Grid grid, Worksheet sheet)
		{
			// Order matters: the header and null conversions read member positions from the grid,
			// and invalid members are cleared last so that they are removed after every rewrite
			// has run.
			CreateFilterMemberFormulae(grid, sheet);
			ConvertMemberPropertyHeaders(grid, sheet);
			RemoveGridMemberDecoration(grid, sheet);
			RemoveMemberPropertiesFromSameCell(grid, sheet);
			ConvertNullMemberProperties(grid, sheet);
			DecorateConvertedFreestyle(grid, sheet);
			if (HasNonCubeMembers(grid, out IEnumerable<MemberInfo> invalidMembers))
			{
				RemoveInvalidMembers(grid, sheet, invalidMembers);
			}
		}

		private void CreateFilterMemberFormulae(Grid grid, Worksheet sheet)
		{
			// The index is kept with each dimension because it is both the list index into
			// filterMemberValues and the row offset below the filters origin.
			var nonTotalFilters = grid.Report.Axes[Axes.Filters].Dimensions.Select((dim, idx) => (dim, idx)).Where(dimAndIdx => dimAndIdx.dim.GetSelectionCount() > 1);
			if (nonTotalFilters.Any())
			{
				// Get where the Filters member area starts
				Point filterMembersOrigin = grid.GetFiltersOrigin();
				// For each filter on the report, list the values...
				List<List<string>> filterMemberValues = dataEngine.GetFilterMembers(grid.Report, false);

				foreach (var (dim, idx) in nonTotalFilters)
				{
					// A filter with a single member gets no formula, even if its selection count
					// is above one.
					if (filterMemberValues[idx].Count > 1)
					{
						// Build up the XL3Member for this filter as a formula
						string rowXl3MemberFormula = @"=XL3Member(";
						rowXl3MemberFormula += grid.Report.Connection.Id.ToString(CultureInfo.InvariantCulture);
						rowXl3MemberFormula += ", " + SpreadsheetCommon.EscapeString(dim.UniqueName);
						foreach (string memberValue in filterMemberValues[idx])
						{
							rowXl3MemberFormula += ", " + SpreadsheetCommon.EscapeString(memberValue);
						}
						rowXl3MemberFormula += ")";

						// Get where the member should go, just to the right of the found filters area
						Point filterMemberLocation = new Point(filterMembersOrigin.X + 1, filterMembersOrigin.Y + idx);
						// Add the formula
						sheet.Cells[filterMemberLocation].Formula = rowXl3MemberFormula;
					}
				}
			}
		}

		/// <summary>
		/// Looks at all of the row and column member properties in the report converted from a grid.
		/// If the member properties are in a separate cell, then write the property caption into each member property header.
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		private void ConvertMemberPropertyHeaders(Grid grid, Worksheet sheet)
		{
			if (!grid.MemberPropertyInSeperateCell)
			{
				return;
			}

			TalmeVio.Data.Connection conn = grid.Report.Connection;
			grid.GetGridAreas(out _, out _, out _, out _, out var colMemberRects, out _, out _, out _, out var rowMemberRects, out _, out _);

			// Avoid the need for null checks everywhere.
			colMemberRects = colMemberRects ?? new List<Rectangle>();
			rowMemberRects = rowMemberRects ?? new List<Rectangle>();
			foreach (var rect in colMemberRects.Concat(rowMemberRects))
			{
				for (int x = rect.Left; x < rect.Right; x++)
				{
					for (int y = rect.Top; y < rect.Bottom; y++)
					{
						var rangeAddress = new Point(x, y);
						grid.GetMemberPropertyPosition(rangeAddress, out Axes axis, out int axisMemberListIndex, out int memberPropertyListIndex, out _);

						// If this range is a member property header
						if (axis == Axes.Columns || axis == Axes.Rows)
						{
							List<MemberInfoList> axisMembers = grid.MembersOnAxis(axis);

							// The null-conditional gives null when there are no properties, so the
							// comparison is false and the cell is skipped.
							if (axisMemberListIndex < axisMembers.Count && memberPropertyListIndex < axisMembers[axisMemberListIndex].Properties?.Count)
							{
								// Get the Member Property UniqueName
								string memberPropertyUniqueName = axisMembers[axisMemberListIndex].Properties[memberPropertyListIndex];
								Dictionary<string, string> memberPropertyProperties = dataEngine.GetMemberPropertyProps(conn, memberPropertyUniqueName);
								// Get the member property caption - hierarchy name from the database
								string hierarchyName = dataEngine.GetHierProp(conn, memberPropertyProperties["HIERARCHY_UNIQUE_NAME"], "HIERARCHY_CAPTION");
								// Get the caption of the property - escape for excel formula
								string propertyName = memberPropertyProperties["PROPERTY_CAPTION"];
								// Create the property caption text, and put it in the cell,
								string propertyCaption = hierarchyName + ":" + propertyName;
								// The leading apostrophe makes the sheet keep the caption as text,
								// so a caption that looks like a number or formula is not
								// converted.
								sheet.Cells[rangeAddress].Value = "'" + propertyCaption;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes Indent formatting, Membertree tie in and drill indicators from the grid converted into freestyle.
		/// This is the opposite of <see cref="PublicRangeCommands.ApplyGridProperties(TalmeVio.Model.Grid,TalmeVio.Model.Worksheet,TalmeVio.Model.Range)"/>.
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		private static void RemoveGridMemberDecoration(Grid grid, Worksheet sheet)
		{
			// Drill indicators and space indents are both leading characters, so one TrimStart
			// removes them; Distinct drops the space when both apply.
			IEnumerable<char> charsPotentiallyAdded = Enumerable.Empty<char>();
			if (grid.ShowDrillIndicator)
			{
				charsPotentiallyAdded = charsPotentiallyAdded.Concat(new char[] { '+', '-', ' ' });
			}

			// Must match the condition in DecorateConvertedFreestyle, which restores indentation
			// as a cell indent level after the spaces are stripped.
			if (grid.IndentDrilledMembers && grid.IndentSpaces > 0 && !grid.IndentUsingCellIndent)
			{
				charsPotentiallyAdded = charsPotentiallyAdded.Concat(new char[] { ' ' });
			}

			if (charsPotentiallyAdded.Any())
			{
				char[] toRemove = charsPotentiallyAdded.Distinct().ToArray();
				grid.GetGridAreas(out _, out _, out _, out var colMemberRects, out _, out _, out _, out var rowMemberRects, out _, out _, out _);
				foreach (Rectangle memberRect in colMemberRects.Concat(rowMemberRects))
				{
					foreach (TalmeVio.Model.Range cell in sheet.Cells[memberRect])
					{
						if (cell.Value is string cellText && cellText.Length > 0)
						{
							// TrimStart removes every leading character in the set, so a caption
							// that really begins with a space, '+' or '-' loses it too.
							cellText = cellText.TrimStart(toRemove);
							cell.Value = "'" + cellText;
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes MemberProperty values on Columns or Rows
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		private static void RemoveMemberPropertiesFromSameCell(Grid grid, Worksheet sheet)
		{
			// Skip if properties are in their own cell
			if (grid.MemberPropertyInSeperateCell)
			{
				return;
			}
			// Skip if there are no Member Properties
			if (grid.MembersOnColumns == null || grid.MembersOnRows == null)
			{
				return;
			}

			if (grid.MembersOnColumns.Any(mems => mems.Properties?.Count > 0))
			{
				// Get the first range of all the columns member areas
				foreach (var (memberRect, dimMems) in grid.GetMemberAreas(Axes.Columns).Zip(grid.MembersOnColumns, (rect, dimMems) => (rect, dimMems)))
				{
					// If member listing is empty for column, skip this dimension
					if ((dimMems.Properties?.Count ?? 0) == 0 || memberRect.Height == 0)
					{
						continue;
					}
					var topLeft = memberRect.Location;

					// Go through each row grid area (row of column members) removing member properties
					for (int i = 0; i < dimMems.Count; i++)
					{
						// Only normal members are rewritten; other member types keep their cell
						// text.
						if (dimMems[i].MemberType == MemberInfo.MemberTypes.Member)
						{
							// Column members run across, so member i is i columns to the right of
							// the area's top-left cell.
							var caption = new Point(topLeft.X + i, topLeft.Y);
							TalmeVio.Model.Range range = sheet.Cells[caption];
							// Empty cells are left empty instead of receiving a caption.
							if (range.ValueType != CellValueTypes.Empty)
							{
								range.Value = "'" + dimMems[i].Caption;
							}
						}
					}
				}
			}

			if (grid.MembersOnRows.Any(mems => mems.Properties?.Count > 0))
			{
				foreach (var (memberRect, dimMems) in grid.GetMemberAreas(Axes.Rows).Zip(grid.MembersOnRows, (rect, dimMems) => (rect, dimMems)))
				{
					// If member listing is empty for row, skip this dimension
					if ((dimMems.Properties?.Count ?? 0) == 0 || memberRect.Width == 0)
					{
						continue;
					}
					var topLeft = memberRect.Location;

					// Go through each column grid area (column of row members) removing member properties
					for (int i = 0; i < dimMems.Count; i++)
					{
						if (dimMems[i].MemberType == MemberInfo.MemberTypes.Member)
						{
							// Row members run down, so member i is i rows below the area's
							// top-left cell.
							var caption = new Point(topLeft.X, topLeft.Y + i);
							TalmeVio.Model.Range range = sheet.Cells[caption];
							if (range.ValueType != CellValueTypes.Empty)
							{
								range.Value = "'" + dimMems[i].Caption;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// When MemberProperties are moved to their own cell, they are set to "(null)" in the grid data area,
		/// this will change the values of (null) and null ( the latter is a result of mondrian missing out some dimensions) to empty string.
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		private static void ConvertNullMemberProperties(Grid grid, Worksheet sheet)
		{
			// Skip if member properties are not in separate cell
			if (!grid.MemberPropertyInSeperateCell)
			{
				return;
			}
			// Skip if there are no Member Properties
			if (grid.MembersOnColumns == null || grid.MembersOnRows == null)
			{
				return;
			}

			// Get the Column Memebers area
			grid.GetGridAreas(out _, out _, out _, out _, out _, out var colMemberRects, out _, out _, out _, out var rowMemberRects, out _);

			// Areas with no width or height are skipped, because they have no value array to read.
			foreach (Rectangle rect in colMemberRects.Concat(rowMemberRects).Where(rect => rect.Width > 0 && rect.Height > 0))
			{
				object[,] values = sheet.Cells[rect].ValueArray;
				// The value array bounds may start at one, so positions are shifted by the lower
				// bounds when written back to the sheet.
				int firstDimension = values.GetLowerBound(0);
				int lastDimension = values.GetUpperBound(0);
				int firstRank = values.GetLowerBound(1);
				int lastRank = values.GetUpperBound(1);
				for (int dimension = firstDimension; dimension <= lastDimension; ++dimension)
				{
					for (int rank = firstRank; rank <= lastRank; ++rank)
					{
						object value = values[dimension, rank];
						object newValue = null;
						// A null cell or the "(null)" placeholder becomes a lone apostrophe, which
						// the sheet shows as an empty text cell.
						if (value == null || "(null)".Equals(value))
						{
							newValue = "'";
						}
						else if (!(value is string))
						{
							// Numbers and dates are formatted with the workbook culture so that
							// the text matches what the cell displayed; strings keep their value.
							if (value is IFormattable formattableValue)
							{
								newValue = "'" + formattableValue.ToString(null, sheet.Workbook.CurrentCulture);
							}
							else
							{
								newValue = "'" + value.ToString();
							}
						}
						if (newValue != null)
						{
							sheet.Cells[rect.Top + dimension - firstDimension, rect.Left + rank - firstRank].Value = newValue;
						}
					}
				}
			}
		}

		/// <summary>
		/// Decorates the converted Grid with Indentations and Spy formulae, where suitable.
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		private static void DecorateConvertedFreestyle(Grid grid, Worksheet sheet)
		{
			if (grid.IndentDrilledMembers && grid.IndentSpaces > 0 && !grid.IndentUsingCellIndent)
			{
				foreach (var (memberRect, dimMems) in grid.GetMemberAreas(Axes.Rows).Zip(grid.MembersOnRows, (rect, dimMems) => (rect, dimMems)))
				{
					var cellAddress = memberRect.Location;
					foreach (var rowMember in dimMems)
					{
						// Level 0 members keep their current indent; deeper levels get one indent
						// step per level.
						if (rowMember.LevelNumber > 0)
						{
							sheet.Cells[cellAddress].IndentLevel = rowMember.LevelNumber;
						}

						// Offset changes only this local copy of the location, moving it one row
						// down for the next member.
						cellAddress.Offset(0, 1);
					}
				}
			}
		}



		/// <summary>
		/// Removes non-cube members from the grid converted into freestyle.
		/// </summary>
		/// <param name="grid">Grid defining report.</param>
		/// <param name="sheet">The worksheet the grid is displayed on.</param>
		/// <param name="invalidMembers">The invalid members that were in the grid we are converting.</param>
		private static void RemoveInvalidMembers(Grid grid, Worksheet sheet, IEnumerable<MemberInfo> invalidMembers)
		{
			// Set for quick lookup.
			HashSet<string> invalidMembersUniqueNames = invalidMembers.Select(mem => mem.UniqueName).ToHashSet();
			// Only columns and rows are cleared; filter members are left as they are.
			Axes[] axes = new Axes[] { Axes.Columns, Axes.Rows };
			Rectangle dataArea = grid.GetDataArea();
			foreach (Axes axis in axes)
			{
				Point memberAreaOrigin = axis == Axes.Columns ? grid.GetColumnsMemberOrigin() : grid.GetRowsMemberOrigin();

				// Get all the member areas for this axis.
				IEnumerable<Rectangle> memberAreas = grid.GetMemberAreas(axis);
				List<MemberInfoList> axisMembers = grid.MembersOnAxis(axis);

				// Go through all dimensions on that axis.
				foreach (var (rect, dimMems) in memberAreas.Zip(axisMembers, (rect, dimMems) => (rect, dimMems)))
				{
					// Remove all invalid members if there are any, starting from the left.
					for (int memberIndex = 0; memberIndex < dimMems.Count; memberIndex++)
					{
						if (invalidMembersUniqueNames.Contains(dimMems[memberIndex].UniqueName))
						{
							// If this is a Columns axis...
							if (axis == Axes.Columns)
							{
								// ...remove all the members in the same position of of the column membersList above the data area.
								TalmeVio.Model.Range memberRange = sheet.Cells[memberAreaOrigin.Y, memberAreaOrigin.X + memberIndex, dataArea.Top - 1, memberAreaOrigin.X + memberIndex];

								// Remove from Columns.
								memberRange.ClearContents();
							}
							else
							{
								// ...remove all the members in the same position of of the row membersList to the left of the data area.
								TalmeVio.Model.Range memberRange = sheet.Cells[memberAreaOrigin.Y + memberIndex, memberAreaOrigin.X, memberAreaOrigin.Y + memberIndex, dataArea.Left - 1];
								memberRange.ClearContents();
							}
						}
					}
				}
			}
		}
		#endregion grid conversion

		/// <summary>
		/// Models a write to a cell in this freestyle report.
		/// </summary>
		public void Writeback(TalmeVio.Model.Range targetRange, List<(Rectangle rectangle, object oldValue)> rangeOldValues = null, bool addSpy = true)
		{
			Microsoft.Office.Interop.Excel.Application app = ((Excel.Model.Workbook)book).ExcelWorkbook.Application;
			// Screen updates and events stay suspended for the whole write, so the cell reads and
			// writes below do not fire further change handling.
			using (new ExcelHideUpdate(app, SuspendItems.All))
			{
				Connection conn = freeRep.Connection;
				WritebackOptions wbo = freeRep.WritebackOptions;
				List<Data.ValueTuple> valueTuplesToWrite = new List<Data.ValueTuple>();
				List<TalmeVio.Model.Range> targetRanges = new List<TalmeVio.Model.Range>();
				TalmeVio.Controller.Writeback.WritebackController wbc = new TalmeVio.Controller.Writeback.WritebackController(dataEngine, book, conn);
				CellFormat wbChanged = book.GridFormats.GetCellFormat(GridFormatType.UpdatedSelf);
				string[] dimensionUniqueNames = null;
				bool writesOutsideDataArea = false;
				foreach (TalmeVio.Model.Range cell in targetRange)
				{
					// An empty cell is skipped; in write-only mode with DeleteClearsNulls it also
					// drops any pending offline write for that address.
					if (CheckEmptyCell(cell))
					{
						continue;
					}

					// A null intersection means the cell is outside the data area, which changes
					// how initial values are obtained.
					if (freeRep.DataArea?.Intersect(cell) == null)
					{
						writesOutsideDataArea = true;
					}

					if (GetCellInfo(cell, out var cellInfo) == false)
					{
						continue;
					}

					// Dimension names are taken from the first writeable cell only, and every
					// later cell is checked against this same order.
					if (dimensionUniqueNames == null)
					{
						dimensionUniqueNames = cellInfo.Select(c => c.HierUn).ToArray();
					}

					string[] memberUniqueNames = cellInfo.Select(c => c.MemUn).ToArray();
					if (!wbc.IsTupleWriteable(conn, wbo, memberUniqueNames, dimensionUniqueNames))
					{
						// One unwriteable cell aborts the whole write before anything is sent or
						// formatted.
						throw new WritebackException(cell.GetAddress(true, true) + " is not writeable");
					}

					object newValue = cell.Value;

					// With no supplied old values, this initial value may be replaced further down
					// before change detection runs.
					object valueAtDatabase = WritebackController.GetInitialValue(rangeOldValues, cell.Location);
					Data.ValueTuple valueTuple;
					// If this is a range-based value tuple, pass in all the information we'll need later.
					if (cell.HasFormula)
					{
						valueTuple = new RangeBasedValueTuple(cell, memberUniqueNames, wbo.SpreadMethod, wbo.WeightExpression, cellInfo.Select(c => c.Axis).ToArray(), cell.GetAddress(), cell.Formula);
					}
					else
					{
						valueTuple = new Data.ValueTuple(valueAtDatabase, newValue, memberUniqueNames, wbo.SpreadMethod, wbo.WeightExpression, cellInfo.Select(c => c.Axis).ToArray(), cell.GetAddress(), cell.HasFormula ? cell.Formula : null);
					}

					valueTuplesToWrite.Add(valueTuple);
					targetRanges.Add(cell);
				}

				if (valueTuplesToWrite.Count == 0)
				{
					return;  // nothing to write
				}

				// Copy all cell formats for potential reset.
				List<CellFormat> cellFormats = targetRanges.Select(c =>
				{
					CellFormat cellFormat = new CellFormat();
					cellFormat.Merge(c);
					return cellFormat;
				}).ToList();

				// Get all values if we're not supplied old ranges (for undoing later), 
				// and update resulting in WritebackController's value being substituted for Grid's actual 'new' value.
				if (rangeOldValues == null)
				{
					// In write-only mode, or when some cell lies outside the data area, the sheet
					// cannot supply the database value, so the controller fills in initial values
					// where it can.
					if (freeRep.WritebackOptions.WriteOnlyMode || writesOutsideDataArea)
					{
						wbc.UpdateOriginalValuesIfSupported(freeRep.Connection, valueTuplesToWrite);
					}
					else
					{
						// Undo any 'originally db values replaced' restore the database values, before reading them ourselves.
						WritebackController swbc = new WritebackController(dataEngine);
						// Restores any database values that were shown in place of edits before
						// the loop below reads the cells, so that InitialValue holds the database
						// value and not an earlier pending edit.
						swbc.UndoSilently(app);

						// Get the current values at the db before writing.
						for (int i = 0; i < targetRanges.Count; i++)
						{
							TalmeVio.Model.Range range = targetRanges[i];
							object originalValue;
							// Short-circuit order matters: the argument check only runs on XL3Link
							// formulas, and only the boolean-toggle query type has its value
							// converted.
							if (range.HasFormula && range.Formula.StartsWith("=XL3Link(") &&
								book.ArgumentSniffer.EvaluateXL3LinkArguments(range, out _, out _, out var queryType, out _, out _) && queryType == (int)TalmeVio.Model.SpreadsheetFunctions.LinkType.ToggleBoolean)
							{
								// Boolean values are represented in Freestyle/Grids as boolean in double quotes, i.e. Case Sensetive,"false" or "TRUE". 
								// By not removing the quotes we treat them as text strings, since they never change, there is no need to adjust them.
								originalValue = LinkController.GetBooleanToggleValue(range.Value);
							}
							else
							{
								originalValue = range.Value;
							}
							// Index i lines up with the tuple created for the same cell, because
							// both lists were filled together in the loop above.
							valueTuplesToWrite[i].InitialValue = originalValue;
						}
					}
				}

				// Remove value tuples that have no change - these might be inherited read/write areas with same values.
				Worksheet ws = (Worksheet)targetRange.Worksheet;
				// Walks backwards so that RemoveAt on the two parallel lists never shifts an index
				// still to be visited; valueTuplesToWrite, targetRanges and cellFormats must stay
				// aligned by index.
				for (int i = targetRanges.Count - 1; i > -1; i--)
				{
					var valueTupleToCheckChange = valueTuplesToWrite[i];
					// A cell whose database value equals its new value gets its saved format back
					// and is dropped, so it is neither written nor marked as changed.
					if (object.Equals(valueTupleToCheckChange.InitialValue, valueTupleToCheckChange.NewValue))
					{
						TalmeVio.Model.Range range = ws.Cells[valueTupleToCheckChange.CellAddress];
						CellFormat.Apply(cellFormats[i], range);
						CellFormat.ApplyUnsetProperties(cellFormats[i], range);
						valueTuplesToWrite.RemoveAt(i);
						targetRanges.RemoveAt(i);
					}
				}

				if (valueTuplesToWrite.Count > 0)
				{
					// If it's not offline mode, write it to the database immediately.
					if (wbo.EntryMode == WritebackEntryMode.OnGrid)
					{
						wbc.WritebackCells(new WritebackEventArgs(conn, wbo, valueTuplesToWrite));
					} // else it's offline mode
					else
					{
						// Write the change formatting.
						if (wbChanged != null)
						{
							// Store the current writeback formatting.
							foreach (Data.ValueTuple vt in valueTuplesToWrite)
							{
								TalmeVio.Model.Range range = ws.Cells[vt.CellAddress];
								CellFormat cellFormat = new CellFormat();
								cellFormat.Merge(range);
								freeRep.OfflineWriteFormats.Add((vt.CellAddress, cellFormat));
							}
							// Now apply changed-value formatting to the ranges
							if (freeRep.ApplyFormatsWriteback)
							{
								CellFormat.Apply(wbChanged, TalmeVio.Model.Range.UnionAll(targetRanges));
							}
						}

						// Store the offline write along with its old value, and other dependant information.
						// If RangeBasedValueTuple, check that it wasn't already stored via another Change event cascade.
						var valueTuplesToAdd = valueTuplesToWrite.Where(w => !(w is RangeBasedValueTuple rvt) || !freeRep.OfflineWrites.OfType<RangeBasedValueTuple>().Any(existing => existing.Range == rvt.Range));
						freeRep.OfflineWrites.AddRange(valueTuplesToAdd);

						if (addSpy)
						{
							// The spy formula is set only when there is a range-based tuple, since
							// those depend on a formula that has to be tracked.
							if (valueTuplesToWrite.Any(w => w is RangeBasedValueTuple))
							{
								((Excel.Model.Workbook)book).SetXL3SpyFormula("freestylewriteback", freeRep, targetRange);
							}
						}
					}
				}

				// Apply the formatting to the new values.
				wbc.RedoWrites(targetRanges, valueTuplesToWrite, false);
			}
		}

		private bool CheckEmptyCell(TalmeVio.Model.Range range)
		{
			if (range.ValueType == CellValueTypes.Empty)
			{
				if (freeRep.WritebackOptions.WriteOnlyMode && freeRep.WritebackOptions.DeleteClearsNulls)
				{
					freeRep.OfflineWrites.RemoveAll(w => w.CellAddress == range.GetAddress());
					Excel.Model.Workbook workbook = (Excel.Model.Workbook)book;
					// When no offline writes remain, the spy formula is cleared for the whole
					// report; otherwise only for this cell.
					if (freeRep.OfflineWrites.Count == 0)
					{
						workbook.ClearXL3SpyFormula("gridwriteback", freeRep);
					}
					else
					{
						workbook.ClearXL3SpyFormula("gridwriteback", freeRep, range);
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Commit any pending offline writes for this report. If <paramref name="writes"/> is null, then this method will instead query the 
		/// offline writes stored in the FreestyleReport that this object controls.
		/// </summary>
		/// <param name="writes">Offline Writes to commit.</param>
		public override void CommitWriteback(WritebackEventArgs writes = null)
		{
			using (new ExcelHideUpdate(((Excel.Model.Workbook)book).ExcelWorkbook.Application))
			{
				base.CommitWriteback(writes);
			}
		}

		/// <summary>
		/// Remove write backs from the provided reports.
		/// </summary>
		/// <param name="writes">Writes to delete</param>
		public override void DeleteWrites(List<Data.ValueTuple> writes)
		{
			using (new ExcelHideUpdate(((Excel.Model.Workbook)book).ExcelWorkbook.Application))
			{
				base.DeleteWrites(writes);
			}
		}
		/// <inheritdoc />
		public void HandleRangeBasedWriteback(TalmeVio.Model.Range targetRange)
		{
			if (freeRep.WritebackOptions.AllowWriteback)
			{
				if (freeRep.DataArea?.Intersect(targetRange) != null)
				{
					if (targetRange.HasFormula)
					{
						// A range already stored as an offline range-based write is not queued
						// again for refresh.
						if (!freeRep.OfflineWrites.Any(vt => vt is RangeBasedValueTuple rvt && rvt.Range == targetRange))
						{
							if (!freeRep.RangeWritesToRefresh.Contains(targetRange))
							{
								freeRep.RangeWritesToRefresh.Add(targetRange);
							}
						}
					}
					else
					{
						// A range whose formula was replaced by a value stops being refreshed.
						freeRep.RangeWritesToRefresh.RemoveAll(r => r == targetRange);
					}
				}
			}
		}
	}
}
