/*
 * Builds cell values for a relational drillable table. Only the first column is prefixed with a
 * drill indicator and indentation, taken from the visible drill node of each row; other columns
 * keep the base value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
	internal class DrillableDisplayHelper : TableDisplayHelper
	{
		Data.Formatting.Member _memFmt;

		internal DrillableDisplayHelper(Table tbl, Worksheet sheet)
			: base(tbl, sheet)
		{
			_memFmt = new Data.Formatting.Member();
		}

		protected override object GetValueToInsert(object[] row, int rowIdx, int colIdx)
		{
			var val = base.GetValueToInsert(row, rowIdx, colIdx);
			if (colIdx == 0)
			{
				// Just the first col, we do the drill and indent thing.

				var node = _tbl.RelationalDrillInfo.Data.VisibleNodes[rowIdx];

				// A node with null or empty children is treated as a leaf.
				string prefix = (_tbl.ShowDrillIndicator) ? _memFmt.GetDrillDownChar(node.Children?.Count > 0, node.IsExpanded) : "";
				string indent = (_tbl.IndentDrilledMembers) ? _memFmt.GetIndentation(node.Depth, _tbl.IndentSpaces) : "";

				string pre;

				if (val is string str)
				{
					pre = str;
					// The apostrophe is stripped only when the table prefixes strings with one, so
					// the returned text carries exactly one.
					if (_tbl.UseApostropheInFrontOfStrings && !pre.IsNullOrEmpty() && pre[0] == '\'')
					{
						pre = pre.Substring(1);
					}
				}
				else if (val is IFormattable f)
				{
					pre = f.ToString(null, _sheet.Workbook.CurrentCulture);
				}
				else
				{
					pre = (val != null) ? val.ToString() : null;
				}

				// The result is always text; a null value yields just the indicator and the
				// indentation.
				return "'" + prefix + indent + pre;
			}

			return val;
		}

		public override void ApplyCellFormats(Rectangle rectData, List<string[]> cellFormats)
		{
		}
	}
}
