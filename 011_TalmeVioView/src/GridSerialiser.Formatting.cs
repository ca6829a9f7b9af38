/*
 * Writes a grid's headers into a worksheet and formats them. It resolves the title's placeholders,
 * lays out the filter and axis labels, and applies plain, alternating and value-conditional cell
 * formats. It also attaches cube comments to cells and merges or unmerges runs of repeated member
 * cells. The methods share the grid, sheet, book, dataEngine and m_ApplyGridFormat fields. Axis
 * labels go through one cell walk that either draws captions or only collects member-property
 * types. Member merging recurses one dimension at a time, and each inner dimension is scanned only
 * inside a run already merged on the dimension above it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using TalmeVio;
using TalmeVio.View.DataView;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.Controller;
using TalmeVio.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.View
{
	public abstract partial class GridSerialiser : SerialiserBase
	{

		/// <summary>
		/// Replace placeholder values with the actual caption values for saving.
		/// </summary>
		/// <returns>The resolved title</returns>
		private string ResolveTitle()
		{
			// Don't update the actual title field otherwise when you save the file it'll overwrite the placeholders!
			if (!TitleHasPlaceholders(grid))
			{
				// Without placeholders the stored title is returned as it is; the placeholder
				// branch below builds a new string, so grid.Title itself is never rewritten.
				return grid.Title;
			}
			else
			{
				// Get last data updated
				string lastupdate = dataEngine.GetCubeProp(grid.Report.Connection, "LAST_DATA_UPDATE");

				// The cube property is parsed as an invariant-culture date; if parsing fails,
				// parsed keeps DateTime's default value and that value is what gets formatted
				// below.
				DateTime.TryParse(lastupdate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed);

				// The format joins the book culture's short date and short time patterns with a
				// space, so for en-US it is "M/d/yyyy h:mm tt".
				lastupdate = parsed.ToString(book.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + book.CurrentCulture.DateTimeFormat.ShortTimePattern, book.CurrentCulture);

				// The refresh stamp is the local time at the moment of saving, in the same
				// pattern, so {gridlastrefresh} changes on every save.
				string refreshed = DateTime.Now.ToString(book.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + book.CurrentCulture.DateTimeFormat.ShortTimePattern, book.CurrentCulture);

				// Get view as no property in Grid object
				string gridview = "Unknown";

				// The view lookup runs only when the report names a view; otherwise the {view}
				// token becomes "Unknown".
				if (!string.IsNullOrEmpty(grid.Report.View?.Value))
				{
					// The view is found by exact, case-sensitive equality on VIEW_NAME, and only
					// the first match is used.
					var viewdict = dataEngine.GetViews(grid.Report.Connection).FirstOrDefault(v => v["VIEW_NAME"] == grid.Report.View.Value);

					if (viewdict != null)
					{
						gridview = viewdict["VIEW_CAPTION"];
					}
				}

				// Each Replace is case-insensitive under the current culture, so "{Server}"
				// matches too, and every occurrence of a token is replaced.
				return grid.Title
					.Replace("{connectionid}", grid.Report.Connection.Id.ToString(), StringComparison.CurrentCultureIgnoreCase)
					.Replace("{server}", ObjectDescriptionHelper.GetServerDescription(grid.Report.Connection), StringComparison.CurrentCultureIgnoreCase)
					.Replace("{database}", ObjectDescriptionHelper.GetDatabaseDescription(grid.Report.Connection), StringComparison.CurrentCultureIgnoreCase)
					.Replace("{cube}", ObjectDescriptionHelper.GetCubeDescription(grid.Report.Connection), StringComparison.CurrentCultureIgnoreCase)
					.Replace("{view}", gridview, StringComparison.CurrentCultureIgnoreCase)
					.Replace("{lastupdate}", lastupdate, StringComparison.CurrentCultureIgnoreCase)
					.Replace("{gridlastrefresh}", refreshed, StringComparison.CurrentCultureIgnoreCase);

			}


		}



		/// <summary>
		/// These empty virtual hooks let derived serialisers add steps; OnFormatGridBegin and
		/// OnFormatGridEnd are not called anywhere in this code.
		/// </summary>
		protected virtual void OnAfterData()
		{ }

		protected virtual void OnFormatGridBegin() { }
		protected virtual void OnFormatGridEnd() { }

		/// <summary>
		/// A single cell is treated as a 1x1 rectangle at that point.
		/// </summary>
		private void FormatRange(Point oPostion, CellFormat CellFtm)
		{
			FormatRange(new Rectangle(oPostion, new Size(1, 1)), CellFtm);
		}

		private void FormatRange(Point oPostion, CellFormat CellFtm, TalmeVio.Model.Range ConditionalFormatRange)
		{
			FormatRange(new Rectangle(oPostion, new Size(1, 1)), CellFtm, ConditionalFormatRange);
		}

		/// <summary>
		/// The plain format goes on first and conditional formatting from ConditionalFormatRange is
		/// added on top; a null source skips that second step.
		/// </summary>
		private void FormatRange(Rectangle oRect, CellFormat CellFmt, TalmeVio.Model.Range ConditionalFormatRange)
		{
			FormatRange(oRect, CellFmt);

			if (ConditionalFormatRange != null)
			{
				// Conditional formatting
				FormatRangeConditionalFormat(sheet, oRect, ConditionalFormatRange, false);
			}
		}

		private void FormatRange(Point pt, CellFormat CellFmt, TalmeVio.Model.Range ConditionalFormatRange, TalmeVio.Model.CubeComments.CubeComment comment)
		{
			FormatRange(pt, CellFmt, ConditionalFormatRange);
			// The comment is attached only after the cell has been formatted.
			ApplyGridComment(sheet.Cells[pt], comment);
		}

		private void FormatRange(Rectangle oRect, CellFormat CellFmt, TalmeVio.Model.Range ConditionalFormatRange, TalmeVio.Model.CubeComments.CubeComment comment)
		{
			FormatRange(oRect, CellFmt, ConditionalFormatRange);
			// For a rectangle, the comment goes on its top-left cell only.
			ApplyGridComment(sheet.Cells[oRect.Top, oRect.Left], comment);
		}

		private void ApplyGridComment(TalmeVio.Model.Range range, TalmeVio.Model.CubeComments.CubeComment comment)
		{
			// A null comment leaves the cell untouched.
			if (comment is { })
			{
				// The comment is stored in the worksheet's GridComments by cell location,
				// replacing any comment already held for that cell.
				range.Worksheet.GridComments[range.Location] = comment;
				// Map our comment to the cell comment so they look identical
				range.Comment.Text = comment.Text;
				// reset bold on all text as cell comments default to bold for first line
				range.Comment.GetCharacters(0, comment.Text.Length).Bold = false;

				// With ShowCommentsAsText the formatting runs are skipped, so the cell comment
				// stays plain after the bold reset.
				if (!grid.ShowCommentsAsText)
				{
					foreach (TalmeVio.Model.CubeComments.CubeCommentFormat format in comment.Formats)
					{
						// The comment text starts with a blank first line, so all formatting info lies one character off
						ICharacters chars = range.Comment.GetCharacters(format.Start + 1, format.Length);
						// Each style flag is set to true or false explicitly, the font name
						// changes only when one is given, and the size is always set.
						chars.Bold = format.FontStyle.HasFlag(FontStyle.Bold);
						chars.Italic = format.FontStyle.HasFlag(FontStyle.Italic);
						chars.StrikeThrough = format.FontStyle.HasFlag(FontStyle.Strikeout);
						chars.Underlined = format.FontStyle.HasFlag(FontStyle.Underline);
						if (!string.IsNullOrEmpty(format.FontName))
						{
							chars.FontName = format.FontName;
						}

						chars.FontSize = format.FontSize;
					}
				}

				// Auto-sizing comes last so the box fits the final text and fonts.
				range.Comment.AutoSize = true;
			}
		}

		private void FormatRange(List<Rectangle> rects, CellFormat CellFmt)
		{
			foreach (Rectangle rect in rects)
			{
				FormatRange(rect, CellFmt);
			}
		}

		private void FormatRange(List<Rectangle> rects, CellFormat CellFmt, TalmeVio.Model.Range CondFmtSrc)
		{
			foreach (Rectangle rect in rects)
			{
				FormatRange(rect, CellFmt, CondFmtSrc);
			}
		}

		/// <summary>
		/// A single rectangle is wrapped in a list so it shares the multi-rectangle path, which
		/// looks up the format from the book.
		/// </summary>
		private void FormatRangeAlternate(Rectangle rect, GridFormatType formattype)
		{
			List<Rectangle> rects = new List<Rectangle>
			{
				rect
			};

			FormatRangeAlternate(rects, formattype);
		}

		/// <summary>
		/// Applies alternate-row formatting to the specified area.
		/// </summary>
		/// <param name="rects">List of areas to format</param>
		private void FormatRangeAlternate(IEnumerable<Rectangle> rects, GridFormatType formattype)
		{
			CellFormat fmt = book.GridFormats.GetCellFormat(formattype);

			FormatRangeAlternate(rects, fmt);
		}

		private void FormatRangeAlternate(IEnumerable<Rectangle> rects, CellFormat fmt, bool even = true, bool rows = true)
		{
			// Cancellation is checked once, before any rectangle is formatted.
			CheckForCancellation(nameof(FormatRangeAlternate));

			// With even=true the stripes fall on relative indices 1, 3, 5 and so on; for example a
			// rectangle at Y=10 with height 5 gets rows 11 and 13. With even=false they fall on
			// indices 0, 2, 4.
			int startOffset = even ? 1 : 0;

			// OnFormatRangeBegin and OnFormatRangeEnd bracket the whole batch of stripes, not each
			// rectangle.
			OnFormatRangeBegin();
			foreach (Rectangle rect in rects)
			{
				// Alternate row formatting
				if (rows)
				{
					for (int i = startOffset; i < rect.Height; i += 2)
					{
						// Each row stripe is one row high and spans the rectangle's full width.
						Rectangle intput = new Rectangle(rect.X, rect.Y + i, rect.Width, 1);

						FormatRange(intput, fmt);
					}

				}
				else
				{
					for (int i = startOffset; i < rect.Width; i += 2)
					{
						// In column mode each stripe is one column wide and spans the full height.
						Rectangle intput = new Rectangle(rect.X + i, rect.Y, 1, rect.Height);

						FormatRange(intput, fmt);
					}
				}
			}
			OnFormatRangeEnd();
		}

		/// <summary>
		/// This overload copies formatting from a source range instead of applying a CellFormat.
		/// </summary>
		private void FormatRange(IEnumerable<Rectangle> rects, TalmeVio.Model.Range CellFmtSource)
		{
			foreach (Rectangle rect in rects)
			{
				FormatRange(rect, CellFmtSource);
			}
		}

		private void FormatRange(List<Rectangle> rects, CellFormat CellFmt, ComparisonOperators op, double Val1, double Val2)
		{
			// A null or empty list formats nothing.
			if (rects != null && rects.Count > 0)
			{
				foreach (Rectangle rect in rects)
				{
					// Right and Bottom are exclusive, so the loops visit exactly Width x Height
					// cells; sheet.Cells is indexed as [row, column].
					for (int i = rect.Left; i < rect.Right; i++)
					{
						for (int j = rect.Top; j < rect.Bottom; j++)
						{
							var cell = sheet.Cells[j, i];

							// Only cells that hold a number are tested; text and empty cells never
							// get the format.
							if (cell.ValueType == CellValueTypes.Number)
							{
								var val = (double)cell.Value;

								var issatisfied = false;
								// Satisfy comparison expression
								switch (op)
								{
									case ComparisonOperators.GreaterThan:
										issatisfied = val > Val1;
										break;
									case ComparisonOperators.EqualTo:
										issatisfied = val == Val1;
										break;
									case ComparisonOperators.LessThan:
										issatisfied = val < Val1;
										break;
									case ComparisonOperators.GreaterThanOrEqualTo:
										issatisfied = val >= Val1;
										break;
									case ComparisonOperators.LessThanOrEqualTo:
										issatisfied = val <= Val1;
										break;
									// Between is inclusive at both ends and NotBetween is its
									// strict complement. With Val1=10 and Val2=20, both 10 and 20
									// satisfy Between, while 9.9 and 20.1 satisfy NotBetween. Val2
									// is read only by these two cases.
									case ComparisonOperators.Between:
										issatisfied = val >= Val1 && val <= Val2;
										break;
									case ComparisonOperators.NotEqualTo:
										// Equality is exact double comparison, with no tolerance.
										issatisfied = !(val == Val1);
										break;
									case ComparisonOperators.NotBetween:
										issatisfied = val < Val1 || val > Val2;
										break;
								}

								// An operator not listed in the switch leaves issatisfied false,
								// so the cell is skipped.
								if (issatisfied)
								{
									CellFormat.Apply(CellFmt, cell);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws a dimension label with the specified text for either columns or rows.
		/// </summary>
		/// <param name="oAxis">Whether this is a column or row caption.</param>
		/// <param name="index"></param>
		/// <param name="dim"></param>
		/// <param name="strLabel">Caption text</param>

		public virtual void DrawDimensionLabel(TalmeVio.Model.Range cell, Axes oAxis, int index, string dim, string strLabel)
		{
			// Neither text nor format is written when labels are hidden or the grid uses custom
			// MDX.
			if (grid.HideDimensionLabels || grid.HasCustomMdx)
			{
				return;
			}

			// Get label range
			cell.Formula = strLabel;

			// The caption is written whatever m_ApplyGridFormat is; only the formatting depends on
			// it.
			if (m_ApplyGridFormat)
			{
				GridFormatType fmttype = GridFormatType.DimensionLabel;

				// Top areas will always be either a column member or a grid title
				// Either way we make it look like a column member cell
				if (oAxis == Axes.Columns)
				{
					fmttype = GridFormatType.ColumnDimensionLabel;
				}
				else if (oAxis == Axes.Rows)
				{
					fmttype = GridFormatType.RowDimensionLabel;
				}

				// A null dim means a title-style label and takes GridTitle over the axis type; the
				// Filters axis keeps the plain DimensionLabel type. The format is copied from a
				// source range onto the cell's first area.
				FormatRange(cell.GetAreas()[0], book.GridFormats.GetCellFormatRange(dim == null ? GridFormatType.GridTitle : fmttype));
			}
		}

		/// <summary>
		/// Populates the filters into the filters area of the grid
		/// </summary>
		/// <param name="FilterWritable"></param>

		public void InsertFilters(bool[] FilterWritable)
		{
			// The visible filter count chooses between a single placeholder layout and one entry
			// per visible filter dimension.
			int rows = grid.GetVisibleFilterCount();

			int xOffset, yOffset;

			Point origin = grid.GetFiltersOrigin();

			xOffset = origin.X;
			yOffset = origin.Y;

			if (rows == 0)
			{
				if (!grid.FiltersHidden && !grid.HasCustomMdx)
				{
					if (grid.Report.Axes[Axes.Filters].UsingDimensionSelections)
					{
						Range cell = sheet.Cells[yOffset, xOffset];
						// The leading apostrophe makes the sheet store the caption as text rather
						// than parse it.
						DrawDimensionLabel(cell, Axes.Filters, -1, null, @"'[Headers]");

					}
					else
					{
						Range cell;
						cell = sheet.Cells[yOffset, xOffset];
						DrawDimensionLabel(cell, Axes.Filters, -1, null, TextResources.GetString("NamedSet", book.LangID));

						// In the named-set case the label sits in one cell and the set's member
						// string goes in the next column.
						xOffset++;

						cell = sheet.Cells[yOffset, xOffset];
						cell.Formula = @"'" + grid.Report.Axes[Axes.Filters].GetMemberString(dataEngine, grid.Report.Connection, grid.ExpandSetsOnHeaders, null);

						CellFormat.Apply(book.GridFormats.GetCellFormat(GridFormatType.FilterMember), cell);
					}
				}
			}
			else
			{
				DimensionCollection dims = grid.Report.Axes[Axes.Filters].Dimensions;

				int j = 0;
				// MaxVis is how many filters stack in one column before the layout wraps to the
				// next column.
				int MaxVis = grid.GetFilterRows();

				// iMod is the width of one filter column: 1 cell when label and member share a
				// cell, 2 when the label is in its own cell.
				int iMod = grid.FilterLabelAndMemberInSameCell ? 1 : 2;

				string propName = null;

				for (int i = 0; i < dims.Count; i++)
				{
					Dimension dim = dims[i];
					if (dim.Visible)
					{
						// The out value propName is passed on to GetMemberString, so the member
						// can be captioned by a property.
						grid.IsUsingPropertyAsCaption(dim.UniqueName, out propName);

						Range cell = sheet.Cells[yOffset, xOffset];

						string strCaption;

						// In the shared-cell layout the member string is prefixed with "Caption -
						// ".
						if (grid.FilterLabelAndMemberInSameCell)
						{
							strCaption = dim.Caption + " - ";
						}
						else
						{
							// In the split layout the label goes in the current cell and the
							// member string in the cell to its right.
							DrawDimensionLabel(cell, Axes.Filters, i, dim.UniqueName, "'" + dim.Caption);
							cell = sheet.Cells[yOffset, xOffset + 1];
							strCaption = null;
						}

						List<GridFormatType> fmts = new List<GridFormatType>
						{
							GridFormatType.FilterMember
						};
						cell.Formula = @"'" + strCaption + dim.GetMemberString(dataEngine, grid.Report, grid.ExpandSetsOnHeaders, propName);

						if (m_WritebackIndicatorsOnMembers)
						{
							// FilterWritable is indexed by the dimension's position in dims,
							// including hidden dimensions, not by its visible position.
							if (FilterWritable != null && FilterWritable[i])
							{
								fmts.Add(GridFormatType.WriteableFilterMember);
							}
						}

						if (m_ApplyGridFormat)
						{
							//Apply modified cell format
							CellFormat fmt = book.GridFormats.GetCellFormat(fmts.ToArray());

							if (grid.FormatNoBorders)
							{
								// With FormatNoBorders the borders of the combined format are
								// cleared before it is applied.
								fmt.Borders.Style = Borders.BorderStyles.None;
							}

							CellFormat.Apply(fmt, cell);
						}

						// Only visible dimensions advance j and the row offset. For example, with
						// MaxVis=3, iMod=2 and origin (1,5), filters 1 to 3 fill rows 5 to 7
						// starting at column 1, and filter 4 wraps to row 5, column 3.
						j++;
						yOffset++;

						if (j == MaxVis)
						{
							// With fixed filter rows and hidden overflow, the loop stops after the
							// first column is full, and later filters are not written.
							if (grid.FixFilterRows && grid.FilterOverflowBehaviour == Grid.OverflowBehaviour.Hidden)
							{
								break;
							}

							j = 0;
							yOffset = origin.Y;
							xOffset += iMod;
						}
					}
				}
			}
		}

		private void GetAxisLabelTypes(Grid.FormatInformation formatInfo)
		{
			// This collecting pass draws nothing and only records member-property types into
			// formatInfo.
			IterateAxisLabels(false, formatInfo);
		}

		public void InsertAxisLabels()
		{
			// The drawing pass passes no formatInfo, so no types are recorded.
			IterateAxisLabels(true);
		}

		private void IterateAxisLabels(bool draw, Grid.FormatInformation formatInfo = null)
		{
			// Drawing is gated here so both passes walk exactly the same cells.
			void CheckAndDrawDimensionLabel(Range cell, Axes oAxis, int index, string dim, string strLabel)
			{
				if (draw)
				{
					DrawDimensionLabel(cell, oAxis, index, dim, strLabel);
				}
			}

			Point loc = grid.GetColumnsLabelOrigin();

			// A label origin outside the sheet's limits aborts both the column and the row labels.
			if (loc.X >= sheet.MaxColumns || loc.Y >= sheet.MaxRows)
			{
				return;
			}

			if (!grid.HideColumnLabels && grid.MembersOnColumns != null)
			{
				Range cell = sheet.Cells[loc.Y, loc.X];

				// An empty column member list gets the single "[Columns]" placeholder.
				if (grid.MembersOnColumns.Count == 0)
				{
					CheckAndDrawDimensionLabel(cell, Axes.Columns, -1, null, "[Columns]");
				}
				else
				{
					if (grid.Layout == MultidimensionalLayouts.Compact && grid.CompactAxes.Contains(Axes.Columns))
					{
						CheckAndDrawDimensionLabel(cell, Axes.Rows, -1, null, "Columns");
					}
					else
					{
						// The cell is passed by ref and each call moves it past the cells it used,
						// so the next dimension's label starts where the previous one ended.
						for (int i = 0; i < grid.MembersOnColumns.Count; i++)
						{
							WriteDimensionLabels(draw, Axes.Columns, i, grid.MembersOnColumns[i].UniqueName, ref cell, formatInfo);
						}
					}
				}
			}

			if (!grid.HideRowLabels && grid.MembersOnRows != null)
			{

				// Row labels have their own origin and do not continue from the column label cell.
				loc = grid.GetRowsLabelOrigin();
				Range cell = sheet.Cells[loc.Y, loc.X];


				if (grid.NoRowDimensions)
				{
					CheckAndDrawDimensionLabel(cell, Axes.Rows, -1, null, "[Rows]");
				}
				else
				{
					if (grid.Layout == MultidimensionalLayouts.Compact && grid.CompactAxes.Contains(Axes.Rows))
					{
						CheckAndDrawDimensionLabel(cell, Axes.Rows, -1, null, "Rows");
					}
					else
					{
						for (int i = 0; i < grid.MembersOnRows.Count; i++)
						{
							WriteDimensionLabels(draw, Axes.Rows, i, grid.MembersOnRows[i].UniqueName, ref cell, formatInfo);
						}
					}
				}
			}
		}

		/// <summary>
		/// The cell is advanced by ref, and it is set to null on any failure so that later calls
		/// for the same axis return at once.
		/// </summary>
		private void WriteDimensionLabels(bool draw, Axes axis, int index, string dimun, ref Range cell, Grid.FormatInformation formatInfo)
		{
			void CheckAndDrawDimensionLabel(Range o, string strLabel)
			{
				if (draw)
				{
					DrawDimensionLabel(o, axis, index, dimun, strLabel);
				}
			}

			void CheckAndDrawPropertyLabel(Range t, List<Dictionary<string, string>> allProps, string propName)
			{
				// Property might be deleted or rename since you last added it, if it wasn't found just use the name as it was in the data
				Dictionary<string, string> foundProp = allProps.FirstOrDefault(p => p["PROPERTY_NAME"] == propName);

				if (draw)
				{
					var propDesc = foundProp == null ? propName : foundProp["PROPERTY_CAPTION"];
					t.Formula = @"'" + propDesc;
				}

				// Types are recorded only in the collecting pass, only for properties that still
				// exist, and only when MemberPropertyTyped is set.
				if (formatInfo is not null && foundProp != null && grid.MemberPropertyTyped)
				{
					DataTypes proptype = ReaderHelper.GetDataType(foundProp["DATA_TYPE"]);

					// Save off the type for later
					formatInfo.MemberPropertyTypes.Add((axis, t.Location, proptype));

				}
			}

			if (cell == null)
			{
				return;
			}

			try
			{
				string strLabel;

				try
				{
					// If the hierarchy caption cannot be read, the unique name is shown instead.
					strLabel = dataEngine.GetHierProp(grid.Report.Connection, dimun, "HIERARCHY_CAPTION");
				}
				catch
				{
					strLabel = dimun;
				}

				// Report axis
				Axis oReportAxis = grid.Report.Axes[axis];

				// Get Dimension from ReportAxis collection
				Dimension dim = null;
				// A Dimension is found only when dimension selections are in use and index is
				// within range; otherwise the plain label branch below is used.
				if (oReportAxis.UsingDimensionSelections)
				{
					if (oReportAxis.Dimensions.Count > index)
					{
						dim = oReportAxis.Dimensions[index];
					}
				}

				if (grid.MemberPropertyInSeperateCell && dim != null && dim.MemberProperties.Count > 0)
				{
					// Display member properties alongside our label as their own cells

					// Get all the member properties from the dataengine
					List<Dictionary<string, string>> allProps = dataEngine.GetMemberPropertiesByHierarchy(conn, dimun, true, false);

					IEnumerable<string> names;

					if (!grid.MemberPropertyGroupByName)
					{
						// no grouping

						// get the names of our properties in this axis
						names = dim.MemberProperties.Select(mp => mp.Name);
					}
					else
					{
						// grouped by name
						var grouped = Grid.GetMemberPropertiesGroupedByName(dim);

						names = grouped;
					}

					// depending on style we order this slightly differently
					switch (grid.MemberPropertyDisplayStyle)
					{
						case Grid.MemberPropertyDisplayStyles.Member_Property:
						{
							// label
							CheckAndDrawDimensionLabel(cell, "'" + strLabel);
							cell = cell.Offset(0, 1);

							// properties
							foreach (string name in names)
							{
								CheckAndDrawPropertyLabel(cell, allProps, name);
								cell = cell.Offset(0, 1);
							}
							break;
						}

						case Grid.MemberPropertyDisplayStyles.Property_Member:
						{
							// properties
							foreach (string name in names)
							{
								CheckAndDrawPropertyLabel(cell, allProps, name);
								cell = cell.Offset(0, 1);
							}

							// label
							CheckAndDrawDimensionLabel(cell, "'" + strLabel);
							cell = cell.Offset(0, 1);

							break;
						}

						case Grid.MemberPropertyDisplayStyles.Property:
						{
							// properties
							foreach (string name in names)
							{
								CheckAndDrawPropertyLabel(cell, allProps, name);
								cell = cell.Offset(0, 1);
							}

							break;
						}


						case Grid.MemberPropertyDisplayStyles.Member:
						{
							// label
							CheckAndDrawDimensionLabel(cell, "'" + strLabel);
							cell = cell.Offset(0, 1);
							break;
						}

						default:
							// The exception is caught by the outer catch, which nulls cell for the
							// rest of the axis.
							throw new NotImplementedException("Unknown MemberPropertyDisplayStyles");
					}
				}
				else
				{
					CheckAndDrawDimensionLabel(cell, "'" + strLabel);
					cell = cell.Offset(0, 1);
				}
			}
			catch
			{
				// Any failure stops label writing for the remaining dimensions of this axis,
				// because later calls see a null cell.
				cell = null;
			}
		}

		public static void UnmergeGridAreas(Worksheet oSheet, Grid oGrid)
		{
			// The grid's data area is passed separately so that it is left alone.
			UnmergeGridAreas(oSheet, oGrid.Areas, oGrid.GetDataArea());
		}

		internal static void UnmergeGridAreas(Worksheet oSheet, IEnumerable<Rectangle> areas, Rectangle dataArea)
		{
			foreach (var oRect in areas)
			{
				// Single cells, the data area and rectangles not in a merge are skipped.
				if (!(oRect == dataArea) && oRect.Width * oRect.Height >= 2 && oSheet.Cells[oRect].IsInMerge)
				{
					List<Rectangle> unmergedRects = new List<Rectangle>();

					// Cells are visited row by row, as Point(column, row). The Where filter is
					// evaluated lazily, so merge areas added to unmergedRects during the loop are
					// skipped at once and each merge is undone only once.
					foreach (var loc in Enumerable.Range(oRect.Top, oRect.Height).SelectMany(i => Enumerable.Range(oRect.Left, oRect.Width), (i, j) => new Point(j, i)).Where(p => !unmergedRects.Any(r => r.Contains(p))))
					{
						var cell = oSheet.Cells[loc];

						if (cell.IsInMerge)
						{
							var mergearea = cell.MergeArea;

							cell.UnMerge();

							// Overwrite any unmerged cells as this messes up the format
							mergearea.Format(cell);

							// The merge area's rectangle is remembered so its other cells are not
							// visited again.
							unmergedRects.Add(mergearea.Area);
						}
					}
				}
			}
		}

		protected void MergeMemberCells(bool blnUseLastCellValue)
		{
			List<Rectangle> bottomLeft_Members = null, bottomRight_Props = null, bottomRight_Members = null, topLeft_Members = null, columnProperties = null, topRight_Props = null, topRight_Members = null, columnNames = null, rowProperties = null, rowNames = null;

			Rectangle topleft = default;

			grid.GetGridAreas(out bottomLeft_Members, out bottomRight_Props, out bottomRight_Members, out topLeft_Members,
							out columnProperties, out topRight_Props, out topRight_Members, out columnNames,
							out rowProperties, out rowNames, out topleft);

			// -- Column Members --
			if (grid.MergeColumnCells && grid.ColumnDimensionCount > 1 && !grid.HideColumnMembers)
			{
				// Columns
				if (grid.Layout == MultidimensionalLayouts.Outline ||
					(grid.Layout == MultidimensionalLayouts.Compact && !grid.CompactAxes.Contains(Axes.Columns)))
				{
					Point topLeft_Member = grid.GetColumnsMemberOrigin();

					// Merging starts at dimension 0 with no line or position offset and may span
					// the whole data width.
					this.MergeMemberCells(topLeft_Member, columnProperties, grid.MembersOnColumns, Axes.Columns, 0, 0, 0, grid.DataWidth, blnUseLastCellValue);
				}

			}

			// -- Row Members --
			if (grid.MergeRowCells && grid.RowDimensionCount > 1 && !grid.HideRowMembers)
			{
				// Rows
				if (grid.Layout == MultidimensionalLayouts.Outline ||
					(grid.Layout == MultidimensionalLayouts.Compact && !grid.CompactAxes.Contains(Axes.Rows)))
				{
					Point topLeft_Member = grid.GetRowsMemberOrigin();

					// Rows use the same recursion, limited by the data height.
					this.MergeMemberCells(topLeft_Member, rowProperties, grid.MembersOnRows, Axes.Rows, 0, 0, 0, grid.DataHeight, blnUseLastCellValue);
				}
			}
		}

		protected void MergeMemberCells(Point p, List<Rectangle> properties, List<MemberInfoList> members, Axes axis, int DimIndex, int MergeOffset, int MergeFrom, int MaxMerge, bool blnUseLastCellValue)
		{
			MemberInfoList dim_row = members[DimIndex];

			// Nothing is merged when the list has no entry at MergeFrom.
			if (dim_row.Count <= MergeFrom)
			{
				return;
			}

			LinkedMemberType PrevLinkedType = LinkedMemberType.None;
			bool PrevCalcIsMeasure = false;

			// Start off by assuming there will be some cell merges to be made
			MemberInfo info = dim_row[MergeFrom];
			// A client calculation is compared by the name GetCalcRelatedUniqueName returns rather
			// than by its own unique name.
			string PrevMember = info.MemberType == MemberInfo.MemberTypes.ClientCalculation ? GetCalcRelatedUniqueName(info, dim_row.UniqueName, out PrevLinkedType, out PrevCalcIsMeasure) : info.UniqueName;

			int MergeStartIndex = 0;
			int MergeCount = 1;

			// Loop through all of the member info objects in this list beginning at the first cell (+1)
			// which has a member in it.
			for (int i = 1; i < MaxMerge; ++i)
			{
				MemberInfo currentMemberInfo = dim_row[MergeFrom + i];
				string CurrentMember = null;

				if (currentMemberInfo.MemberType == MemberInfo.MemberTypes.ClientCalculation)
				{
					CurrentMember = this.MergeCalculation(axis, properties, DimIndex, dim_row, currentMemberInfo, p, MergeOffset, MergeFrom, i);
				}
				else if ((currentMemberInfo.MemberType == MemberInfo.MemberTypes.ClientSubtotal) && grid.MergeClientSubtotals)
				{
					// Subtotals take part in merging only when MergeClientSubtotals is set;
					// otherwise their unique name is compared like a member's.
					CurrentMember = this.MergeSubtotal(axis, properties, DimIndex, dim_row, currentMemberInfo, p, MergeOffset, MergeFrom, i);
				}
				else		// MemberType.Member
				{
					CurrentMember = currentMemberInfo.UniqueName;
				}

				// Names are compared with ordinal, case-sensitive equality.
				if (CurrentMember != PrevMember)
				{
					// Try our best to make a range of merged cells.
					TryMergeCells(p, properties, members, axis, DimIndex, MergeOffset, MergeFrom, PrevMember, MergeStartIndex, MergeCount, blnUseLastCellValue);

					PrevMember = CurrentMember;

					// Start the merging of cells at the current cell.
					MergeStartIndex = i;

					// Reset the consecutive cell merge counter
					MergeCount = 1;
				}
				else
				{
					// Increment the number of cells that can be merged.
					MergeCount++;
				}
			}

			// Try our best to make a range of merged cells once more.
			TryMergeCells(p, properties, members, axis, DimIndex, MergeOffset, MergeFrom, PrevMember, MergeStartIndex, MergeCount, blnUseLastCellValue);
		}

		private void TryMergeCells(Point p, List<Rectangle> properties, List<MemberInfoList> members, Axes axis,
			int DimIndex, int MergeOffset, int MergeFrom, string PrevMember, int MergeStartIndex, int MergeCount, bool blnUseLastCellValue)
		{
			// Runs of one cell and runs with a null name are neither merged nor recursed into.
			if (MergeCount > 1 && PrevMember != null)
			{
				Rectangle cellRect;

				// Offset from the top-left of the grid.
				if (axis == Axes.Columns)
				{
					// On columns a run spans horizontally on line p.Y+MergeOffset; on rows it
					// spans vertically on column p.X+MergeOffset.
					cellRect = new Rectangle(p.X + MergeFrom + MergeStartIndex, p.Y + MergeOffset, MergeCount, 1);
				}
				else
				{
					cellRect = new Rectangle(p.X + MergeOffset, p.Y + MergeFrom + MergeStartIndex, 1, MergeCount);
				}

				Range range = sheet.RangeFromRectangle(cellRect);

				if (range != null)
				{
					CheckForCancellation(nameof(TryMergeCells));

					int iMergeOffset = 0;
					// Merge those cells into one cell on the grid.
					range.Merge(blnUseLastCellValue);
					// iMergeOffset counts the lines merged here, the member line plus one per
					// property line, so the next dimension starts that many lines further on.
					iMergeOffset++;

					if (properties != null && properties.Count > DimIndex)
					{
						if (properties[DimIndex].Width > 0)
						{
							// merge the member properties too
							int offsetX = 0;
							int offsetY = 0;

							if (axis == Axes.Columns)
							{
								offsetY = 1;
							}
							else
							{
								offsetX = 1;
							}


							int t = 0;
							while (t < properties[DimIndex].Width)
							{
								// Each property line lies one row below (columns) or one column
								// right (rows) and is merged over the same span.
								cellRect.Offset(offsetX, offsetY);

								range = sheet.RangeFromRectangle(cellRect);
								range.Merge(blnUseLastCellValue);
								iMergeOffset++;

								t++;
							}

						}

					}

					// Recursion stops at the second-to-last dimension, so with 3 dimensions only
					// dimensions 0 and 1 are merged. The inner scan is limited to this run's start
					// and length, so inner merges never cross an outer boundary.
					if (DimIndex < (members.Count - 2))
					{
						this.MergeMemberCells(p, properties, members, axis, DimIndex + 1, MergeOffset + iMergeOffset, MergeFrom + MergeStartIndex, MergeCount, blnUseLastCellValue);
					}
				}
			}
		}
	}
}
