using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Model;
using static TalmeVio.Model.TableDataEntryPendingChange;
using TalmeVio.Resources;
using TalmeVio.Data.Access;
using System.Drawing;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Defines an object that encapsulates a table that has been configured in bulk data entry mode.
	/// </summary>
	public class TableDataEntryController
	{
		/// <summary>
		/// The table that is being controlled,
		/// </summary>
		public Table Table { get; private set; }

		/// <summary>
		/// The DataEngine to perform the commit operation.
		/// </summary>
		public DataEngine DataEngine { get; private set; }

		/// <summary>
		/// The worksheet that the table is placed onto.
		/// </summary>
		public Worksheet Sheet { get; private set; }


		/// <summary>
		/// Constructs an instance of the controller.
		/// </summary>
		/// <param name="table">The table that is being controlled.</param>
		/// <param name="de">The DataEngine</param>
		/// <param name="sheet">The worksheet that the table resides on.</param>
		public TableDataEntryController(Table table, DataEngine de, Worksheet sheet)
		{
			Table = table;
			DataEngine = de;
			Sheet = sheet;
		}

		/// <summary>
		/// Handles the update of the slicer cells.
		/// </summary>
		/// <param name="cell">The Slicer cell that has been changed.</param>
		/// <param name="selectedValue">The new unique name of the value.</param>
		public void HandleSlicerUpdate(Range cell, string selectedValue)
		{
			var props = DataEngine.GetMemberProps(Table.Query.Connection, selectedValue);

			// get column that was edited
			var col = Table.GetColumn(cell.Location);

			// see if we have a data entry column definition for the slicer update action
			var currColumnDefn = Table.DataEntryOptions.ColumnSettings.FirstOrDefault(cols => cols.Name.ToLower() == col.FieldName.ToLower());

			object memberCaption = null;
			// get the caption and update the cell, we will always be using this property
			if (props.ContainsKey("MEMBER_CAPTION"))
			{
				memberCaption = props["MEMBER_CAPTION"];
				cell.Value = memberCaption;				
			}

			// see if we are need to omit this column and use a different one
			string slicerColumn = string.IsNullOrEmpty(currColumnDefn.SlicerColumn) ? col.FieldName : currColumnDefn.SlicerColumn;

			// see if we are using a source value
			if (!string.IsNullOrEmpty(currColumnDefn.SlicerValueSource))
			{
				// The caption written to the cell stays as is; only the recorded value switches to
				// the chosen member property.
				memberCaption = props[currColumnDefn.SlicerValueSource];
			}

			AddChangedValue(cell, memberCaption, slicerColumn);
		}


		/// <summary>
		/// Handles the Add Row Button action.
		/// </summary>
		/// <returns></returns>
		public Range HandleAddRow()
		{
			// The data count is increased before the pending change, so Row is the zero-based
			// index of the new last row.
			Table.SpreadsheetDataCount += 1;
			// must store the last serialise info as cells will have been inserted.
			Table.StoreLastSerialiseInfo();

			// The new row is the last row of the data area; Bottom and Right are exclusive, so
			// Bottom - 1 and Right - 1 address the row just inserted and its last column.
			var newRow = Sheet.Cells[Table.DataArea.Bottom - 1, Table.DataArea.X, Table.DataArea.Bottom - 1, Table.DataArea.Right -1];
			// copy the row above into this one, including its formulae or values.
			foreach (Range r in newRow)
			{
				// Each new cell copies the formula and format of the cell directly above, so the
				// new row keeps the row pattern.
				var checkRow = r.Offset(-1, Directions.Vertical);
				if (checkRow.HasFormula)
				{
					r.FormulaR1C1 = checkRow.FormulaR1C1;
				}

				CellFormat.Apply(CellFormat.Get(checkRow), r);
			}

			// format the whole row with an empty row format
			CellFormat.Apply(newRow.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.TableDataEntryStyleEmptyRow), newRow);

			// add the pending change too
			var pending = new TableDataEntryPendingChange() { ChangeType = PendingChangeType.Insert, Row = Table.SpreadsheetDataCount - 1 };			
			Table.DataEntryOptions.PendingChanges.Add(pending);
			
			// after adding all the cells we don't know which bit of the row they have clicked so return the first cell.
			return newRow.FirstCell;
		}

		/// <summary>
		/// Handles the Remove Row action.
		/// </summary>
		/// <param name="row">The cell, with the mouse pointer in it when right clicked.</param>
		/// <returns></returns>
		public bool HandleDeleteRow(Range row)
		{
			// first work out the bits of the row to remove - can remove both table and non-table cells
			int deleterow = row.Location.Y - Table.DataArea.Y;

			// Rows at or beyond the retrieved key count were added in this session, so their
			// AddRow change is flagged rather than a delete being recorded; a row index with no
			// AddRow change gives null here.
			if (deleterow >= Table.DataEntryOptions.RetrievedKeys.Count)
			{
				// its an inserted row in pending changes
				var pending = Table.DataEntryOptions.PendingChanges.FirstOrDefault(c => c.ChangeType == PendingChangeType.Insert && c.Row == deleterow);
				pending.InsertDeleted = true;
			}
			else
			{
				// see if we have a pending change for this row, if not then add it
				var keys = Table.DataEntryOptions.GetRetrievedKeys(deleterow);
				// A row already marked for delete is not queued twice, so repeated deletes of the
				// same row produce one delete instruction.
				bool foundRow = Table.DataEntryOptions.PendingChanges.Any(c => c.KeysMatch(keys) && c.ChangeType == PendingChangeType.Delete);
				if (foundRow == false)
				{
					var pending = new TableDataEntryPendingChange() { ChangeType = PendingChangeType.Delete, Row = deleterow };
					pending.KeyValues.AddRange(keys);
					Table.DataEntryOptions.PendingChanges.Add(pending);
				}
			}

			Range changeRow = row.Worksheet.Cells[row.Location.Y, Table.DataArea.X, row.Location.Y, Table.DataArea.Right - 1];
			CellFormat.Apply(changeRow.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.TableDataEntryStyleDeletedRow), changeRow);
			return true;
		}

		/// <summary>
		/// Handles the Change Cell action.
		/// </summary>
		/// <param name="range">The range that has changed.</param>
		/// <param name="messages">Returns messages that have failed the validation.</param>
		/// <returns>If the cell change passes the validation that are defined in the data entry options.</returns>
		public bool HandleCellChange(Range range, List<string> messages)
		{
			bool isValid = true;
			foreach (Range changedCell in range)
			{
				// now get the changed column
				var col = Table.GetColumn(changedCell.Location);

				// A read-only column rejects the whole change and stops at the first such cell,
				// leaving later cells unrecorded.
				if (Table.DataEntryOptions.ReadonlyColumns.Any(c => c.ToLower() == col.FieldName.ToLower()))
				{
					isValid = false;
					messages.Add(TextResources.GetString("dataEntryReadonly"));
					break;
				}

				var currColumnDefn = Table.DataEntryOptions.ColumnSettings.FirstOrDefault(cols => cols.Name.ToLower() == col.FieldName.ToLower());
				if (currColumnDefn != null && currColumnDefn.IsValidated)
				{
                    // The cell value is pushed into the validation output and calculation rerun
                    // before ValidateCheck is read, so the check reflects the new value.
                    if (currColumnDefn.ValidateOutput?.IsValid ?? false)
                    {
                        currColumnDefn.ValidateOutput.Value = changedCell.Value;
                        this.Calculate();
                    }

                    if (currColumnDefn.ValidateCheck?.Value == false)
                    {
                        isValid = false;
                        // add the validation message
                        if (!string.IsNullOrEmpty(currColumnDefn.ValidateMessage?.Value))
                        {
                            messages.Add(currColumnDefn.ValidateMessage.Value);
                            break;
                        }
                        messages.Add(TextResources.GetString("dataEntryColumnInvalid"));
                        break;
                    }
				}

				// Slicer columns are recorded by HandleSlicerUpdate with the member property
				// value, so the raw caption typed into the cell is not recorded here.
				if (currColumnDefn == null || currColumnDefn.RestrictionType != TableDataEntryColumnOptions.TableDataEntryRestrictionType.Slicer)
				{
					AddChangedValue(changedCell, changedCell.Value, col.FieldName);
				}
			}
			if (isValid)
			{
				CellFormat.Apply(range.Worksheet.Workbook.GridFormats.GetCellFormat(GridFormatType.TableDataEntryStyleChanged), range);
			}
			return isValid;
		}

		protected virtual void Calculate()
		{
			// this is an overrideable function, run calculations here
		}

		/// <summary>
		/// Adds a value change to list of pending changes for the given range
		/// </summary>
		/// <param name="changedCell">The cell being changed.</param>
		/// <param name="newValue">The new value of the cell.</param>
		/// <param name="columnName">The name of the column being changed.</param>
		private void AddChangedValue(Range changedCell, object newValue, string columnName)
		{
			var row = changedCell.Location.Y - Table.DataArea.Y;

			// Retrieved rows are tracked by their key values, so later edits to the same row merge
			// into one pending change; added rows are found by row index instead.
			if (row < Table.DataEntryOptions.GetRetrievedKeysRowCount())
			{
				var keys = Table.DataEntryOptions.GetRetrievedKeys(row);
				var pendingChange = Table.DataEntryOptions.PendingChanges.FirstOrDefault(c => c.KeysMatch(keys));
				if (pendingChange == null)
				{
					pendingChange = new TableDataEntryPendingChange();
					pendingChange.KeyValues.AddRange(keys);
					Table.DataEntryOptions.PendingChanges.Add(pendingChange);

					pendingChange.ChangeType = PendingChangeType.Update;
					pendingChange.Row = row;
				}

				// The indexer overwrites earlier values, so only the last edit to a column is
				// sent.
				pendingChange.NewValues[columnName] = newValue;
			}
			else
			{
				// this is a non-retrieved row, so must be recorded against an insert
				var pendingChange = Table.DataEntryOptions.PendingChanges.FirstOrDefault(c => c.ChangeType == PendingChangeType.Insert && c.Row == row);

				// This assumes an AddRow change exists for this row index, as created by
				// HandleAddRow; otherwise pendingChange is null.
				pendingChange.NewValues[columnName] = newValue;
			}
		}

		/// <summary>
		/// Validates the values on the displayed rows, using criteria in the options that the spreadsheet was loaded with.
		/// </summary>
		/// <param name="outMessage">list of messages that are outputted from the calculation.</param>
		/// <returns>True if all the validation tests pass, else false.</returns>
		private bool ValidateRows(List<string> outMessage)
		{
			bool isValidated = true;
			if (Table.DataEntryOptions.IsRowValidated)
			{
				foreach (var changes in Table.DataEntryOptions.PendingChanges.Where(c => c.ChangeType != PendingChangeType.Delete && !c.InsertDeleted))
				{
					var rowRange = Sheet.Cells[Table.DataArea.Y + changes.Row, Table.DataArea.Left, Table.DataArea.Y + changes.Row, Table.DataArea.Right - 1];

					if (Table.DataEntryOptions.ValidateRowOutput != null && Table.DataEntryOptions.ValidateRowOutput.IsValid)
					{
						// pass the values of the row to the validation output, and recalculate so the
						// row check reflects this row.
						Table.DataEntryOptions.ValidateRowOutput.Value = rowRange.Value;
						this.Calculate();
					}

					if (Table.DataEntryOptions.ValidateRowCheck?.Value == false)
					{
						// Original formats are saved only on the first failure, so repeated
						// failures do not replace them with the error format.
						if (!changes.OldFormats.Any())
						{
							// stash the formats.
							foreach (Range r in rowRange)
							{
								changes.OldFormats.Add(CellFormat.Get(r));
							}
						}
						
						// table row failed validation
						isValidated = false;
						
						// highlight the row with an error format
						CellFormat.Apply(Sheet.Workbook.GridFormats.GetCellFormat(GridFormatType.TableDataEntryStyleChanged), rowRange);

						// indicate the reason with an inline comment.
						string message = TextResources.GetString("dataEntryRowFailedValidation");
						if (!string.IsNullOrEmpty(Table.DataEntryOptions.ValidateRowMessage?.Value))
						{
							message = Table.DataEntryOptions.ValidateRowMessage.Value;
						}

						if (Table.DataEntryOptions.ValidateRowInlineComment)
						{
							rowRange.FirstCell.Comment.Text = message;
						}

						if (Table.DataEntryOptions.ValidateRowMessageBox)
						{
							outMessage.Add(message);
						}

						// With stop-on-first-failure, later rows are neither validated nor have
						// their highlights reset.
						if (Table.DataEntryOptions.ValidateRowStopOnFirstFailure)
						{
							return false;
						}
					}
					else
					{
						// clear the validation comment
						if (Table.DataEntryOptions.ValidateRowInlineComment)
						{
							rowRange.FirstCell.ClearComments();
						}

						// reset the formats
						if (changes.OldFormats.Any())
						{
							int count = 0;
							foreach (Range r in rowRange)
							{

								// Formats are restored by cell position; cells beyond the saved
								// count keep their current format.
								if (count < changes.OldFormats.Count)
								{
									var oldFormat = changes.OldFormats[count];
									CellFormat.Apply(oldFormat, r);

									// An empty back colour in the saved format is set to
									// transparent explicitly so the error highlight does not
									// remain.
									if (oldFormat.BackColor.IsEmpty)
									{
										r.BackColor = Color.Transparent;
									}
								}
								count++;
							}
							changes.OldFormats.Clear();
						}
					}
					
				}
			}

			return isValidated;
		}

		/// <summary>
		/// Validates the values on the current set of tables.
		/// </summary>
		/// <param name="messages">Any messages from the validation.</param>
		/// <returns>True if all the validation tests pass, else false.</returns>
		private bool ValidateTable(List<string> messages)
		{
			if (Table.DataEntryOptions.IsTableValidated)
			{
				if (Table.DataEntryOptions.ValidateTableCheck?.Value == false)
				{
					if (string.IsNullOrEmpty(Table.DataEntryOptions.ValidateTableMessage?.Value))
					{
						messages.Add(TextResources.GetString("dataEntryTableNotValid"));
					}
					else
					{
						messages.Add(Table.DataEntryOptions.ValidateTableMessage.Value);
					}
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Updates the pending changes from that contain calculated columns
		/// </summary>
		private void UpdateCalculatedColumns()
		{
			if (Table.DataEntryOptions.ColumnSettings.Any(col => col.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Calculation))
			{
				foreach (var changes in Table.DataEntryOptions.PendingChanges.Where(c => !c.InsertDeleted && c.ChangeType != PendingChangeType.Delete))
				{
					foreach (TableDataEntryColumnOptions calcCols in Table.DataEntryOptions.ColumnSettings.Where(col => col.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.Calculation))
					{
						// find the client calculation that matches the calculation column
						var calc = Table.ClientCalculations.FirstOrDefault(ca => ca.Title.ToLower() == calcCols.CalculationColumn.ToLower());
						if (calc != null)
						{
							// now find the column in the table that holds the calculation
							var foundCol = Table.SpreadsheetColumns.FirstOrDefault(ec => ec.FieldName == calc.Guid.ToString());

							// The calculated value is read from the sheet column whose field name
							// is the calculation's Guid, at the pending change's row.
							var value = Sheet.Cells[Table.DataArea.Y + changes.Row, Table.DataArea.X + Table.SpreadsheetColumns.IndexOf(foundCol)].Value;
							int keyIndex = Table.DataEntryOptions.KeyColumns.FindIndex(kc => kc.ToLower() == calcCols.Name.ToLower());
							// When the calculated column is a key column, its value replaces the
							// key so updates and deletes match on the calculated value.
							if (keyIndex >= 0)
							{
								// the calculcation is to be used as a key, so insert it there
								changes.KeyValues[keyIndex] = value;
							}
							else
							{
								// the update will have the calculated value in it.
								changes.NewValues[calcCols.Name] = value;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Commits the changes to the database via the DataEngine. Also, performs co-incline validations that were indicated
		/// via the load function.
		/// </summary>
		/// <param name="messages">Returns any validation messages that occurred.</param>
		/// <returns>If the commit was successful.</returns>
		public bool CommitChanges(List<string> messages)
		{
			// Calculations run first so calculated columns and validation outputs hold current
			// values before UpdateCalculatedColumns copies them and the checks read them.
			Calculate();
			UpdateCalculatedColumns();

			// first see if we are conicline valid
			if (!ValidateTable(messages))
			{
				return false;
			}

			// now validate each row?
			if (!ValidateRows(messages))
			{
				return false;
			}

			// now get all the changes, grouped by updated columns.
			var changedUpdates = Table.DataEntryOptions.PendingChanges.Where(c => c.ChangeType == PendingChangeType.Update).Select(c => c.GetChangedColumnKey()).Distinct();
			
			List<TableDataEntryUpdateInstruction> allUpdates = new List<TableDataEntryUpdateInstruction>();
			List<TableDataEntryDeleteInstruction> allDeletes = new List<TableDataEntryDeleteInstruction>();
			List<TableDataEntryInsertInstruction> allInserts = new List<TableDataEntryInsertInstruction>();

			// Updates are grouped by the set of changed columns so each instruction carries one
			// column list and a value row per pending change in the same order.
			foreach (var updatedColGroup in changedUpdates)
			{
				// get all the pending updates that match the columns.
				var updates = Table.DataEntryOptions.PendingChanges.Where(c => c.GetChangedColumnKey() == updatedColGroup && c.ChangeType == TableDataEntryPendingChange.PendingChangeType.Update);

				// define lists for this update type.
				bool first = true;
				IEnumerable<string> allCols = null;
				IEnumerable<string> changedCols = null;
				List<List<object>> allUpdateValues = new List<List<object>>();

				foreach (var upd in updates)
				{
					if (first)
					{
						// Key columns come first, then changed columns not already keys; Union
						// drops a changed key column so each column appears once and key values
						// are taken from KeyValues, not NewValues.
						allCols = Table.DataEntryOptions.KeyColumns.Union(upd.NewValues.Keys).Distinct();
						changedCols = upd.NewValues.Keys.ToList();
						first = false;
					}

					// the values will need to be in the order of the keys, then the updated columns.
					List<object> allValues = new List<object>();
					foreach (var col in allCols)
					{
						// Each value row follows allCols order: for keys the value comes from
						// KeyValues by its position in KeyColumns, otherwise from NewValues. A
						// group shares its column key, so every member has the same NewValues keys
						// as the first.
						if (Table.DataEntryOptions.KeyColumns.Contains(col))
						{
							allValues.Add(upd.KeyValues[Table.DataEntryOptions.KeyColumns.IndexOf(col)]);
						}
						else
						{
							allValues.Add(upd.NewValues[col]);
						}
					}
					allUpdateValues.Add(allValues);
				}

				if (allCols != null)
				{
					var updateInstruction = new TableDataEntryUpdateInstruction()
					{
						AllColumns = allCols,
						UpdatedColumns = changedCols,
						UpdateValues = allUpdateValues
					};
					allUpdates.Add(updateInstruction);
				}
			}

			// process any deletes.
			foreach (var delete in Table.DataEntryOptions.PendingChanges.Where(c => c.ChangeType == TableDataEntryPendingChange.PendingChangeType.Delete))
			{
				var deleteInstruction = new TableDataEntryDeleteInstruction();
				deleteInstruction.KeyValues = delete.KeyValues.ToList();
				allDeletes.Add(deleteInstruction);
			}

			// now process any inserts
			var insertPending = Table.DataEntryOptions.PendingChanges.Where(c => c.ChangeType == TableDataEntryPendingChange.PendingChangeType.Insert && !c.InsertDeleted);
			var insertGroups = insertPending.Select(c => c.GetChangedColumnKey()).Distinct();
			foreach (var insertGroup in insertGroups)
			{
				// get all the pending inserts that match the columns.
				var inserts = insertPending.Where(c => c.GetChangedColumnKey() == insertGroup);

				// define lists for this insert type.
				bool first = true;
				IEnumerable<string> insertColumns = null;
				List<List<object>> allInsertValues = new List<List<object>>();

				foreach (var insert in inserts)
				{
					if (first)
					{
						insertColumns = insert.NewValues.Keys.ToList();
						first = false;
					}

					// the values will need to be in the order of the inserted columns.
					List<object> allValues = new List<object>();
					foreach (var col in insertColumns)
					{
						allValues.Add(insert.NewValues[col]);
					}
					allInsertValues.Add(allValues);
				}

				// An added row with no edited cells has no columns and yields no insert
				// instruction.
				if (insertColumns != null && insertColumns.Any())
				{
					var updateInsert = new TableDataEntryInsertInstruction() { InsertedColumns = insertColumns, InsertedValues = allInsertValues };
					allInserts.Add(updateInsert);
				}
			}


			DataEngine.ExecuteRelationalUpdates(Table.Query, allUpdates, allDeletes, allInserts, Table.DataEntryOptions.KeyColumns, Table.DataEntryOptions.Table);
			// Pending changes are cleared only after the data engine call returns; if it throws,
			// they remain for another attempt.
			Table.DataEntryOptions.PendingChanges.Clear();

			return true;
		}

		/// <summary>
		/// Sets up a data validation picklist against the supplied range.
		/// </summary>
		/// <param name="selection">The range to set up the picklist against.</param>
		/// <returns>The column definition settings for the column.</returns>
		public TableDataEntryColumnOptions SetupPicklist(Range selection)
		{
			var col = Table.GetColumn(selection.Location);
			var currColumnDefn = Table.DataEntryOptions.ColumnSettings.FirstOrDefault(cols => cols.Name.ToLower() == col.FieldName.ToLower());
			if (currColumnDefn != null)
			{
				if (currColumnDefn.RestrictionType == TableDataEntryColumnOptions.TableDataEntryRestrictionType.List)
				{
					string dataValidationString = "";
					object listValues = currColumnDefn.ListItems;

					if (listValues is RangeVariable rangeVariable)
					{
						// Only a range variable gives list items; any other ListItems value leaves
						// an empty formula.
						dataValidationString = "=" + rangeVariable.Address;
					}
					else
					{
						dataValidationString = "";
					}
					
					// put data validation onto the column.
					selection.Validation.Delete();
					selection.Validation.Add(Model.Validation.Types.List, Model.Validation.AlertStyles.Stop, Model.Validation.Operators.Between, dataValidationString, null); // NB: Do not localise here, it is a Validation text
				}
			}
			return currColumnDefn;
		}
	}
}
