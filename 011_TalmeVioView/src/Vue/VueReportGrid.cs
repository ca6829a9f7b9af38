/*
 * Builds a report grid as one flat list of cells: column headers, then row headers, then data
 * cells, each placed by 1-based row and column. Header cells come from each axis's dimensions and
 * member selections, and data cells from the reader's axis members and flat data list. The number
 * of row and column dimensions sets the header area, which offsets every data cell. Number
 * formatting runs last, reading the valueSlice each data cell keeps in props.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.Vue;

public static class VueReportGrid {
	public static IEnumerable<VueGridCell> GetGridCellLayout(DataEngine de, Report report, MemberInfoAndDataReader datareader) {
		// Column dimensions stack as header rows and row dimensions as header columns. With 2 row
		// dimensions and 1 column dimension, the first data cell sits at row 2, column 3.
		int columnOffset = report.Axes[Axes.Columns].Dimensions.Count;
		int rowOffset = report.Axes[Axes.Rows].Dimensions.Count;
		List<VueGridCell> columnLayout = VueReportGrid.GetGridHeaders(de, report.Connection, report.Axes[Axes.Columns].Dimensions, rowOffset, true);
		List<VueGridCell> rowLayout = VueReportGrid.GetGridHeaders(de, report.Connection, report.Axes[Axes.Rows].Dimensions, columnOffset, false);
		// Parameter colOffset receives the row-dimension count, which is the number of header
		// columns to the left of the data.
		List<VueGridCell> dataLayout = VueReportGrid.GetGridData(datareader, rowOffset, columnOffset);
		// Must run after GetGridData, because it reads those cells' props and replaces numeric
		// values with formatted strings.
		VueReportGrid.ApplyMeasureFormatting(de, report, datareader, dataLayout);
		List<VueGridCell> gridLayout = new List<VueGridCell>();
		gridLayout.AddRange(columnLayout);
		gridLayout.AddRange(rowLayout);
		gridLayout.AddRange(dataLayout);

		return gridLayout;
	}

	/// <summary>
	/// For columns, dimension i becomes header row i+1 and selection j goes to column j+1+start;
	/// for rows the two are swapped.
	/// </summary>
	static List<VueGridCell> GetGridHeaders(DataEngine de, Connection conn, DimensionCollection dims, int start, bool isColumns) {
		var headers = new List<VueGridCell>();

		for (int i = 0; i < dims.Count; i++) {
			Dimension dim = dims[i];
			MemberSelectionCollection mbrSelections = dim.MemberSelections;
			for (int j = 0; j < mbrSelections.Count; j++) {
				// Level stays 0 if the property lookup or the parse throws.
				int lvi = 0;
				try {
					lvi = int.Parse(de.GetMemberProp(conn, mbrSelections[j].Item.UniqueName, "LEVEL_NUMBER"));
				} catch {
				}
				VueGridCell cell = new VueGridCell {
					id = $"{dim.UniqueName}_{j}",
					role = isColumns ? VueGridCell.ColumnHeaderRole : VueGridCell.RowHeaderRole,
					location = isColumns
						? new VueGridCell.RowColumn { row = i + 1, column = j + 1 + start }
						: new VueGridCell.RowColumn { row = j + 1 + start, column = i + 1 },
					value = mbrSelections[j].Item.Caption,
					props = new { levelIndex = lvi }
				};
				headers.Add(cell);
			}
		}

		return headers;
	}

	static List<VueGridCell> GetGridData(MemberInfoAndDataReader datareader, int colOffset, int rowOffset) {
		TalmeVioLogger logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
		// These sizes let the lookup below turn a column and row index into a position in the flat
		// Data list.
		int[] totalSizes = QueryReaderHandler.GetTotalSizes(datareader.AxisMembers.Values.Select(ax => ax.Count).ToArray());

		var dataList = new List<VueGridCell>();
		if (datareader.Data.Count > 0) {
			// An axis missing from the reader counts as one position, so data is still read along
			// it.
			int cols = 1, rows = 1;
			if (datareader.AxisMembers.ContainsKey(Axes.Columns)) {
				cols = QueryReaderHandler.GetCellCountFromAxisSizes(datareader.AxisMembers[Axes.Columns].Select(ax => ax.Count).ToArray());
			} else {
				logger.Verbose("{caller} - Datareader missing Columns axis members.", nameof(VueReportGrid.GetGridData));
			}

			if (datareader.AxisMembers.ContainsKey(Axes.Rows)) {
				rows = QueryReaderHandler.GetCellCountFromAxisSizes(datareader.AxisMembers[Axes.Rows].Select(ax => ax.Count).ToArray());
			} else {
				logger.Verbose("{caller} - Datareader missing Rows axis members.", nameof(VueReportGrid.GetGridData));
			}

			for (int i = 0; i < cols; i++) {
				for (int j = 0; j < rows; j++) {
					// A cell whose lookup or read throws is logged and left out, leaving a gap
					// instead of stopping the build.
					try {
						int indexOrdinal = QueryReaderHandler.GetCellOrdinalFromTotalSizes(totalSizes, new int[] { i, j });
						object resultValue = datareader.Data[indexOrdinal];
						VueGridCell cell = new VueGridCell {
							id = $"r{j}c{i}",
							role = VueGridCell.GridCellRole,
							location = new VueGridCell.RowColumn { row = j + rowOffset + 1, column = i + colOffset + 1 },
							value = resultValue,
							horizontalAlignment = resultValue is string ? "left" : "right",
							props = new { valueSlice = new { row = j, column = i } },
							focusable = true
						};
						dataList.Add(cell);
					} catch {
						logger.Verbose("{caller} - Error getting data at r{row}c{column}", nameof(VueReportGrid.GetGridData), j, i);
					}
				}

			}
		} else {
			// With no data, one empty, unfocusable cell marks the data area's top-left; its string
			// value keeps it out of formatting.
			VueGridCell blankCell = new VueGridCell {
				id = "r0c0",
				role = VueGridCell.GridCellRole,
				location = new VueGridCell.RowColumn { row = rowOffset + 1, column = colOffset + 1 },
				value = "",
				focusable = false

			};
			dataList.Add(blankCell);
		}

		return dataList;
	}

	static void ApplyMeasureFormatting(DataEngine de, Report report, MemberInfoAndDataReader datareader, List<VueGridCell> data) {
		if (report.TryFindDimension(d => d.DimensionType == DimensionTypes.Measures, out Dimension dim)) {
			// Only non-null, non-string values are formatted, so the blank cell, which has no
			// props, is never read.
			IEnumerable<VueGridCell> numberOnlyValues = data.Where(val => val.value != null && val.value.GetType() != typeof(string));
			IEnumerable<string> measuresUsed = dim.MemberSelections.Select(sel => sel.Item.UniqueName);
			Dictionary<string, string> measureFormatMap = new Dictionary<string, string>();
			foreach (string measureUsed in measuresUsed) {
				string v = de.GetMeasureProp(report.Connection, measureUsed, "DEFAULT_FORMAT_STRING");
				measureFormatMap.Add(measureUsed, v);
			}

			// A single measure on the filter axis applies to all cells, so its format is used
			// everywhere.
			if (report.Axes[Axes.Filters].Dimensions.Contains(dim) && measuresUsed.Count() == 1) {
				string defFormat = measureFormatMap.First().Value;
				foreach (VueGridCell dataValue in numberOnlyValues) {
					dataValue.value = VueReportGrid.FormatValue(Convert.ToDouble(dataValue.value), defFormat);
				}
			} else if (report.Axes[Axes.Columns].Dimensions.Contains(dim) || report.Axes[Axes.Rows].Dimensions.Contains(dim)) {
				foreach (VueGridCell dataValue in numberOnlyValues) {
					// The cell's valueSlice picks its column and row tuples; the first member,
					// column tuple before row tuple, that is a selected measure gives the format.
					var axisTupleCols = datareader.GetAxisTupleFromIndex(Axes.Columns, (int)((dynamic)dataValue.props).valueSlice.column);
					var axisTuple = datareader.GetAxisTupleFromIndex(Axes.Rows, (int)((dynamic)dataValue.props).valueSlice.row);

					string measureFormat = null;
					foreach (string mbr in axisTupleCols.Concat(axisTuple)) {
						if (mbr != null && measureFormatMap.ContainsKey(mbr)) {
							measureFormat = measureFormatMap[mbr];
							break;
						}
					}

					// A cell whose tuples hold no selected measure keeps its raw value.
					if (measureFormat != null) {
						dataValue.value = VueReportGrid.FormatValue(Convert.ToDouble(dataValue.value), measureFormat);
					}
				}
			}
		}
	}

	/// <summary>
	/// Uses the current culture, so 1234.5 with "N2" gives "1,234.50" under en-US.
	/// </summary>
	public static string FormatValue(double value, string format) {
		return value.ToString(format);
	}
}
