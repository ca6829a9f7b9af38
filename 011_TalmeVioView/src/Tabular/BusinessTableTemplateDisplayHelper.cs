/*
 * Fills the cell grid for a table laid out by a business table template. GetValuesToInsert writes
 * resolved caption rows and places each rowset value in its grid column. It then runs three passes
 * over the same grid in a fixed order: account-rule indicators, drill indicators with indentation,
 * and value conversion for horizontal delta bar chart columns. The first two passes share a set of
 * template column indexes, so a column marked by account rules gets no drill prefix. Header
 * resolution caches captions on the template columns, and the account pass records which member
 * rows are custom totals.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Formatting;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;

namespace TalmeVio.View.Tabular
{
	internal class BusinessTableTemplateDisplayHelper : TableDisplayHelper
	{
		#region Fields

		/// <summary>
		/// Data engine passed to the rule lookups, the rule scope checks and member string
		/// resolution.
		/// </summary>
		private DataEngine _de;

		#endregion Fields

		#region Properties

		private BusinessTableTemplate Template
		{
			get { return _tbl.BusinessTableTemplate; }
		}

		#endregion Properties

		#region Constructors

		internal BusinessTableTemplateDisplayHelper(DataEngine de, Table tbl, Worksheet sheet)
			: base(tbl, sheet)
		{
			_de = de;
		}

		#endregion Constructors

		#region Methods

		/// <summary>
		/// True when the template has spacer columns and the column is not the first one; for
		/// example, index 0 gives false, and index 3 gives true only with spacers on.
		/// GetValuesToInsert then gives such a chart column no grid slot of its own.
		/// </summary>
		internal static bool InsertChartDataInPreviousColumn(BusinessTableTemplate template, BusinessTableTemplateColumn col, int colIdx)
		{
			return (template.SpacerColumns && colIdx > 0);
		}

		private bool InsertChartDataInPreviousColumn(Table.InCellChartRowsetColumn chartCol)
		{
			// The chart column's field name must parse as a GUID, otherwise the Guid constructor
			// throws.
			Guid fieldGuid = new Guid(chartCol.FieldName);
			var templateCol = Template.Columns[fieldGuid];
			int templateColIdx = Template.Columns.IndexOf(templateCol);

			return InsertChartDataInPreviousColumn(Template, templateCol, templateColIdx);
		}

		internal override object[,] GetValuesToInsert(List<RowsetColumn> columns, List<object[]> rows)
		{
			int numRowsetColumns, numOutputRows;
			object[,] ret;
			GetInsertLayout(columns, rows, out numRowsetColumns, out numOutputRows, out ret);

			int outputRowIdx = 0;

			//
			// Write out captions in header
			//
			if (WriteHeaders)
			{
				// Write header text
				WriteHeaderText(columns, ret);
				// Data starts below all header rows, including the extra one that WriteHeaderText
				// does not fill; for example, 2 caption templates put the first data row at row 3.
				outputRowIdx += HeaderRowCount;
			}

			// Now, we need to know in which column each member should be inserted since the rows cannot have empty columns.
			List<int> outputDataMap = new List<int>(columns.Count);

			// Entry k holds the grid column that receives value k of each data row. For columns
			// [data, spacer, data] the map holds the first and third columns' Index values.
			for (int i = 0; i < columns.Count; ++i)
			{
				RowsetColumn column = columns[i];

				if (column is Table.SpacerRowsetColumn || column is Table.CalculatedRowsetColumn)
					continue;

				Table.InCellChartRowsetColumn inCellChartCol = column as Table.InCellChartRowsetColumn;

				if (inCellChartCol != null && InsertChartDataInPreviousColumn(inCellChartCol))
				{
					// Don't add the member when it's a chart column whose data goes into the previous column.
					continue;
				}

				outputDataMap.Add(column.Index);
			}

			// Now insert the data rows into the correct column
			foreach (object[] row in rows)
			{
				// Rows beyond the grid's capacity are dropped.
				if (outputRowIdx >= numOutputRows)
					break;

				for (int i = 0; (i < row.Length && i < numRowsetColumns); ++i)
				{
					ret[outputRowIdx, outputDataMap[i]] = row[i];
				}
				outputRowIdx++;
			}

			// Holds template column indexes already decorated; because account decoration runs
			// first, the drill pass skips its columns.
			var decoratedColumns = new HashSet<int>();
			DecorateAccountRows(outputDataMap, ret, decoratedColumns);
			DecorateDrillableRows(outputDataMap, ret, decoratedColumns);

			// Runs after the decoration passes and changes only cells holding doubles, so the text
			// prefixes added above stay as they are.
			UpdateRowsForBusinessRules(columns, outputDataMap, ret);

			return ret;
		}

		public bool HasCustomTotalRows
		{
			get { return (CustomTotalRows != null && CustomTotalRows.Count > 0) || (CustomGrandTotalRows != null && CustomGrandTotalRows.Count > 0); }
		}

		/// <summary>
		/// Member positions, counted from the first data row, that expense or sentiment rules flag;
		/// set only by DecorateAccountRows.
		/// </summary>
		public List<int> CustomTotalRows { get; private set; }
		public List<int> CustomGrandTotalRows { get; private set; }

		private void DecorateAccountRows(List<int> outputDataMap, object[,] ret, HashSet<int> decoratedColumns)
		{
			var conn = _tbl.Report.Connection;

			List<int> customTotalRows = new List<int>();

			for (int i = 0; i < Template.Columns.Count; i++)
			{
				if (decoratedColumns.Contains(i))
					continue;

				var col = Template.Columns[i];

				if (col.Type != BusinessTableTemplateColumn.Types.RowMember)
					continue;

				var members = _tbl.MembersOnRows[col.RowMemberIndex];

				var signageRule = _sheet.Workbook.BusinessRuleManager.FindRule(_de, conn, RuleTypes.Signage, members.UniqueName);
				var increaseInFavourRule = _sheet.Workbook.BusinessRuleManager.FindRule(_de, conn, RuleTypes.Revenue, members.UniqueName);
				var increaseAgainstRule = _sheet.Workbook.BusinessRuleManager.FindRule(_de, conn, RuleTypes.Expense, members.UniqueName);
				var sentimentRule = _sheet.Workbook.BusinessRuleManager.FindRule(_de, conn, RuleTypes.Sentiment, members.UniqueName);

				// Columns with none of the four rule kinds are left for the drill pass.
				if (signageRule == null && increaseInFavourRule == null && increaseAgainstRule == null && sentimentRule == null)
					continue;

				decoratedColumns.Add(i);

				var memberNames = members.Select(m => m.UniqueName);

				if (signageRule != null)
				{
					// Filter out other cats.
					signageRule.Scope?.CheckMembers(_de, conn, memberNames);
				}

				if (increaseInFavourRule != null)
				{
					// Filter out other cats.
					increaseInFavourRule.Scope?.CheckMembers(_de, conn, memberNames);
				}

				if (increaseAgainstRule != null)
				{
					// Filter out other cats.
					increaseAgainstRule.Scope?.CheckMembers(_de, conn, memberNames);
				}

				if (sentimentRule != null)
				{
					// Filter out other cats.
					sentimentRule.Scope?.CheckMembers(_de, conn, memberNames);
				}

				// Here outputDataMap is indexed by template column position.
				int destColIdx = outputDataMap[i];
				var baseRow = WriteHeaders ? HeaderRowCount : 0;
				for (int j = 0; j < members.Count; j++)
				{
					var member = members[j];
					var memberId = member.UniqueName;
					bool customTotal = false;

					// A rule is switched off for a member when its scope applies and the scope's
					// member list also contains it; the signage rule feeds the '-' indicator this
					// way. Example: the revenue scope applies to a member but its list lacks it,
					// so the rule stays active and the member gets '+'.
					IRule activeIncreaseInFavourRule = increaseInFavourRule?.Scope?.Applies(memberId) == true && increaseInFavourRule?.Scope?.GetMemberList(_de, conn)?.Contains(memberId) == true ? null : increaseInFavourRule;
					IRule activeIncreaseAgainstRule = signageRule?.Scope?.Applies(memberId) == true && signageRule?.Scope?.GetMemberList(_de, conn)?.Contains(memberId) == true ? null : signageRule;

					string postFix = " ";

					// Expense and sentiment rules take precedence and give '=', which also marks
					// the row as a custom total; a member that no rule applies to keeps a blank
					// indicator.
					if (increaseAgainstRule?.Scope?.Applies(memberId) == true || sentimentRule?.Scope?.Applies(memberId) == true)
					{
						postFix = "=";
						customTotal = true;
					}
					else if (activeIncreaseInFavourRule?.Scope?.Applies(memberId) == true)
						postFix = "+";
					else if (activeIncreaseAgainstRule?.Scope?.Applies(memberId) == true)
						postFix = "-";

					if (Template.ShowAccountIndicator)
					{
						// Member j is written to output row j below the headers; cells that are
						// not strings are left unchanged.
						var textCell = ret[baseRow + j, destColIdx] as string;
						if (textCell != null)
						{
							// An existing leading apostrophe is removed so that the result carries
							// exactly one; for example, "'Sales" with '+' becomes "'+ Sales".
							if (!textCell.IsNullOrEmpty() && textCell[0] == '\'')
							{
								textCell = textCell.Substring(1);
							}

							ret[baseRow + j, destColIdx] = "'" + postFix + " " + textCell;
						}
					}

					// Duplicates are skipped because several row-member columns can flag the same
					// row.
					if (customTotal && !customTotalRows.Contains(j))
						customTotalRows.Add(j);
				}
			}

			// Both lists are assigned only when at least one custom total row was found.
			if (customTotalRows.Count > 0)
			{
				CustomTotalRows = customTotalRows;
				CustomGrandTotalRows = new List<int>();

				// No need to loop, we know that the range of values is contiguous.
				if (CustomTotalRows.Count > 0)
				{
					// Example: flagged rows 4, 5 and 6 give a grand total list of [6].
					CustomGrandTotalRows.Add(CustomTotalRows.Max());
				}
			}
		}

		private void DecorateDrillableRows(List<int> outputDataMap, object[,] ret, HashSet<int> decoratedColumns)
		{

			// Nothing happens unless drilling is allowed and either the indicator or the
			// indentation is shown.
			if (!_tbl.AllowDrilling || (!_tbl.ShowDrillIndicator && !_tbl.IndentDrilledMembers))
				return;

			// Entries are indexed by row member position; Item2 of an entry holds the member
			// unique names treated as relevant.
			var fmtInfo = SerialiserBase.CalculateAxisFormattingInfo(_de, _tbl.Report.Connection, _tbl.Report.Axes[global::TalmeVio.Data.ReportDefinition.Axes.Rows], TalmeVio.Data.ReportDefinition.DrillModes.NoDrill);

			var helper = new TalmeVio.Data.Formatting.Member();

			for (int i = 0; i < Template.Columns.Count; i++)
			{
				if (decoratedColumns.Contains(i))
					continue;

				var col = Template.Columns[i];

				if (col.Type != BusinessTableTemplateColumn.Types.RowMember)
					continue;

				var members = _tbl.MembersOnRows[col.RowMemberIndex];

				var info = (fmtInfo != null) ? fmtInfo[col.RowMemberIndex] : null;

				// The column is marked as decorated even if no cell ends up changed.
				decoratedColumns.Add(i);

				int destColIdx = outputDataMap[i];
				var baseRow = WriteHeaders ? HeaderRowCount : 0;
				for (int j = 0; j < members.Count; j++)
				{
					var member = members[j];
					var fmtRelevantMemberIds = info?.Item2;

					string indentation = (_tbl.IndentDrilledMembers) ? helper.GetIndentation(member.LevelNumber, _tbl.IndentSpaces) : null;
					// With relevance info, the Relevant flag is forced on or off for each member;
					// without it, the member's own flags are used. These flags choose the drill
					// character.
					var mdi = (fmtRelevantMemberIds == null) ? member.DisplayInfo
								: fmtRelevantMemberIds.Contains(member.UniqueName) ? member.DisplayInfo | MemberDisplayInfo.Relevant
								: member.DisplayInfo & ~MemberDisplayInfo.Relevant;
					var drillIndicator = (_tbl.ShowDrillIndicator) ? helper.GetDrillDownChar(mdi) : null;

					// Concatenating null strings gives an empty string, so text is written only
					// when an indicator or indentation was produced.
					var prefix = drillIndicator + indentation;

					if (!prefix.IsNullOrEmpty())
					{
						var textCell = ret[baseRow + j, destColIdx] as string;
						if (textCell != null)
						{
							if (!textCell.IsNullOrEmpty() && textCell[0] == '\'')
							{
								textCell = textCell.Substring(1);
							}

							ret[baseRow + j, destColIdx] = "'" + prefix + textCell;
						}
					}
				}
			}
		}

		private void UpdateRowsForBusinessRules(List<RowsetColumn> columns, List<int> outputDataMap, object[,] ret)
		{
			// The conversion runs only when at least one template column is a horizontal delta bar
			// chart.
			if (!Template.Columns.Any(ColumnRequiresUpdatesForBusinessRules))
				return;

			var conn = _tbl.Report.Connection;

			// Row hierarchy 0 is treated as the category hierarchy; its member count sets how many
			// data rows are converted.
			var catHier = _tbl.MembersOnRows[0];
			var rules = this.Workbook.BusinessRuleManager.FindRules(_de, conn, catHier.UniqueName);

			var valueConvertors = new List<(IRule, IValueConvertor)>();
			foreach (var rule in rules)
			{
				if (rule.Action is IValueRuleAction ruleAction)
				{
					// Only rules with a value action that yield a convertor are kept, in the order
					// FindRules returns them.
					var valueConvertor = Workbook.BusinessRuleManager.CreateConvertor(conn, ruleAction, BusinessChartPart.ChartTypes.SplitByPositiveNegative, BusinessChartSeries.CalculationTypes.Value);
					if (valueConvertor != null)
					{
						rule.Scope.CheckMembers(_de, conn, catHier.Select(m => m.UniqueName));
						valueConvertors.Add((rule, valueConvertor));
					}
				}
			}

			for (int colIdx = 0; colIdx < Template.Columns.Count; colIdx++)
			{
				if (ColumnRequiresUpdatesForBusinessRules(Template.Columns[colIdx]))
				{
					int destColIdx = outputDataMap[colIdx];
					for (int row = 0; row < catHier.Count; ++row)
					{
						// The first kept rule whose scope applies to the row's member is used.
						// With no match, FirstOrDefault yields a default tuple, so the convertor
						// is null and the cell is left unchanged.
						var valueConvertor = valueConvertors.FirstOrDefault(pair => pair.Item1.Scope.Applies(catHier[row].UniqueName)).Item2;
						if (valueConvertor != null)
						{
							var val = ret[(WriteHeaders ? HeaderRowCount : 0) + row, destColIdx];
							// Non-double cells, such as blanks or text, are not converted.
							if (val is double dbl)
							{
								var convertedVal = valueConvertor.ConvertYValue(dbl, row);
								ret[(WriteHeaders ? HeaderRowCount : 0) + row, destColIdx] = convertedVal;
							}
						}
					}
				}
			}
		}

		private bool ColumnRequiresUpdatesForBusinessRules(BusinessTableTemplateColumn col)
		{
			return (col.ChartType == MicroChartTypes.DeltaBarHorizontal);
		}

		/// <summary>
		/// Maps an in-cell chart rowset column back to its template column; every other column type
		/// needs no update.
		/// </summary>
		private bool ColumnRequiresUpdatesForBusinessRules(RowsetColumn col)
		{
			if (col is Table.InCellChartRowsetColumn)
			{
				var templateCol = Template.GetTemplateColumnFromSpreadsheetColumn(_tbl, col.Index);

				return ColumnRequiresUpdatesForBusinessRules(templateCol);
			}

			return false;
		}

		internal override int HeaderRowCount
		{
			get
			{
				// One header row per caption template of the first template column, plus the extra
				// row. This needs at least one template column.
				return Template.Columns[0].CaptionTemplates.Count + ExtraHeaderRows;
			}
		}

		internal override int ExtraHeaderRows
		{
			get
			{
				return 1;
			}
		}

		internal override int ExtraDataRows
		{
			get
			{
				return 1;
			}
		}

		internal int GetDataSpreadsheetColumnIncrement()
		{
			// With spacer columns, data sits in spreadsheet columns 0, 2, 4 and so on, and the
			// header loop steps over the spacers.
			return Template.SpacerColumns ? 2 : 1;
		}

		private void WriteHeaderText(List<RowsetColumn> columns, object[,] cells)
		{
			Report report = _tbl.Report;

			// Process the headers
			List<(string, string)> captions = new List<(string, string)>();

			// Pairs each column-axis dimension's unique name with its member string; these
			// replacements apply to every caption.
			foreach (var dim in report.Axes[Axes.Columns].Dimensions)
			{
				string memberString = dim.GetMemberString(_de, report, false);
				captions.Add((dim.UniqueName, memberString));
			}

			foreach (BusinessTableTemplateColumn templateCol in Template.Columns)
			{
				// Clearing the cached captions makes every call rebuild them.
				templateCol.Captions = null;
			}

			int numRows = Template.Columns[0].CaptionTemplates.Count;
			int spreadsheetColumnIncrement = this.GetDataSpreadsheetColumnIncrement();

			for (int row = 0; row < numRows; row++)
			{
				// Counts the row-member columns seen so far in this header row; the count selects
				// which column-axis member supplies their caption.
				int colMemberIdx = 0;

				for (int col = 0; col < _tbl.SpreadsheetColumns.Count; col += spreadsheetColumnIncrement)
				{
					var templateCol = Template.GetTemplateColumnFromSpreadsheetColumn(_tbl, col);
					if (templateCol == null)
					{
						// Spreadsheet columns with no template column get only their own caption,
						// on the last caption row.
						if (row == numRows - 1)
						{
							var column = _tbl.SpreadsheetColumns[col];
							cells[row, col] = column.Caption;
						}
						continue; // The table column has no corresponding column in the template
					}

					//
					// Store the result in the template for first access/use. The different header rows for the same spreadsheet table column must all refer to the same template. 
					// There could be chart captions available in any row, so we must also check that there are captions for each row. 
					// If no captions are specified for this column at all don't create caption info, leaving it to be default processed.
					//
					if (templateCol.Captions == null)
					{
						templateCol.Captions = new Dictionary<int, string[]>();
					}

					// Row 0 is handled first for every column, so the array exists before later
					// rows write to it.
					if (row == 0)
					{
						//
						// First header row - create a new entry for the current column
						//
						templateCol.Captions[col] = new string[templateCol.CaptionTemplates.Count];
					}

					//
					// Resolve this header row
					//
					string captionResult = templateCol.Captions[col][row] = ResolveHeaderText(templateCol, row, captions, colMemberIdx);

					// Resolved captions get a leading apostrophe; a null caption leaves the cell
					// empty.
					cells[row, col] = (captionResult == null) ? null : ("'" + captionResult);

					if (templateCol.Type == BusinessTableTemplateColumn.Types.RowMember)
					{
						// Member columns use a single column in the Dataset for each member
						colMemberIdx++;
					}
				}
			}
		}

		/// <summary>
		/// Returns the row's caption template with dimension, column-axis hierarchy and slice part
		/// names replaced by captions; a null or empty template is returned unchanged.
		/// </summary>
		private string ResolveHeaderText(BusinessTableTemplateColumn column, int row, List<(string name, string caption)> captions, int colMemberIdx)
		{
			string captionTemplate = column.CaptionTemplates[row]?.Value;

			if (!captionTemplate.IsNullOrEmpty())
			{
				// Do generic template replacements - re-write dimension names as member names
				foreach ((string name, string caption) in captions)
				{
					captionTemplate = captionTemplate.Replace(name, caption);
				}

				if (column.Type == BusinessTableTemplateColumn.Types.RowMember)
				{
					// This is a column where one column represents the current member on each member hierarchy.

					var membersOnCols = _tbl.MembersOnColumns;

					for (int i = 0; i < membersOnCols.Count; i++)
					{
						var member = membersOnCols[i];

						// Replace the column hierarchy dimension name with the corresponding member caption
						captionTemplate = captionTemplate.Replace(member.UniqueName, member[colMemberIdx].Caption);
					}

					// We need to replace slice parts from the expression parts
					for (int i = 0; i < column.ExpressionParts.Count; i++)
					{
						var slice = column.ExpressionParts[i].Slice;
						for (int j = 0; j < slice.Count; j++)
						{
							var part = slice[j];

							// Slice parts are named "<unique name>:<n>", where n starts at 1 and increments by 1.

							string partName = part.UniqueName + ":" + (i + 1).ToString(CultureInfo.InvariantCulture);
							if (captionTemplate.Contains(partName))
							{
								var report = _tbl.Report;
								var memberCaption = part.GetMemberString(_de, report, false);
								captionTemplate = captionTemplate.Replace(partName, memberCaption);
							}
						}
					}
				}
			}

			return captionTemplate;
		}

		public override void ApplyCellFormats(Rectangle rectData, List<string[]> cellFormats)
		{
		}

		#endregion Methods
	}
}
