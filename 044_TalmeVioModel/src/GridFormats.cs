using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.Model
{
	public class GridFormats
	{
		private static GridFormatType[] GridFormatTypeValues = (GridFormatType[])System.Enum.GetValues(typeof(GridFormatType));

		public const string ClientCalculationHierarchyNamePlaceholder = "TalmeVioCalculation";

		public const string AllSmallMultiplesPlaceholder = "SmallMultiples";

		public const string AllTreemapsPlaceholder = "Treemaps";

		Dictionary<GridFormatType, CellFormat> m_oCellFormats;

		Worksheet m_oFormatsheet;
		Workbook m_oWorkbook;

		const string Version9FormatConstant = "V9";

		const string AlterRowFormattingOn = "Alternate Rows - ON";

		/// <summary>
		/// Cell with which to identify first Slice Highlight Grid Name.
		/// </summary>
		string FirstSliceHighlightGridNameCell => IsV9Formatting ? "B49" : "B25";

		/// <summary>
		/// Cell with which to identify first Slice Highlight Hierarchy.
		/// </summary>
		string FirstSliceHighlightHierarchyCell => IsV9Formatting ? "C49" : "C25";

		/// <summary>
		/// GridSliceHighlights are formats to be applied if a selected slice of the data
		/// matches the member/slicer selection. For example, if you wanted to highlight
		/// the Grand Total for 2011, then Q4 2011. The slices are in decreasing level
		/// of complexity, so the most detailed information should be listed first.
		/// </summary>
		public List<GridSliceHighlight> GridSliceHighlights { get; private set; }

		/// <summary>
		/// DimensionSlicerHighlights - slicer item formats, depending on the current hierarchy
		/// </summary>
		public DimensionSlicerHighlightCollection DimensionSlicerHighlights { get; private set; }

		/// <summary>
		/// WebCustomAreas - Areas within an XL3 document that may need customised backgrounds in a web browser
		/// </summary>
		public WebCustomAreaCollection WebCustomAreas { get; private set; }


		/// <summary>
		/// Looks up a DimensionSlicerHighlight by slicer name
		/// </summary>
		/// <param name="Name"></param>
		/// <returns></returns>
		public DimensionSlicerHighlight GetDimensionSlicerHighlight(string Name)
		{
			if (DimensionSlicerHighlights.Count == 0)
			{
				return null;
			}

			if (String.IsNullOrEmpty(Name))
			{
				// An empty name, or a name that matches nothing, falls back to the first slicer
				// format; null is returned only when none were read.
				return DimensionSlicerHighlights[0];
			}

			foreach (DimensionSlicerHighlight slicerformat in DimensionSlicerHighlights)
			{
				if (String.Equals(slicerformat.SlicerName, Name, StringComparison.CurrentCultureIgnoreCase))
				{
					return slicerformat;
				}
			}

			// Default to the first slicer format we have got, if we have got one.
			return DimensionSlicerHighlights[0];
		}

		public bool ApplyFormat
		{
			get
			{
				return m_oFormatsheet != null;
			}
		}

        public GridFormats(Workbook oWB)
		{
            this.m_oWorkbook      = oWB;
            this.m_oCellFormats   = new Dictionary<GridFormatType, CellFormat>();
            this.GridSliceHighlights = new List<GridSliceHighlight>();
            this.DimensionSlicerHighlights = new DimensionSlicerHighlightCollection();
			this.WebCustomAreas = new WebCustomAreaCollection();
			this.GatherWebCustomAreas = false;
        }

		public bool GatherWebCustomAreas { get; set; }

		public void UpdateFormats(Worksheet oFormatSheet)
		{
			// Extra processing done for grid slice highlights by updating these from the format sheet after protecting / unprotecting.
			Range lastSliceRange;
			UpdateFormats(oFormatSheet, out lastSliceRange);
		}

		/// <summary />
		/// <param name="oFormatSheet"></param>
		/// <param name="oLastSliceRange">
		/// The LAST slice range read from the sheet.
		/// </param>
		private void UpdateFormats(Worksheet oFormatSheet, out Range oLastSliceRange)
		{
			// Set the current format sheet
			m_oFormatsheet = oFormatSheet;

			if (m_oFormatsheet != null)
			{
				// The sheet layout is identified only by the exact text "V9" in A1; anything else
				// uses the old layout. When no sheet is given the previous flag is kept.
				IsV9Formatting = m_oFormatsheet.Cells["a1"].Text == Version9FormatConstant;
			}

			// This bit clobbers all current formats - strictly only slice highlights needs re-applying after protecting / unprotecting
			oLastSliceRange = null;

			// Every collection is emptied first, so a null sheet leaves no formats at all and
			// ApplyFormat becomes false.
			m_oCellFormats.Clear();
			GridSliceHighlights.Clear();
			DimensionSlicerHighlights.Clear();
			WebCustomAreas.Clear();

			if (m_oFormatsheet != null)
			{
				// Read in Format info from the sheet
				foreach (GridFormatType nextFormatType in GridFormatTypeValues)
				{
					AddCellFormat(nextFormatType);
				}

				// Slicer formats read cells through GetCellFormatRange, so they depend on
				// IsV9Formatting having been set above.
				AddDimensionSlicerFormats();

				if (GatherWebCustomAreas)
				{
					AddWebCustomAreas();
				}

				// Read last so its out range marks where a new highlight would go.
				AddGridSliceHighlights(out oLastSliceRange);
			}
		}

		public void UpdateGridSliceHighlights()
		{
			GridSliceHighlights.Clear();
			Range oLastSliceRange;
			AddGridSliceHighlights(out oLastSliceRange);
		}

		/// <param name="oLastSliceRange">
		/// The LAST slice range read from the sheet.
		/// </param>
		private void AddGridSliceHighlights(out Range oLastSliceRange)
		{
			if (m_oFormatsheet == null)
			{
				oLastSliceRange = null;
				return;
			}

			var gridNameFormatRange = m_oFormatsheet.Cells[FirstSliceHighlightGridNameCell];

			var hierarchyRange = m_oFormatsheet.Cells[FirstSliceHighlightHierarchyCell];

			// Two consecutive blank rows end the list; no row limit applies.
			var highlights = ReadGridSliceHighlights(IsV9Formatting, gridNameFormatRange, hierarchyRange, int.MaxValue, 2, out oLastSliceRange);

			GridSliceHighlights.AddRange(highlights);
		}

		/// <summary />
		/// <returns>
		/// An IEnumerable of GridSliceHighlights.  The returned objects may be lazily evaluated so should
		/// be enumerated within the context of the original Ranges.
		/// </returns>
		public IEnumerable<GridSliceHighlight> ReadGridSliceHighlights(Range range, bool hasGridNameColumn)
		{
			// Only process parts of the range that are in use, this is crucial
			// for highlights near Row.MaxVal
			range = range.Intersect(range.Worksheet.UsedRange);
			if (range == null)
			{
				return Enumerable.Empty<GridSliceHighlight>();
			}

			Range gridNameRange = hasGridNameColumn ? range[0, 0] : null;
			// With a grid name column, the hierarchy starts one cell to its right; otherwise the
			// first cell of the range is the hierarchy.
			Range Start = hasGridNameColumn ? gridNameRange.Offset(1, Directions.Horizontal) : range[0, 0];

			Range oLastSliceRange;
			return ReadGridSliceHighlights(
				false,
				gridNameRange,
				Start,
				range.LastCell.Row,
				// The unbounded values here mean that we are looping until the range
				// expands beyond bounds of range
				int.MaxValue,
				out oLastSliceRange
			);
		}

		/// <summary />
		/// <param name="oLastSliceRange">
		/// The LAST slice range read from the sheet.
		/// </param>
		/// <returns>
		/// An IEnumerable of GridSliceHighlights.  The returned objects may be lazily evaluated so should
		/// be enumerated within the context of the original Ranges.
		/// </returns>
		static IEnumerable<GridSliceHighlight> ReadGridSliceHighlights(
			bool isV9Formatting,
			Range oGridNameRange, Range oHierarchyRange,
			int maxRow, int maxBlankCount, out Range oLastSliceRange)
		{
			var oList = new List<GridSliceHighlight>();

			// V9 sheets leave a blank column between each hierarchy and its member and between
			// pairs, so each pair spans 4 columns instead of 2 (2 + 1*2).
			int iOffsetModifer = isV9Formatting ? 1 : 0;

			Range oLastSliceHierarchyRange = null;

			// If no highlight is found, the first hierarchy cell itself is returned as the place
			// for the next highlight.
			oLastSliceRange = oHierarchyRange;

			// Rows advance together on both columns; the loop stops after maxBlankCount
			// consecutive rows with neither a grid name nor a hierarchy, or once row passes
			// maxRow. With maxBlankCount 2, one blank row between highlights is tolerated but two
			// end the list.
			for (int iActiveRow = 0, row = (oGridNameRange ?? oHierarchyRange).Row;
				iActiveRow < maxBlankCount && row <= maxRow;
				row++, oGridNameRange = oGridNameRange?.Offset(1, 0), oHierarchyRange = oHierarchyRange.Offset(1, 0))
			{
				object objGridName = oGridNameRange == null ? null : oGridNameRange.Value;
				object objHierarchy = oHierarchyRange.Value;

				// There has to be at least either a grid name or a hierarchy name to define a valid slice
				// in the case of pre v9, the only permissible slice has no grid - hence this logic
				if ((objGridName == null || String.IsNullOrEmpty(objGridName.ToString())) && (objHierarchy == null || String.IsNullOrEmpty(objHierarchy.ToString())))
				{
					// A blank cell.  Update the active count and continue with the next cell
					iActiveRow++;
					continue;
				}
				// else
				iActiveRow = 0;

				// We are into a valid slice definition, keep a note of it
				oLastSliceHierarchyRange = oHierarchyRange;

				// Work out which grid the highlight applies to
				Range oGridSliceHighlightRange = oHierarchyRange;

				string gridName = "";
				if (objGridName != null)
				{
					gridName = objGridName.ToString();
				}

				List<string> hierarchyNames = new List<string>();
				List<string> Members = new List<string>();
				// Member format cell sits right of the first hierarchy: one column in the old
				// layout, two in V9 (for example C49 gives E49).
				Range nextMemberHierarchyRange = oHierarchyRange.Offset(0, 1 + iOffsetModifer);	// +1 for one blank column between hierarchy and members
				Range nextMemberFormatRange = oGridSliceHighlightRange;
				object nextHierarchyName = oGridSliceHighlightRange.Value;

				// Read the slice format definitions until a blank hierarchy cell.
				while (nextHierarchyName != null && !String.IsNullOrEmpty(nextHierarchyName.ToString()))
				{
					// Read the hierarchy and the level
					object lvlName = oGridSliceHighlightRange.Offset(0, 1 + iOffsetModifer).Value;
					// A hierarchy with a null member cell is skipped, so hierarchyNames and
					// Members always stay the same length.
					if (lvlName != null)
					{
						hierarchyNames.Add(nextHierarchyName.ToString());
						Members.Add(lvlName.ToString());
					}

					// Move onto the next
					oGridSliceHighlightRange = oGridSliceHighlightRange.Offset(0, 2 + iOffsetModifer * 2);   // +1 for one blank column between members
					nextHierarchyName = oGridSliceHighlightRange.Value;
				}

				// The number of columns of defined hierarchies/levels determines the number of columns
				// of member and data formats
				if (hierarchyNames.Count == 0)
				{
					// 1 member, 1 data, 1 blank header
					nextMemberFormatRange = nextMemberFormatRange.Offset(0, 2);
				}
				else
				{
					// The data format cell follows the last pair: with 3 hierarchies on V9 it is
					// 4*3 = 12 columns right of the first hierarchy cell, and in the old layout
					// 2*3 = 6.
					nextMemberFormatRange = nextMemberFormatRange.Offset(0, (2 + iOffsetModifer * 2) * hierarchyNames.Count);
				}

				// Now read the highlight formats
				CellFormat oMemberHighlightFormat = CellFormat.Get(nextMemberHierarchyRange);
				CellFormat oDataHighlightFormat = CellFormat.Get(nextMemberFormatRange);

				// Number Format read from the a string below the number format cell
				string customNumberFormatString = nextMemberFormatRange.Text;
				// A text of the form "XL3NumberFormat:<fmt>" in the data cell overrides the number
				// format read from that cell's style; everything after the prefix is used
				// verbatim.
				if (customNumberFormatString?.StartsWith("XL3NumberFormat:") == true)
				{
					oDataHighlightFormat.NumberFormat = customNumberFormatString.Substring("XL3NumberFormat:".Length);
				}

				var sliceHighlight = new GridSliceHighlight(gridName, hierarchyNames, Members, oMemberHighlightFormat, oDataHighlightFormat);

				sliceHighlight.MemberFormatRange = nextMemberHierarchyRange;
				sliceHighlight.DataFormatRange = nextMemberFormatRange;
				// Conditional-format ranges are kept only when the cell actually has conditional
				// formats, so null means there are none to copy.
				sliceHighlight.MemberConditionalFormatRange = nextMemberHierarchyRange.GetConditionalFormats().Any() ? nextMemberHierarchyRange : null;
				sliceHighlight.DataConditionalFormatRange = nextMemberFormatRange.GetConditionalFormats().Any() ? nextMemberFormatRange : null;

				oList.Add(sliceHighlight);
			}

			if (oLastSliceHierarchyRange != null)
			{
				// Points one row below the last non-blank highlight, which is
				// where AddSliceHighlight writes a new one.
				oLastSliceRange = oLastSliceHierarchyRange.Offset(1, 0);
			}

			return oList;
		}

		/// <summary>
		/// Reads in the dimension slicer formats
		/// </summary>
		private void AddDimensionSlicerFormats()
		{
			Range SlicerTitleFormatRange = GetCellFormatRange(GridFormatType.SlicerTitle);
			Range SlicerItemFormatRange = GetCellFormatRange(GridFormatType.SlicerItem);
			Range SlicerButtonFormatRange = GetCellFormatRange(GridFormatType.SlicerButton);
			Range SlicerButtonSelectedFormatRange = GetCellFormatRange(GridFormatType.SlicerButtonSelected);
			Range SlicerButtonHoverFormatRange = GetCellFormatRange(GridFormatType.SlicerButtonHover);
			Range SlicerButtonBackgroundFormatRange = GetCellFormatRange(GridFormatType.SlicerButtonBackground);

			// The slicer name sits one column left of the title format cell, on the same row.
			Range nextSlicerRange = SlicerTitleFormatRange.Offset(-1, Directions.Horizontal);

			// Loop around until no slicers defined
			bool blnFirst = true;
			// The first row is always loaded even if its name is blank, so there is at least one
			// slicer format whenever a sheet exists; after that two blank names in a row end the
			// scan.
			for (int iBlanks = 0; iBlanks < 2;)
			{
				if (!blnFirst
					&&
					(
						(nextSlicerRange.Value == null) || (String.IsNullOrEmpty(nextSlicerRange.Value.ToString()))
					)
				)
				{
					// A blank cell.  Update the active count and continue with the next cell
					iBlanks++;
				}
				else
				{
					iBlanks = 0;

					// A blank name on the first row gives a null SlicerName, which
					// GetDimensionSlicerHighlight still returns as the default.
					string SlicerName = nextSlicerRange.Value == null ? null : nextSlicerRange.Value.ToString();

					// Load a slicer format
					DimensionSlicerHighlight	nextslicerformat = new DimensionSlicerHighlight(SlicerName
						, CellFormat.Get(SlicerTitleFormatRange)
						, CellFormat.Get(SlicerItemFormatRange)
						, CellFormat.Get(SlicerButtonFormatRange)
						, CellFormat.Get(SlicerButtonSelectedFormatRange)
						, CellFormat.Get(SlicerButtonHoverFormatRange)
						, CellFormat.Get(SlicerButtonBackgroundFormatRange)
						, IsV9Formatting
					);

					DimensionSlicerHighlights.Add(nextslicerformat);
				}

				// Next one, down please
				blnFirst = false;

				SlicerTitleFormatRange = SlicerTitleFormatRange.Offset(1, 0);
				SlicerItemFormatRange = SlicerItemFormatRange.Offset(1, 0);
				SlicerButtonFormatRange = SlicerButtonFormatRange.Offset(1, 0);
				SlicerButtonSelectedFormatRange = SlicerButtonSelectedFormatRange.Offset(1, 0);
				SlicerButtonHoverFormatRange = SlicerButtonHoverFormatRange.Offset(1, 0);
				SlicerButtonBackgroundFormatRange = SlicerButtonBackgroundFormatRange.Offset(1, 0);

				nextSlicerRange = nextSlicerRange.Offset(1, 0);
			}
		}

		/// <summary>
		/// Adds in custom web areas formats to be parsed in in the browser
		/// </summary>
		private void AddWebCustomAreas()
		{
			// The number of columns of defined rules determines the number of columns
			// of areas and styles formats
			Range CustomisationTypeFormatRange = GetCellFormatRange(GridFormatType.WebCustomisationType);
			Range CustomisationCssClassFormatRange = GetCellFormatRange(GridFormatType.WebCustomisationCssClass);

			Range usedRange = CustomisationTypeFormatRange.Worksheet.UsedRange;
			// Last used row; if it lies above the customisation header there is nothing to read.
			int rowMax = usedRange.Row + usedRange.RowCount - 1;	// -1: RowCount counts empty cells as well

			if (rowMax < CustomisationTypeFormatRange.Row)
			{
				// no actual data
				return;
			}

			Range wcaRange = CustomisationTypeFormatRange.Worksheet.Cells[CustomisationTypeFormatRange.Row, CustomisationTypeFormatRange.Column, rowMax, CustomisationCssClassFormatRange.Column];
			Range wcaStylesRange = wcaRange.Intersect(wcaRange.Worksheet.UsedRange);

			if (wcaStylesRange == null)
			{
				// Not found.  Blank
				return;
			}

			object[,] range = wcaStylesRange.Value as object[,];

			// Found some formats.  Apply
			if (range != null)
			{
				// The lower column bound of the value array, used as the first column index; rows
				// need at least four columns (type, name, area, class).
				var numColumns = range.GetLowerBound(1);

				if (range.GetUpperBound(1) - numColumns >= 3)
				{
					for (var row = range.GetLowerBound(0); row <= range.GetUpperBound(0); row++)
					{
						var customisationType = range[row, numColumns] as string;
						var customisationName = range[row, numColumns + 1] as string;
						var customisationArea = range[row, numColumns + 2] as string;
						var customisationClass = range[row, numColumns + 3] as string;

						// Rows without a type or an area are ignored; name and class may be null.
						if (!string.IsNullOrEmpty(customisationType) && !string.IsNullOrEmpty(customisationArea))
						{
							// We found a defined rule, so could have a static style. Read it in
							this.WebCustomAreas.Add(new WebCustomArea(customisationType, customisationName, customisationArea, customisationClass));
						}
					}
				}
			}
		}

		/// <summary />
		private void AddCellFormat(GridFormatType oFormatType)
		{
			Range oFormatRange = GetCellFormatRange(oFormatType);
			if (oFormatRange != null)
			{
				var oFormat = CellFormat.Get(oFormatRange);
				oFormat.HasConditionalFormatting = oFormatRange.GetConditionalFormats().Any();
				m_oCellFormats.Add(oFormatType, oFormat);
			}
		}

		/// <summary>
		/// Gets a single ICell cfFormat encompassing all the passed format typed
		/// </summary>
		public CellFormat GetCellFormat(GridFormatType[] oFormatTypes)
		{
			var oFormatResult = new CellFormat();
			foreach (var oFormatType in oFormatTypes)
			{
				var oFormat = GetCellFormat(oFormatType);
				if (oFormat != null)
				{
					oFormatResult.Merge(oFormat);
				}
			}
			return oFormatResult;
		}

		public CellFormat GetCellFormat(GridFormatType oFormatType)
		{
			CellFormat oFormat;

			m_oCellFormats.TryGetValue(oFormatType, out oFormat);

			return oFormat;
		}

		public bool IsV9Formatting { get; private set;	}

		bool IsAlternateRowOn => m_oFormatsheet.Cells["c18"].Text == AlterRowFormattingOn;

		private Range GetCellFormatRangeV9(GridFormatType gridformatType, out bool blnGotFormat)
		{
			// DaXtreme stores formats in (modified) cells rather than formatting string formats stored in one cell range
			blnGotFormat = true;

			switch (gridformatType)
			{
				case GridFormatType.GridTitle:
					return m_oFormatsheet.Cells["C7"];

				case GridFormatType.DimensionLabel:
				case GridFormatType.FilterDimensionLabel:
					return m_oFormatsheet.Cells["C5"];

				case GridFormatType.RowDimensionLabel:
					return m_oFormatsheet.Cells["C10"];

				case GridFormatType.ColumnDimensionLabel:
					return m_oFormatsheet.Cells["E9"];

				case GridFormatType.FilterMember:
					return m_oFormatsheet.Cells["E5"];

				case GridFormatType.FirstColumnMember:
					return m_oFormatsheet.Cells["E10"];

				case GridFormatType.FirstRowFirstColData:
					return m_oFormatsheet.Cells["E12"];

				case GridFormatType.FirstRowMiddleColData:
					return m_oFormatsheet.Cells["G12"];

				case GridFormatType.FirstRowLastColData:
					return m_oFormatsheet.Cells["I12"];

				case GridFormatType.MiddleRowFirstColData:
					return m_oFormatsheet.Cells["E14"];

				case GridFormatType.MiddleRowMiddleColData:
					return m_oFormatsheet.Cells["G14"];

				case GridFormatType.MiddleRowLastColData:
					return m_oFormatsheet.Cells["I14"];

				case GridFormatType.LastRowFirstColData:
					return m_oFormatsheet.Cells["E16"];

				case GridFormatType.LastRowMiddleColData:
					return m_oFormatsheet.Cells["G16"];

				case GridFormatType.LastRowLastColData:
					return m_oFormatsheet.Cells["I16"];

				case GridFormatType.MiddleColumnMember:
					return m_oFormatsheet.Cells["G10"];

				case GridFormatType.MiddleColumnData:
					return m_oFormatsheet.Cells["G12"];

				case GridFormatType.LastColumnMember:
					return m_oFormatsheet.Cells["I10"];

				case GridFormatType.LastColumnData:
					return m_oFormatsheet.Cells["I12"];

				case GridFormatType.FirstRowMember:
					return m_oFormatsheet.Cells["C12"];

				case GridFormatType.FirstRowData:
					return m_oFormatsheet.Cells["E12"];

				case GridFormatType.MiddleRowMember:
					return m_oFormatsheet.Cells["C14"];

				case GridFormatType.MiddleRowData:
					return m_oFormatsheet.Cells["E14"];

				case GridFormatType.LastRowMember:
					return m_oFormatsheet.Cells["C16"];

				case GridFormatType.LastRowData:
					return m_oFormatsheet.Cells["E16"];


				case GridFormatType.SlicerTitle:
					return m_oFormatsheet.Cells["Q3"];

				case GridFormatType.SlicerItem:
					return m_oFormatsheet.Cells["R3"];

				case GridFormatType.SlicerButton:
					return m_oFormatsheet.Cells["S3"];

				case GridFormatType.SlicerButtonSelected:
					return m_oFormatsheet.Cells["T3"];

				case GridFormatType.SlicerButtonHover:
					return m_oFormatsheet.Cells["U3"];

				case GridFormatType.SlicerButtonBackground:
					return m_oFormatsheet.Cells["V3"];

				case GridFormatType.RowMemberAlternate:
					// Alternate-row formats exist only when C18 shows the on text; otherwise they
					// are left out.
					return IsAlternateRowOn ? m_oFormatsheet.Cells["C18"] : null;

				case GridFormatType.FirstColumnDataAlternate:
					return IsAlternateRowOn ? m_oFormatsheet.Cells["E18"] : null;

				case GridFormatType.MiddleColumnDataAlternate:
					return IsAlternateRowOn ? m_oFormatsheet.Cells["G18"] : null;

				case GridFormatType.LastColumnDataAlternate:
					return IsAlternateRowOn ? m_oFormatsheet.Cells["I18"] : null;

				case GridFormatType.ActiveCell:
					return m_oFormatsheet.Cells["E20"];

				case GridFormatType.CompactLayoutSectionFirstRowMember:
					return m_oFormatsheet.Cells["C30"];

				case GridFormatType.CompactLayoutSectionFirstRowData:
					return m_oFormatsheet.Cells["E30"];

				case GridFormatType.WriteableRowMember:
				case GridFormatType.WriteableColumnMember:
				case GridFormatType.WriteableFilterMember:
					return m_oFormatsheet.Cells["C22"];

				case GridFormatType.WriteableData:
					return m_oFormatsheet.Cells["E22"];
                
				case GridFormatType.UpdatedSelf:
					return m_oFormatsheet.Cells["E24"];

				case GridFormatType.DataEntryAdded:
					return m_oFormatsheet.Cells["E34"];

				case GridFormatType.DataEntryFailedValidation:
					return m_oFormatsheet.Cells["E36"];

				case GridFormatType.DataEntryDeleted:
					return m_oFormatsheet.Cells["E32"];

				case GridFormatType.UpdatedOther:
					return m_oFormatsheet.Cells["E26"];

				case GridFormatType.UpdatedSummary:
					return m_oFormatsheet.Cells["E28"];

                
				// The'customisation' formats are pushed over to the right to get clear of the (new) salience settings
				case GridFormatType.WebCustomisationType:
					return m_oFormatsheet.Cells["Y5"];

				case GridFormatType.WebCustomisationName:
					return m_oFormatsheet.Cells["Z5"];

				case GridFormatType.WebCustomisationArea:
					return m_oFormatsheet.Cells["AA5"];

				case GridFormatType.WebCustomisationCssClass:
					return m_oFormatsheet.Cells["AB5"];


				default:
					blnGotFormat = false;
					return null;
			}
		}

		/// <summary />
		public Range GetCellFormatRange(GridFormatType gridFormatType)
		{
			// Range to be returned
			// This is modified depending on the grid format type - for second data formats returns a
			// range adjacent to the estimated data format
			Range oRange = null;
			// A positive offset means the format is optional: it is used only if the cell that
			// many columns right holds logical TRUE, otherwise null is returned.
			Int32 iOffset = 0;

			bool blnGotV9Format = false;

			if (IsV9Formatting)
			{
				oRange = GetCellFormatRangeV9(gridFormatType, out blnGotV9Format);
			}

			// Only get these formats if we havent got them from V9
			if (!blnGotV9Format)
			{
				// Types not listed in either layout leave oRange null.
				switch (gridFormatType)
				{
					case GridFormatType.Data:
					case GridFormatType.FirstRowFirstColData:
					case GridFormatType.FirstRowMiddleColData:
					case GridFormatType.FirstRowLastColData:
					case GridFormatType.MiddleRowFirstColData:
					case GridFormatType.MiddleRowMiddleColData:
					case GridFormatType.MiddleRowLastColData:
					case GridFormatType.LastRowFirstColData:
					case GridFormatType.LastRowMiddleColData:
					case GridFormatType.LastRowLastColData:
					case GridFormatType.FirstRowData:
					case GridFormatType.MiddleRowData:
					case GridFormatType.LastRowData:
						oRange = m_oFormatsheet.Cells["d11"];
						break;
					case GridFormatType.DataAlternate:
					case GridFormatType.FirstColumnDataAlternate:
					case GridFormatType.MiddleColumnDataAlternate:
					case GridFormatType.LastColumnDataAlternate:
						oRange = m_oFormatsheet.Cells["d13"];
						iOffset = 1;
						break;
					case GridFormatType.AxisPlaceHolder:
						oRange = m_oFormatsheet.Cells["c5"];
						break;
					case GridFormatType.RowDimensionLabel:
					case GridFormatType.ColumnDimensionLabel:
					case GridFormatType.FilterDimensionLabel:
					case GridFormatType.DimensionLabel:
						oRange = m_oFormatsheet.Cells["c6"];
						break;

					case GridFormatType.GridTitle:
						oRange = m_oFormatsheet.Cells["c8"];
						break;

					case GridFormatType.FilterMember:
						oRange = m_oFormatsheet.Cells["d6"];
						break;

					case GridFormatType.WriteableFilterMember:
						oRange = m_oFormatsheet.Cells["d7"];
						break;

					case GridFormatType.RowMember:
					case GridFormatType.FirstRowMember:
					case GridFormatType.MiddleRowMember:
					case GridFormatType.LastRowMember:
						oRange = m_oFormatsheet.Cells["c11"];
						break;

					case GridFormatType.ColumnMember:
					case GridFormatType.FirstColumnMember:
					case GridFormatType.MiddleColumnMember:
					case GridFormatType.LastColumnMember:
						oRange = m_oFormatsheet.Cells["d10"];
						break;

					case GridFormatType.RowMemberAlternate:
						oRange = m_oFormatsheet.Cells["c13"];
						iOffset = 2;
						break;

					case GridFormatType.WriteableColumnMember:
						oRange = m_oFormatsheet.Cells["c15"];
						iOffset = 2;
						break;

					case GridFormatType.WriteableData:
						oRange = m_oFormatsheet.Cells["d15"];
						iOffset = 1;
						break;

					case GridFormatType.WriteableRowMember:
						oRange = m_oFormatsheet.Cells["c15"];
						iOffset = 2;
						break;

					case GridFormatType.UpdatedSelf:
					case GridFormatType.ActiveCell:
						oRange = m_oFormatsheet.Cells["d17"];
						iOffset = 1;
						break;

					case GridFormatType.UpdatedOther:
						oRange = m_oFormatsheet.Cells["d19"];
						iOffset = 1;
						break;

					case GridFormatType.UpdatedSummary:
						oRange = m_oFormatsheet.Cells["d21"];
						iOffset = 1;
						break;

					case GridFormatType.SlicerTitle:
						oRange = m_oFormatsheet.Cells["j5"];
						break;

					case GridFormatType.SlicerItem:
						oRange = m_oFormatsheet.Cells["k5"];
						break;

					case GridFormatType.SlicerButton:
						oRange = m_oFormatsheet.Cells["l5"];
						break;

					case GridFormatType.SlicerButtonSelected:
						oRange = m_oFormatsheet.Cells["m5"];
						break;

					case GridFormatType.SlicerButtonHover:
						oRange = m_oFormatsheet.Cells["n5"];
						break;

					case GridFormatType.SlicerButtonBackground:
						oRange = m_oFormatsheet.Cells["o5"];
						break;

					case GridFormatType.WebCustomisationType:
						oRange = m_oFormatsheet.Cells["q5"];
						break;

					case GridFormatType.WebCustomisationName:
						oRange = m_oFormatsheet.Cells["r5"];
						break;

					case GridFormatType.WebCustomisationArea:
						oRange = m_oFormatsheet.Cells["s5"];
						break;

					case GridFormatType.WebCustomisationCssClass:
						oRange = m_oFormatsheet.Cells["t5"];
						break;
				}
			}

			if (iOffset > 0)
			{
				Range oOffsetRange = oRange.Offset(0, iOffset);

				// if there isn't a truthy value in the offset then there wasn't a truthy value in the actual and we want to return nothing
				if(oOffsetRange.ValueType != CellValueTypes.Logical || (bool)oOffsetRange.Value == false)
				{
					oRange = null;
				}
			}
			return oRange;
		}

		public void SetCellFormat(GridFormatType type, CellFormat format)
		{
			// This will create the format sheet if needed :(
			if (CheckFormatSheet() && format != null)
			{
				var oFormatRange = GetCellFormatRange(type);
				if (oFormatRange != null)
				{
					// An empty format cell gets the type name as a label so the cell is not blank;
					// existing text is kept.
					if (oFormatRange.Value == null || String.IsNullOrEmpty(oFormatRange.Value.ToString()))
					{
						oFormatRange.Value = type.ToString();
					}
				}

				// Apply format to format sheet.
				CellFormat.Apply (format, oFormatRange);
			}
		}

		private bool CheckFormatSheet()
		{
			if (m_oFormatsheet == null)
			{
				m_oFormatsheet = m_oWorkbook.CreateFormatSheet();
			}
			return m_oFormatsheet != null;
		}

		/// <summary>
		/// Indicates that we should call HandleSheetChange next time someone asks about it..
		/// </summary>
		public void SheetChanged()
		{
			// Clears the cache; HasFormulae recomputes it on its next read.
			_hasFormulae = null;
		}

		private bool? _hasFormulae;

		/// <summary>
		/// Returns true if there are any formulae in the formatsheet after the first slicer highlight
		///   available here as label parsing would otherwise be quite costly..
		///   (assumes that there are none "Above" the first slicer highlight cell)
		/// </summary>
		public bool HasFormulae
		{
			get 
			{ 
				if (!_hasFormulae.HasValue)
				{
					if (m_oFormatsheet == null)
					{
						_hasFormulae = false;
					}
					else
					{
						// Only the area from the first highlight cell down and right to the end of
						// the used range is checked; cells above or left of it are assumed to have
						// no formulas.
						Range startOfSliceHighlights = m_oFormatsheet.Cells[FirstSliceHighlightGridNameCell];
						Range lastCellInFormatSheet = m_oFormatsheet.UsedRange.LastCell;
						
						// When the highlight start lies outside the used range there are no cells
						// to check.
						if (startOfSliceHighlights.Row > lastCellInFormatSheet.Row || startOfSliceHighlights.Column > lastCellInFormatSheet.Column)
						{
							_hasFormulae = false;
						}
						else
						{
							var sliceHighlightsRange = m_oFormatsheet.Cells[startOfSliceHighlights.Row, startOfSliceHighlights.Column, lastCellInFormatSheet.Row, lastCellInFormatSheet.Column];
							
							_hasFormulae = sliceHighlightsRange.Any(cell => cell.HasFormula);
						}
					}
				}

				return _hasFormulae.Value; 
			}
		}

		/// <summary >
		/// Check strings using CurrentCultureIgnoreCase
		///   For arguments of strings (IList<string> or similar) use with CollectionExtensions.Equals method
		/// </summary>
		/// <remarks>
		/// MSDN states that "An overload of the Equals method that takes only one IEqualityComparer<T>
		///   argument does not exist because the default comparer, EqualityComparer<T>.Default, is used
		///   to determine equality."
		/// Process Model has uses a different comparance to the default however, so for clarity this should be stated explicitly..
		/// </remarks>
		System.Collections.Generic.IEqualityComparer<string> CompareStrings
		{
			get { return System.StringComparer.CurrentCultureIgnoreCase; }
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (single highlights on a single grid)
		/// </summary>
		public GridSliceHighlight GetSliceHighlight(string GridName, string hierarchy, string member)
		{
			return GetSliceHighlight( GridName, new string[]{ hierarchy }, new string[]{ member } );
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (multiple highlights on a single grid)
		/// </summary>
		public GridSliceHighlight GetSliceHighlight(string GridName, IList<string> hierarchies, IList<string> members)
		{
			return GetSliceHighlightFromPredicate
			(	slice => string.Equals( GridName, slice.GridName, StringComparison.CurrentCultureIgnoreCase )
					||   String.IsNullOrEmpty( GridName )  && String.IsNullOrEmpty(slice.GridName)
				, hierarchies, members
            );
		}

		private GridSliceHighlight GetSliceHighlightFromPredicate
		(	Predicate<GridSliceHighlight> checkHighlight
		,	IList<string> hierarchies
		,	IList<string> members
		)
		{
			return
				GridSliceHighlights
				.Where( slice => checkHighlight(slice) && slice.DimensionList.SequenceEqual( hierarchies, CompareStrings ) && slice.MemberList.SequenceEqual( members, CompareStrings ) )
				.FirstOrDefault();
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (with the option to identify on grid ANY slicer value)
		/// </summary>
		public GridSliceHighlight GetSliceHighlight(string hierarchy, string member)
		{
			return GetSliceHighlight(new string[]{ hierarchy }, new string[]{ member });
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (with the option to identify on grid ANY slicer value)
		/// </summary>
		public GridSliceHighlight GetSliceHighlight(IList<string> hierarchies, IList<string> members)
		{
			return GetSliceHighlight(null, hierarchies, members);
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters.  
		///   If exact match not found, following DataEngine XLCSliceHighlight.DataEngineTests
		///   if a de is provided and the first lookup fails then hierarchy, member captions will be tried
		///   if the second lookup fails then unqualified member captions will be tried
		/// </summary>
		public GridSliceHighlight GetSliceHighlightBestMatch(string GridName
			, string hierarchy, string member, DataEngine de, Connection conn)
		{
			return GetSliceHighlightBestMatch
			(	GridName, new string[]{ hierarchy }, new string[]{ member }
			,	de, conn
			);
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters.  
		///   If exact match not found, following DataEngine XLCSliceHighlight.DataEngineTests
		///   if a de is provided and the first lookup fails then hierarchy, member captions will be tried
		///   if the second lookup fails then unqualified member captions will be tried
		/// </summary>
		public GridSliceHighlight GetSliceHighlightBestMatch(string GridName
			, IList<string> hierarchies, IList<string> members
			, DataEngine de, Connection conn)
		{
			// Get slice by hierarchy, member
			GridSliceHighlight ret_val = GetSliceHighlightBestMatch(GridName, hierarchies, members);

			if (ret_val != null)
			{
				// found a match - use it
				return ret_val;
			}

			// no match found for hierarchy, member
			// check we have the information for a DataEngine lookup
			if (de != null && conn != null)
			{
				//== derive hierarchy captions using de and lookup with these
				List<string> hierarchy_captions = hierarchies.Select(h => de.GetHierProp(conn, h, "HIERARCHY_CAPTION")).ToList();
				IList<string> member_captions;
				try
				{
					member_captions = members.Select(m => de.GetMemberOrColonCalculationCaption(conn, m)).ToList();
				}
				catch (TalmeVio.Data.Access.MetadataException)
				{
					// One of the captions couldn't be retreived for some reason (i.e. The hierarchy is in a different dimension)
					return null;
				}

				ret_val = GetSliceHighlightBestMatch(GridName, hierarchies, member_captions);

				if (ret_val != null)
				{
					// found a match - use it
					return ret_val;
				}


				ret_val = GetSliceHighlightBestMatch(GridName, hierarchy_captions, member_captions);

				if (ret_val != null)
				{
					// found a match - use it
					return ret_val;
				}


				//== derive unqualified member captions using de and lookup with this
				ret_val = GetSliceHighlightBestMatch(GridName, hierarchy_captions, members);

				if (ret_val != null)
				{
					// found a match - use it
					return ret_val;
				}
			}

			// No match found for grid, hier, mem , hier caption, mem caption, hier caption, unqual mem caption
			return null;
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (single highlights on a single grid), wildcards accepted for grid.
		///   Will return first match - so if there is more than one wildcard match, 
		///   first physical match will be returned
		/// </summary>
		public GridSliceHighlight GetSliceHighlightBestMatch(string GridName, string hierarchy, string member)
		{
			return GetSliceHighlightBestMatch( GridName, new string[]{ hierarchy }, new string[]{ member } );
		}

		/// <summary>
		/// Returns a grid slice formatting rule matching the current parameters
		///   (multiple highlights on a single grid), wildcards accepted for grid.
		///   Will return first match - so if there is more than one wildcard match, 
		///   first physical match will be returned
		/// </summary>
		public GridSliceHighlight GetSliceHighlightBestMatch(string GridName, IList<string> hierarchies, IList<string> members)
		{
			GridSliceHighlight slice;

			// Exact grid name first, then wildcard grid names, then highlights with no grid name
			// that apply to any grid.
			slice = GetSliceHighlight( GridName, hierarchies, members );
			if( slice != null )
			{
				return slice;
			}

			slice = GetSliceHighlightFromPredicate
			(	highlight =>
					{	return !string.IsNullOrEmpty( highlight.GridName )
							&& WildcardHelper.IsMatch( GridName, highlight.GridName, /*ignoreCase=*/true );
					}
				, hierarchies
				, members
			);

			if( slice != null )
			{
				return slice;
			}

			return GetSliceHighlightFromPredicate
			(	highlight => string.IsNullOrEmpty( highlight.GridName )
				, hierarchies, members
			);
		}

		/// <summary>
		/// Gets the slice if it exists (this will also add any somethings that have been added into the workbook), adds one if it doesn't
		/// </summary>
		public GridSliceHighlight GetOrAddSliceHighlight(string strGridName, List<string> hierarchies, List<string> members, CellFormat MemberFormat, CellFormat DataFormat)
		{
			if (!CheckFormatSheet())
			{
				return null;
			}

			// Rereads the sheet so highlights added in the workbook itself are found before a
			// duplicate is written.
			UpdateFormats(m_oFormatsheet, out /*as nothing*/ var oLastSlice);

			var ret_val = GetSliceHighlight(strGridName, hierarchies, members);
			if (ret_val != null)
			{
				return ret_val;
			}

			return AddSliceHighlight(strGridName, hierarchies, members, MemberFormat, DataFormat);
		}

		public GridSliceHighlight AddSliceHighlight(string strGridName, List<string> hierarchies, List<string> members, CellFormat MemberFormat, CellFormat DataFormat)
		{
			return AddSliceHighlight(strGridName, hierarchies, members, MemberFormat, DataFormat, true);
		}

		/// <summary>
		/// Sets a cell format, forceOverrideExistingFormats means that if no format is supplied, then the old one will be 
		/// </summary>
		public GridSliceHighlight AddSliceHighlight(string strGridName
			, List<string> hierarchies
			, List<string> members
			, CellFormat MemberFormat
			, CellFormat DataFormat
			, bool forceOverrideExistingFormats)
		{
			GridSliceHighlight oSliceHighlightMatch = null;

			if (CheckFormatSheet())
			{
				Range oLastSliceRange;

				// The rebuilt list and the next free row both come from the sheet, so a new
				// highlight goes just below the last one read.
				UpdateFormats(m_oFormatsheet, out oLastSliceRange);

				oSliceHighlightMatch = GetSliceHighlight(strGridName, hierarchies, members);

				if (oSliceHighlightMatch == null)
				{
					// New Slice Highlight
					oSliceHighlightMatch = new GridSliceHighlight(strGridName, hierarchies, members, MemberFormat, DataFormat);
					GridSliceHighlights.Add(oSliceHighlightMatch);
				}
				else
				{  
					// With forceOverrideExistingFormats, a null format replaces the stored one
					// with null; without it, null leaves it unchanged.
					if( MemberFormat != null || forceOverrideExistingFormats)
					{
						// modify highlight as required - Update Slice Highlight - Member Format
						oSliceHighlightMatch.MemberFormat = MemberFormat;
					}

					if( DataFormat != null || forceOverrideExistingFormats)
					{
						// modify highlight as required - Update Slice Highlight - Data Format
						oSliceHighlightMatch.DataFormat = DataFormat;
					}

					// level back up to start of highlight line
					if (this.IsV9Formatting)
					{
						//                               jump first data, first member, grid name
						oLastSliceRange = oSliceHighlightMatch.MemberFormatRange.Offset( -2, Directions.Horizontal );
					}
					else
					{
						// 1 for pre v9 starting offset :S plus offset of modified highlight
						int iGridSliceHighlightsIndex = GridSliceHighlights.IndexOf( oSliceHighlightMatch ) ;
						oLastSliceRange = m_oFormatsheet.Cells[FirstSliceHighlightHierarchyCell].Offset( iGridSliceHighlightsIndex, 0 );
					}
				}

				// Draw in appropriate member, data cells
				int iOffsetModifer = this.IsV9Formatting ? 1 : 0;

				int nextHierarchyIndex = 0;

				// Keeps the first hierarchy cell of the row so it can be stored as the highlight's
				// MemberFormatRange below.
				Range nextMemberFormatRange = oLastSliceRange;
				
				foreach (string hierarchy in hierarchies)
				{
					// Get the level or member in practical terms
					string Member = "";
					// When there are fewer members than hierarchies, the rest get empty members
					// and the index stops growing.
					if (members.Count > nextHierarchyIndex)
					{
						//(just increment and use for this hierarchy - increase array bounds by using post inclusive increment)
						Member = members[nextHierarchyIndex++];
					}

					// Apply the Grid Name on the first one if entered
					if (nextHierarchyIndex == 1)
					{
						oLastSliceRange.Offset( 0, -1 ).Value = strGridName;
					}

					// Apply the member formats, if they exist
					oLastSliceRange.Value = '\'' + hierarchy;
					oLastSliceRange = oLastSliceRange.Offset(0, 1 + iOffsetModifer);
					oLastSliceRange.Value = '\'' + Member;
					// Only the first member cell gets the member format, which matches the single
					// member cell the reader takes from that column.
					if (MemberFormat != null && nextHierarchyIndex == 1)
					{
						oLastSliceRange.ClearFormats();
						CellFormat.Apply(MemberFormat, oLastSliceRange);
					}

					oLastSliceRange = oLastSliceRange.Offset(0, 1 + iOffsetModifer);	// +1 for one blank column between members
				}

				// Apply the data formats, if they exist
				oLastSliceRange.Value = 1234.56;

				if (DataFormat != null)
				{
					oLastSliceRange.ClearFormats();
					CellFormat.Apply(DataFormat, oLastSliceRange);
				}

				// Update with the range values so we can clear digitally at a later date.
				oSliceHighlightMatch.MemberFormatRange = nextMemberFormatRange;
				oSliceHighlightMatch.DataFormatRange   = oLastSliceRange;
			}

			return oSliceHighlightMatch;
		}

		public void RemoveSliceHighlight(GridSliceHighlight slice)
		{
			if (this.CheckFormatSheet())
			{
				// 1 for pre v9 starting offset :S plus offset of modified highlight
				int iGridSliceHighlightsIndex = GridSliceHighlights.IndexOf( slice ) ;
				if (iGridSliceHighlightsIndex < 0)
				{
					return;
				}
				// The row is found from the list index, assuming one sheet row per highlight with
				// no gaps; a slice not in the list is ignored.
				Range lastSliceRange = m_oFormatsheet.Cells[FirstSliceHighlightHierarchyCell].Offset( iGridSliceHighlightsIndex, 0 );
				m_oFormatsheet.DeleteRows( lastSliceRange.Row, lastSliceRange.Row );

				GridSliceHighlights.RemoveAt( iGridSliceHighlightsIndex );

				// Rows below moved up after the delete, so everything is read again to refresh the
				// stored ranges.
				this.UpdateFormats(m_oFormatsheet);
			}
		}

		/// <summary />
		public void RemoveSliceHighlight(List<string> hierarchies, List<string> members)
		{
			// Passing no grid name means only highlights without a grid name can be removed here.
			var oHighlight = GetSliceHighlight(hierarchies, members);
			if (oHighlight != null)
			{
				RemoveSliceHighlight(oHighlight);
			}
		}
	}
}
