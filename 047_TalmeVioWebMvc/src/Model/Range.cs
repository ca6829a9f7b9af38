/*
 * Adapts one SpreadsheetGear IRange to the TalmeVio.Model.Range API for a web workbook, carrying
 * the owning WebBook and WebSheet into every range it derives (sub-ranges, offsets, entire rows,
 * search hits, enumerated cells). Reads and writes go straight to the SpreadsheetGear range. In
 * Html formatting mode, most formatting setters also record the same setting as an override
 * CellFormat in the sheet's cell grid, through SetOverrideFormat and ApplyToCellGrid. Because one
 * CellFormat object may be referenced by many grid cells, code that changes an existing override
 * clones it first. Formula text passes through the book's function runtime to convert between
 * invariant and localized syntax, and R1C1 access briefly switches the workbook set's reference
 * style.
 */
using SpreadsheetGear;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using TalmeVio.Excel;
using TalmeVio.Model;
using TalmeVio.Web.Globalization;
using TalmeVio.Web.SpreadsheetFunctions;
using Border = TalmeVio.Model.Border;
using ICellFormat = TalmeVio.Model.ICellFormat;
using IInterior = SpreadsheetGear.IInterior;
using IFont = SpreadsheetGear.IFont;
using IBorder = TalmeVio.Model.IBorder;
using IBorders = TalmeVio.Model.IBorders;
using BorderPositions = TalmeVio.Model.Borders.BorderPositions;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// A wrapper is built on every access, so its lazily cached members (_borders, _comment,
	/// _validation) last only as long as this wrapper. Two wrappers over the same cells each create
	/// their own cached objects.
	/// </summary>
	public class Range : TalmeVio.Model.Range
	{
		/// <summary>
		/// Target culture for the NumberFormat getter, which converts the stored format from the
		/// book's current culture into en-US form. Created once and shared by every instance.
		/// </summary>
		private static readonly System.Globalization.CultureInfo _usCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
		readonly WebBook _book;
		readonly WebSheet _sheet;
		readonly SpreadsheetGear.IRange _rng;
		/// <summary>
		/// Built on the first read of Borders and reused by later reads on this wrapper.
		/// </summary>
		private RangeBorders _borders;
        /// <summary>
        /// Set only by the Comment getter. TryGetComment reads it without creating one, so it stays
        /// null until Comment has been read on this wrapper.
        /// </summary>
        private Comment _comment;
        private Validation _validation;

        /// <summary>
        /// Gives other wrappers of this class the inner SpreadsheetGear range. The address indexer
        /// uses it to re-base onto another sheet, and Copy, Intersect and Union use it to reach the
        /// other range's cells.
        /// </summary>
        internal SpreadsheetGear.IRange UnwrapRange()
		{
			return _rng;
		}

		/// <summary>
		/// No argument is checked here. The same book and sheet are passed on to every Range this
		/// instance creates, so a wrong sheet here carries into all derived ranges.
		/// </summary>
		internal Range(WebBook book, WebSheet sheet, SpreadsheetGear.IRange rng) : base(sheet)
		{
			_book = book;
			_sheet = sheet;
			_rng = rng;
		}

		public override string Name
		{
			// A plain cell range carries no defined name, so the name is reported as null.
			get { return null; }
		}

		public override TalmeVio.Model.Name.Scopes NameScope
		{
			// Any read throws, matching Name being null: there is no named range whose scope could
			// be reported.
			get { throw new InvalidOperationException(); }
		}

		/// <summary>
		/// Factory the base class uses when it creates cell-grid entries. Every ApplyToCellGrid
		/// lambda in this class casts the info to WebCellInfo, which depends on this returning that
		/// type.
		/// </summary>
		protected override CellInfo GetNewCellInfo()
		{ 
			return new WebCellInfo();
		}

		/// <summary>
		/// Renders the wrapped cells through SpreadsheetGear's drawing support and returns the
		/// resulting bitmap.
		/// </summary>
		public override System.Drawing.Image GetBitmap()
		{
			var newImage = new SpreadsheetGear.Drawing.Image(this._rng);
			return newImage.GetBitmap();
		}

		#region Basic

		/// <summary>
		/// The cell count can exceed Int32 for whole-sheet ranges, so it is exposed as Int64.
		/// </summary>
		public override Int64 Count
		{
			get { return _rng.CellCount; }
		}


		public override Int32 Row
		{
			get { return _rng.Row; }
		}


		public override Int32 Column
		{
			get { return _rng.Column; }
		}


		/// <summary>
		/// The getter returns the summed width of all columns (see Width), not one column's width.
		/// The setter gives every column the same width, using that column's top cell to address
		/// it. Example: setting 10 on a three-column range makes Width, and so this getter, return
		/// 30.
		/// </summary>
		public override double ColumnWidth
		{
			get { return Width; }
			set
			{
				for (int i = 0; i < ColumnCount; ++i)
				{
					// The value is narrowed to float because the sheet stores column widths as
					// float.
					_sheet.SetColumnWidth(_rng[0, i], (float) value);
				}
			}
		}


		/// <summary>
		/// Mirrors ColumnWidth: the getter sums the heights of all rows via Height, and the setter
		/// applies one height to each row through its leftmost cell.
		/// </summary>
		public override double RowHeight
		{
			get { return Height; }
			set
			{
				for (int i = 0; i < RowCount; ++i)
				{
					_sheet.SetRowHeight(_rng[i, 0], (float) value);
				}
			}
		}

		/// <summary>
		/// Adds the sheet's width for each column of the range, reading one cell per column from
		/// the first row of the range.
		/// </summary>
		public override double Width
		{
			get
			{
				double width = 0;
				for (int i = 0; i < ColumnCount; ++i)
				{
					width += _sheet.ColumnWidth(_rng[0, i]);
				}
				return width;
			}
		}


		/// <summary>
		/// Adds the sheet's height for each row of the range, reading one cell per row from the
		/// first column of the range.
		/// </summary>
		public override double Height
		{
			get
			{
				double height = 0;
				for (int i = 0; i < RowCount; ++i)
				{
					height += _sheet.RowHeight(_rng[i, 0]);
				}
				return height;
			}
		}


		/// <summary>
		/// Distance from the sheet's left edge: the sum of the widths of every column before this
		/// range's first column, measured on the sheet's first row. Column is zero-based, so a
		/// range starting at column 2 adds columns 0 and 1, and a range in column 0 returns 0. The
		/// cost grows with the column index.
		/// </summary>
		public override double Left
		{
			get
			{
				double left = 0;
				for (int i = 0; i < Column; ++i)
				{
					left += _sheet.Cells[0, i].Width;
				}
				return left;
			}
		}


		/// <summary>
		/// Distance from the sheet's top edge: the sum of the heights of every row above the
		/// range's first row, measured on the sheet's first column. A range in row 0 returns 0.
		/// </summary>
		public override double Top
		{
			get
			{
				double top = 0;
				for (int i = 0; i < Row; ++i)
				{
					top += _sheet.Cells[i, 0].Height;
				}
				return top;
			}
		}

		public override Int32 RowCount
		{
			get { return _rng.RowCount; }
		}


		public override Int32 ColumnCount
		{
			get { return _rng.ColumnCount; }
		}


		/// <summary>
		/// The indices go unchanged to the wrapped range's indexer. The result is a new wrapper on
		/// the same book and sheet.
		/// </summary>
		public override TalmeVio.Model.Range this[Int32 Row, Int32 Column]
		{
			get { return new Range(_book, _sheet, _rng[Row, Column]); }
		}


		/// <summary>
		/// Four-index form: the two corner positions go to the wrapped range's indexer, and a
		/// wrapper over the resulting block is returned.
		/// </summary>
		public override TalmeVio.Model.Range this[Int32 Row1, Int32 Column1, Int32 Row2, Int32 Column2]
		{
			get { return new Range(_book, _sheet, _rng[Row1, Column1, Row2, Column2]); }
		}


		/// <summary>
		/// Resolves an address that may name another sheet and may use commas as the union
		/// separator. The address is first adjusted to the book's regional list separator. If it
		/// contains '!', the lookup moves to the named sheet.
		/// </summary>
		public override TalmeVio.Model.Range this[String Address]
		{
			get
			{
				// Only runs when the regional separator differs from ',' and the address contains
				// a comma; otherwise the address is used as given.
				if (_book.FuncRuntime.ListSeparator != ',' && Address.IndexOf(",") > -1)
				{
					// Change Excel ',' to the regional list separator in the range part of the address.
					int bangIx = Address.IndexOf('!');
					// The sheet part keeps its '!' and is left untouched; only the range part has
					// its commas swapped. Example: with ';' as separator, "Data!A1,B2" splits at
					// index 4 into "Data!" and "A1,B2", giving "Data!A1;B2".
					string sheetPart = bangIx == -1 ? null : Address.Substring(0, bangIx + 1);
					string rangePart = bangIx == -1 ? Address : Address.Substring(bangIx + 1);
					Address = sheetPart + rangePart.Replace(',', _book.FuncRuntime.ListSeparator);
				}
				WebSheet sh = _sheet;
				SpreadsheetGear.IRange rng = _rng;
				// With a sheet prefix, the sheet is looked up by name ignoring case. The base
				// range becomes the cells at this range's own absolute address on that sheet, so
				// the remaining address resolves from the same position there as it would on this
				// sheet. The cast assumes the workbook returns a WebSheet.
				if (Address.LastIndexOf('!') > -1)
				{
					string range;
					string name;
					TalmeVio.SpreadsheetCommon.RemoveSheetFromAddress(Address, out range, out name);
					sh = (WebSheet)_book.Worksheets[name, StringComparison.OrdinalIgnoreCase];
					rng = ((Range)sh.Cells[GetAddress(true, true, false)]).UnwrapRange();
                    Address = range;
				}
				// Without a sheet prefix, the address resolves through this range on this sheet.
				return new Range(_book, sh, rng[Address]);
			}
		}


		public override TalmeVio.Model.Range Offset(Int32 Row, Int32 Column)
		{
			// With Excel you can offset Named ranges that have the name stored in the Name object... With SSG, you can't
			// so strip the name in this case
			return new Range(_book, _sheet, _rng.Offset(Row, Column));
		}


		/// <summary>
		/// Workout the range display address. e.g. $A1, $B$1:$C$2
		/// </summary>
		public override string GetAddress(Boolean blnRowAbsolute, Boolean blnColumnAbsolute, Boolean blnIncludeWorksheet, ReferenceStyles refStyle)
		{
			// ReferenceStyles.A1 maps to A1; every other value maps to R1C1.
			SpreadsheetGear.ReferenceStyle rfStyle = refStyle == ReferenceStyles.A1 ?
				SpreadsheetGear.ReferenceStyle.A1 :
				SpreadsheetGear.ReferenceStyle.R1C1;
			string r = _rng.GetAddress(blnRowAbsolute, blnColumnAbsolute, rfStyle, false, null);

			if (blnIncludeWorksheet)
			{
				// A sheet-qualified address is needed for each area of a multi-area address, so
				// the escaped sheet prefix goes in front of the first area and after every comma.
				// Example: with prefix "Data!", "$A$1,$C$3" becomes "Data!$A$1,Data!$C$3".
				string s = TalmeVio.SpreadsheetCommon.EscapeSheetName(_rng.Worksheet.Name) + "!";
				return s + r.Replace(",", "," + s);
			}
			return r;
		}


		public override TalmeVio.Model.Range EntireRow
		{
			get { return new Range(_book, _sheet, _rng.EntireRow); }
		}


		public override TalmeVio.Model.Range EntireColumn
		{
			get { return new Range(_book, _sheet, _rng.EntireColumn); }
		}

		#endregion


		#region Copy and Clear

		/// <summary>
		/// Does nothing here; font family changes go through the FontFamily setter.
		/// </summary>
		public override void ClearFontFamily()
		{
		}

		public override void ClearComments()
		{
			// Removes the cell comments from the SpreadsheetGear range. The wrapper cached in
			// _comment is not reset.
			_rng.ClearComments();
		}

		public override bool HasFormula
		{
			get { return this._rng.HasFormula; }
		}

		public override bool HasFormulaInAnyCell
		{
			get { return this.HasFormula || !this._rng.HasFormulaDefined; }
		}

		public override bool HasFormulaInEveryCell
		{
			get { return this._rng.HasFormulaDefined && this.HasFormula; }
		}

		/// <summary>
		/// The getter reads the localized formula and converts it to invariant syntax. The setter
		/// localizes the text and then assigns through FormulaLocal, so bad formulas get the same
		/// error wrapping.
		/// </summary>
		public override string Formula
		{
			get { return _book.FuncRuntime.GlobalizeFormula(FormulaLocal); }
			set { FormulaLocal = _book.FuncRuntime.LocalizeFormula(value); }
		}


		public override string FormulaLocal
		{
			// Returns the formula text as SpreadsheetGear stores it, with no culture conversion.
			get { return _rng.Formula; }
			set
			{
				try
				{
					_rng.Formula = value;
				}
				catch (ArgumentException ex)
				{
					// A formula SpreadsheetGear rejects is rethrown with the formula text and the
					// sheet-qualified relative address appended to the message. The original
					// exception is kept as the inner exception.
					throw new ArgumentException(ex.Message + "\n\nFormula: " + value + "\n\nRange: " + GetAddress(false, false, true), ex);
				}
			}
		}

		/// <summary>
		/// Same invariant/localized conversion as Formula, but over R1C1 notation through
		/// FormulaR1C1Local.
		/// </summary>
		public override string FormulaR1C1
		{
			get { return _book.FuncRuntime.GlobalizeFormula(FormulaR1C1Local); }
			set { FormulaR1C1Local = _book.FuncRuntime.LocalizeFormula(value); }
		}


		/// <summary>
		/// SpreadsheetGear returns and parses formulas in the workbook set's current reference
		/// style, so R1C1 is switched on for the single read or write. The finally block always
		/// sets A1 back, even when the write throws. It sets A1, not whatever style was active
		/// before.
		/// </summary>
		public override string FormulaR1C1Local
		{
			get
			{
				try
				{
					_sheet.Worksheet.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.R1C1;
					return _rng.Formula;
				}
				finally
				{
					_sheet.Worksheet.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.A1;
				}
			}
			set
			{
				try
				{
					_sheet.Worksheet.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.R1C1;
					_rng.Formula = value;
				}
				catch (ArgumentException ex)
				{
					throw new ArgumentException(ex.Message + "\n\nFormula: " + value + "\n\nRange: " + GetAddress(false, false, true), ex);
				}
				finally
				{
					_sheet.Worksheet.WorkbookSet.ReferenceStyle = SpreadsheetGear.ReferenceStyle.A1;
				}
			}
		}

		/// <summary>
		/// Array formula counterpart of Formula: invariant outside, localized when stored.
		/// </summary>
		public override string FormulaArray
		{
			get { return _book.FuncRuntime.GlobalizeFormula(FormulaArrayLocal); }
			set { FormulaArrayLocal = _book.FuncRuntime.LocalizeFormula(value); }
		}


		public override string FormulaArrayLocal
		{
			get { return _rng.FormulaArray; }
			set
			{
				try
				{
					// Assigning FormulaArray enters the text as one array formula across the whole
					// range. Parse failures are wrapped the same way as FormulaLocal.
					_rng.FormulaArray = value;
				}
				catch (ArgumentException ex)
				{
					throw new ArgumentException(ex.Message + "\n\nFormula: " + value + "\n\nRange: " + GetAddress(false, false, true), ex);
				}
			}
		}

		public override Boolean HasArray
		{
			get { return _rng.HasArray; }
		}


		/// <summary>
		/// Wraps the block of cells that shares this cell's array formula.
		/// </summary>
		public override TalmeVio.Model.Range CurrentArray
		{
			get { return new Range(_book, _sheet, _rng.CurrentArray); }
		}
		
		/// <summary>
		/// The getter converts the stored format from the book's culture to en-US, for example
		/// turning regional decimal and group symbols into US ones. The setter converts the
		/// incoming text for the book's culture before storing it. NumberFormatLocal below does no
		/// conversion either way.
		/// </summary>
		public override string NumberFormat
		{
			get { return TalmeVio.Web.Globalization.NumberFormatConvertor.Convert(_rng.NumberFormat, _book.CurrentCulture, _usCulture); }
			set { _rng.NumberFormat = TalmeVio.Web.Globalization.NumberFormatConvertor.Convert(value, _book.CurrentCulture); }
		}

		public override string NumberFormatLocal
		{
			get { return _rng.NumberFormat; }
			set { _rng.NumberFormat = value; }
		}

		public override TalmeVio.Model.CellValueTypes ValueType
		{
			get
			{
				// One-to-one mapping of the five SpreadsheetGear value types. Any other value
				// throws ArgumentException.
				switch(_rng.ValueType)
				{
					case SpreadsheetGear.ValueType.Empty:
						return TalmeVio.Model.CellValueTypes.Empty;
					case SpreadsheetGear.ValueType.Error:
						return TalmeVio.Model.CellValueTypes.Error;
					case SpreadsheetGear.ValueType.Logical:
						return TalmeVio.Model.CellValueTypes.Logical;
					case SpreadsheetGear.ValueType.Number:
						return TalmeVio.Model.CellValueTypes.Number;
					case SpreadsheetGear.ValueType.Text:
						return TalmeVio.Model.CellValueTypes.Text;
					default:
						throw new ArgumentException();
				}
			}
		}

		public override string Text
		{
			get { return _rng.Text; }
		}

		public override object Value
		{
			get { return _rng.Value; }
			set { _rng.Value = value; }
		}

		public override CellErrorType Error
		{
			get
			{
				// Only an Error-typed cell has its Value cast to CellErrorType; any other cell
				// reports None.
				if(_rng.ValueType == SpreadsheetGear.ValueType.Error)
				{
					return (CellErrorType)_rng.Value;
				}
				return CellErrorType.None;
			}
		}

		/// <summary>
		/// Works only on the cell-grid overrides, not on the SpreadsheetGear borders. Each grid
		/// cell gets a fresh format if it had none, or a clone of its existing one, so formats
		/// shared with other cells are not changed. The border style is then set to None.
		/// </summary>
		public void SetBordersToNone()
		{
			ApplyToCellGrid((pt, info) =>
			{
				var wci = info as WebCellInfo;
				if(wci.OverrideFormat == null)
				{
					wci.OverrideFormat = new CellFormat();
				}
				else
				{
					wci.OverrideFormat = wci.OverrideFormat.Clone();
				}
				wci.OverrideFormat.Borders.Style = TalmeVio.Model.Borders.BorderStyles.None;
			});
		}

		/// <summary>
		/// In Workbook formatting mode the full CellFormat.Apply copy is used. In other modes only
		/// selected settings are copied, and each only when the source defines it, so an undefined
		/// source setting leaves the destination's value in place. The source must be this Range
		/// type; another type gives a null src and the first property access throws.
		/// </summary>
		public override void Format(TalmeVio.Model.Range Source)
		{
			if(_book.FormattingType == WebBook.FormattingTypes.Workbook)
			{
				CellFormat.Apply(Source, this);
				return;
			}
			// Just copy enough of the formatting to make the chart data output look reasonable

			Range src = Source as Range;

			// "General" counts as no format, so it is not copied over a destination's specific
			// format.
			if(src._rng.NumberFormatDefined && src._rng.NumberFormat != "General")
				_rng.NumberFormat = src._rng.NumberFormat;

			if(src._rng.HorizontalAlignmentDefined && src._rng.HorizontalAlignment != SpreadsheetGear.HAlign.General)
				_rng.HorizontalAlignment = src._rng.HorizontalAlignment;

			if(src._rng.VerticalAlignmentDefined)
				// N.B. "SSG defines VAlign differently to regular Excel. In Excel, when you to try to Set ExcelVAlign to General (xlGeneral).
				// It resets it to Bottom (xlBottom).... But when you use SSG if you try to set the SSG VAlign to General, it just
				// leaves it as is.
				_rng.VerticalAlignment = src._rng.VerticalAlignment;

			// WrapText, Bold and Italic use the tri-state: Automatic is skipped, while On or Off
			// are written.
			if(src.WrapText != CellFormat.DoFormatting.Automatic)
				WrapText = src.WrapText;

			if(src.Bold != CellFormat.DoFormatting.Automatic) // true or false
				_rng.Font.Bold = src.Bold == CellFormat.DoFormatting.On;

			if(src.Italic != CellFormat.DoFormatting.Automatic) // true or false
				_rng.Font.Italic = src.Italic == CellFormat.DoFormatting.On;

			if(src._rng.OrientationDefined)
				_rng.Orientation = src._rng.Orientation;

			// Do it this way so we don't lose the size, color, name that we've already got
			IFont srcfont = src._rng.Font;
			// Font size, name and color and interior color are copied one by one, and only those
			// the source defines. Setting the whole font object would also overwrite destination
			// settings the source leaves undefined.
			IInterior resinterior = src._rng.Interior;
			IFont destfont = _rng.Font;
			IInterior destinterior = _rng.Interior;
			if(srcfont.SizeDefined)
				destfont.Size = srcfont.Size;
			if(srcfont.NameDefined)
				destfont.Name = srcfont.Name;
			if(srcfont.ColorDefined)
				destfont.Color = srcfont.Color;
			if(resinterior.ColorDefined)
				destinterior.Color = resinterior.Color;
            // Grid info is read from the source's top-left cell only. If it exists, every
            // destination grid cell takes its style. The override is shared by reference when the
            // destination has none; otherwise the destination's override is cloned and the source
            // override merged into the clone. If the source has no grid info, destination styles
            // and overrides are cleared.
            if(src._sheet.CellGrid.TryGetValue(src.Row, src.Column, out WebCellInfo srcInfo))	
				ApplyToCellGrid((pt, info) =>
				{
					var wdesti = info as WebCellInfo;
					wdesti.Style = srcInfo.Style;
					if(srcInfo.OverrideFormat != null)
					{
						if(wdesti.OverrideFormat == null)
						{
							wdesti.OverrideFormat = srcInfo.OverrideFormat;
						}
						else
						{
							// Don't alter the source cell info
							wdesti.OverrideFormat = wdesti.OverrideFormat.Clone();
							wdesti.OverrideFormat.Merge(srcInfo.OverrideFormat);
						}
					}
				});
			else
				ApplyToCellGrid((_, info) =>
				{
					(info as WebCellInfo).Style = null;
					(info as WebCellInfo).OverrideFormat = null;
				});
    }

    /// <summary>
    /// Custom merging is used only when the book formats through HTML overrides.
    /// </summary>
    public override bool UseCustomMerging => _book.FormattingType == WebBook.FormattingTypes.Html;

    /// <summary>
    /// Applies each setting of format that is not at its "unset" sentinel. The sentinels are empty
    /// or "General" number format, Automatic for the alignments and toggles, Color.Empty for
    /// colors, -1 for font size and indent, and 0 for orientation. Several setters used here also
    /// record overrides in Html mode. Then a CellFormat built from format, with borders cleared or
    /// copied per IgnoreBorders, is merged into every grid cell and pushed onto neighbouring cells'
    /// facing edges.
    /// </summary>
    public override void CustomMerge(ICellFormat format, bool IgnoreBorders = false)
		{
			if(!String.IsNullOrEmpty(format.NumberFormat) && format.NumberFormat != "General")
			{
				NumberFormat = format.NumberFormat;
			}
			if(format.TextAlignment != CellFormat.HorizontalAlignments.Automatic)
			{
				TextAlignment = format.TextAlignment;
			}
			if(format.VerticalAlignment != CellFormat.VerticalAlignments.Automatic)
			{
				VerticalAlignment = format.VerticalAlignment;
			}
			if(format.WrapText != CellFormat.DoFormatting.Automatic)
			{
				WrapText = format.WrapText;
			}
			if(format.ForeColor != System.Drawing.Color.Empty)
			{
				_rng.Font.Color = format.ForeColor.ToSsgColor();
			}
			if(format.BackColor != System.Drawing.Color.Empty)
			{
				_rng.Interior.Color = format.BackColor.ToSsgColor();
			}
			if(format.FontSize != -1)
			{
				_rng.Font.Size = format.FontSize;
			}
			if(!format.FontFamily.IsNullOrEmpty())
			{
				_rng.Font.Name = format.FontFamily;
			}
			if(format.IndentLevel != -1)
			{
				// The horizontal alignment read before the indent change is written back
				// afterwards, so setting the indent leaves the alignment as it was.
				HAlign excelAlignment = _rng.HorizontalAlignment;
				_rng.IndentLevel = format.IndentLevel;
				_rng.HorizontalAlignment = excelAlignment;
			}
			if(format.Bold != CellFormat.DoFormatting.Automatic)
			{
				_rng.Font.Bold = format.Bold == CellFormat.DoFormatting.On;
			}
			if(format.Italic != CellFormat.DoFormatting.Automatic)
			{
				_rng.Font.Italic = format.Italic == CellFormat.DoFormatting.On;
			}
			if(format.Orientation != 0)
			{
				_rng.Orientation = format.Orientation;
			}
			if(format.Protected != CellFormat.DoFormatting.Automatic)
			{
				_rng.Locked = format.Protected == CellFormat.DoFormatting.On;
			}
			
			// CellFormat.Get produces the format that is stored in the cell grid below; its four
			// edge borders are either cleared or copied edge by edge from format.
			CellFormat cellfmt = CellFormat.Get(format);
			BorderPositions[] borders = { BorderPositions.Top, BorderPositions.Right, BorderPositions.Bottom, BorderPositions.Left };
			if(IgnoreBorders)
			{
				TalmeVio.Model.Borders.Clear(cellfmt.Borders);
			}
			else
			{
				foreach(BorderPositions b in borders)
				{
					var borderSrc = format.Borders[b];
					var borderDest = cellfmt.Borders[b];
					TalmeVio.Model.Border.CopyFrom(borderSrc, borderDest);
				}
			}
			
			//We do this afterwards in case an override earlier caused border's on a particular cell to be overwritten in a bad way
			IBorders refBorders = cellfmt.Borders;
			IBorder topBorder      = refBorders[BorderPositions.Top];
			bool hasTopBorder      = topBorder.Style    != TalmeVio.Model.Borders.BorderStyles.Solid;
			IBorder leftBorder     = refBorders[BorderPositions.Left];
			bool hasLeftBorder     = leftBorder.Style   != TalmeVio.Model.Borders.BorderStyles.Solid;
			IBorder bottomBorder   = refBorders[BorderPositions.Bottom];
			bool hasBottomBorder   = bottomBorder.Style != TalmeVio.Model.Borders.BorderStyles.Solid;
			IBorder rightBorder    = refBorders[BorderPositions.Right];
			bool hasRightBorder    = rightBorder.Style  != TalmeVio.Model.Borders.BorderStyles.Solid;

			// Runs after the edge flags above have been read, so the None-to-Solid change made by
			// CheckAndClearBorder does not alter them.
			foreach(BorderPositions b in borders)
			{
				CheckAndClearBorder(refBorders[b]);
			}

			// Each grid cell in the range takes cellfmt: by reference if it had no override,
			// otherwise merged into a clone of its own override. Then, per the flags, the edge is
			// copied onto the adjacent cell's facing edge. Example: with the bottom flag set, cell
			// (row 3, column 2) copies its bottom border into the top edge of (row 4, column 2).
			// pt.Y is the row and pt.X the column.
			ApplyToCellGrid((pt, info) => {
				var wci = info as WebCellInfo;
				if (wci.OverrideFormat == null)
				{
					wci.OverrideFormat = cellfmt;
				}
				else
				{
					wci.OverrideFormat = wci.OverrideFormat.Clone();
					wci.OverrideFormat.Merge(cellfmt);
				}

				//Do border affect stuff only if you know you will be affecting others- we don't apply borders
				//individually to each cell and it just overwrites eveything with their empty border values

				//pt = x,y coords for each cell in the cellgrid
				//For top border 
				if(hasTopBorder && pt.Y > 0)
				{
					setBorderForDestinationCell(pt.Y - 1, pt.X, topBorder, BorderPositions.Bottom);
				}
				//For left border
				if(hasLeftBorder && pt.X > 0)
				{
					setBorderForDestinationCell(pt.Y, pt.X-1, leftBorder, BorderPositions.Right);
				}
				//For bottom border
				if(hasBottomBorder && pt.Y < Worksheet.MaxRows)
				{
					setBorderForDestinationCell(pt.Y + 1, pt.X, bottomBorder, BorderPositions.Top);
				}
				//For right border
				if(hasRightBorder && pt.X < Worksheet.MaxColumns)
				{
					setBorderForDestinationCell(pt.Y, pt.X+1, rightBorder, BorderPositions.Left);
				}
			});
		}

		/// <summary>
		/// Turns an edge whose style is None into Solid with Color.Empty. Edges of any other style
		/// are left as they are.
		/// </summary>
		void CheckAndClearBorder(TalmeVio.Model.IBorder border)
		{
			if(border.Style == TalmeVio.Model.Borders.BorderStyles.None)
			{
				border.Style = TalmeVio.Model.Borders.BorderStyles.Solid;
				border.Color = System.Drawing.Color.Empty;
			}
		}
		
		/// <summary>
		/// Copies borderSrc into the given edge of the grid cell at (destY, destX). Nothing happens
		/// when that cell has no grid entry, is not a WebCellInfo, or has no override format; no
		/// override is created here. An existing override is cloned before the edit because other
		/// cells may share the same object.
		/// </summary>
		private void setBorderForDestinationCell(int destY, int destX, IBorder borderSrc, BorderPositions edgeDest)
		{
			CellInfo destInfo;
			if(Worksheet.CellGrid.TryGetValue(destY, destX, out destInfo))
			{
				var webCellInfo = destInfo as WebCellInfo;
				if(webCellInfo != null)
				{
					if(webCellInfo.OverrideFormat != null)
					{
						// Clone the override so we don't alter the original shared by other cells
						webCellInfo.OverrideFormat = webCellInfo.OverrideFormat.Clone();
						var borderDest = webCellInfo.OverrideFormat.Borders[edgeDest];
						TalmeVio.Model.Border.CopyFrom(borderSrc, borderDest);
					}
				}
			}
		}

		public override Boolean Hidden
		{
			get
			{
				// Hidden state exists only for entire rows or entire columns. Columns are checked
				// first, and any other range throws NotSupportedException, both here and in the
				// setter.
				if (_rng.IsEntireColumns)
				{
					return _sheet.ColumnHidden(_rng);
				}
				if (_rng.IsEntireRows)
				{
					return _sheet.RowHidden(_rng);
				}
				throw new NotSupportedException();
			}
			set
			{
				if (_rng.IsEntireColumns)
				{
					// Visibility is set for the run of ColumnCount columns starting at Column, or
					// for RowCount rows starting at Row in the row branch.
					_sheet.SetColumnVisibility(Column, ColumnCount, value);
				}
				else if (_rng.IsEntireRows)
				{
					_sheet.SetRowVisibility(Row, RowCount, value);
				}
				else
				{
					throw new NotSupportedException();
				}
			}
		}

		public override bool Locked
		{
			get { return _rng.Locked; }
			set { _rng.Locked = value; }
		}

		public override TalmeVio.Model.HyperlinkCollection Hyperlinks
		{
			// A new collection wrapper over this range is built on every read.
			get { return new HyperlinkCollection(_rng); }
		}

		public override void Clear()
		{
			_rng.Clear();
			// Grid info is cleared only where an entry already exists; createIfMissing is false,
			// so clearing never adds entries to the grid.
			ApplyToCellGrid((pt, info) => (info as WebCellInfo).Clear(), createIfMissing: false);
		}

		public override void ClearFormats()
		{
			_rng.ClearFormats();
			// Same pattern as Clear but for formats only: SpreadsheetGear formats first, then
			// existing grid entries.
			ApplyToCellGrid((_, info) => (info as WebCellInfo).ClearFormats(), createIfMissing: false);
		}

		public override void ClearContents()
		{
			// For a cell inside a merge, the contents of the whole merge area are cleared, not
			// just this cell.
			if(IsInMerge)
			{
				_rng.MergeArea.ClearContents();
			}
			else
			{
				_rng.ClearContents();
			}
		}

		public override void Copy(TalmeVio.Model.Range destination, TalmeVio.Model.PasteType pasteType, TalmeVio.Model.PasteOperation pasteOperation, Boolean skipBlanks, Boolean transpose, Boolean overwriteMerged)
		{
			// Unmerging first lets the paste write into cells that are merged at the destination.
			// The destination must be this Range type, or the cast throws.
			if (overwriteMerged)
				destination.UnMerge();
			_rng.Copy(((Range)destination)._rng, ConvertPasteType(pasteType), ConvertPasteOperation(pasteOperation), skipBlanks, transpose);
		}

        /// <summary>
        /// One-to-one mapping onto SpreadsheetGear's paste types. A value outside the listed ones
        /// throws ArgumentException.
        /// </summary>
        public static SpreadsheetGear.PasteType ConvertPasteType(TalmeVio.Model.PasteType pasteType)
        {
            switch(pasteType)
            {
                case TalmeVio.Model.PasteType.All:
                    return SpreadsheetGear.PasteType.All;
                case TalmeVio.Model.PasteType.Formulas:
                    return SpreadsheetGear.PasteType.Formulas;
                case TalmeVio.Model.PasteType.Values:
                    return SpreadsheetGear.PasteType.Values;
                case TalmeVio.Model.PasteType.Formats:
                    return SpreadsheetGear.PasteType.Formats;
                case TalmeVio.Model.PasteType.Comments:
                    return SpreadsheetGear.PasteType.Comments;
                case TalmeVio.Model.PasteType.Validation:
                    return SpreadsheetGear.PasteType.Validation;
                case TalmeVio.Model.PasteType.AllExceptBorders:
                    return SpreadsheetGear.PasteType.AllExceptBorders;
                case TalmeVio.Model.PasteType.ColumnWidths:
                    return SpreadsheetGear.PasteType.ColumnWidths;
                case TalmeVio.Model.PasteType.FormulasAndNumberFormats:
                    return SpreadsheetGear.PasteType.FormulasAndNumberFormats;
                case TalmeVio.Model.PasteType.ValuesAndNumberFormats:
                    return SpreadsheetGear.PasteType.ValuesAndNumberFormats;
                default:
                    throw new ArgumentException("Unknown PasteType");
            }
        }

        /// <summary>
        /// One-to-one mapping onto SpreadsheetGear's paste arithmetic. A value outside the listed
        /// ones throws ArgumentException.
        /// </summary>
        public static SpreadsheetGear.PasteOperation ConvertPasteOperation(TalmeVio.Model.PasteOperation pasteOperation)
        {
            switch(pasteOperation)
            {
                case TalmeVio.Model.PasteOperation.None:
                    return SpreadsheetGear.PasteOperation.None;
                case TalmeVio.Model.PasteOperation.Add:
                    return SpreadsheetGear.PasteOperation.Add;
                case TalmeVio.Model.PasteOperation.Subtract:
                    return SpreadsheetGear.PasteOperation.Subtract;
                case TalmeVio.Model.PasteOperation.Multiply:
                    return SpreadsheetGear.PasteOperation.Multiply;
                case TalmeVio.Model.PasteOperation.Divide:
                    return SpreadsheetGear.PasteOperation.Divide;
                default:
                    throw new ArgumentException("Unknown PasteOperation");
            }}

        /// <summary>
        /// With blnUseLastCellValue, the bottom-right cell's content is written to the whole range
        /// before merging, so the merged cell keeps that content. A formula is copied as a formula.
        /// Text gets a leading apostrophe before being written. Any other value, including empty,
        /// is written as is. Example: for A1:B2 the content of B2 is used.
        /// </summary>
        public override void Merge(Boolean blnUseLastCellValue)
		{
			if(blnUseLastCellValue)
			{
				SpreadsheetGear.IRange last = _rng[_rng.RowCount - 1, _rng.ColumnCount - 1];
				if(last.HasFormula)
				{
					_rng.Formula = last.Formula;
				}
				else if(last.Value != null && last.ValueType == SpreadsheetGear.ValueType.Text)
				{
					_rng.Value = "'" + last.Value.ToString();
				}
				else
				{
					_rng.Value = last.Value;
				}
			}
			_rng.Merge();
		}


		public override void Merge()
		{
			// A single cell has nothing to merge with, so the call is skipped.
			if(_rng.CellCount > 1)
			{
				_rng.Merge();
			}
		}


		public override void UnMerge()
		{
			// Same single-cell guard as Merge.
			if(_rng.CellCount > 1)
			{
				_rng.UnMerge();
			}
		}


		public override TalmeVio.Model.Range GetMergedArea()
		{
			// For a cell that is not merged, the merge area is that cell itself.
			return new Range(_book, _sheet, _rng.MergeArea);
		}


		public override Boolean IsInMerge
		{
			get { return _rng.MergeCells; }
		}

		/// <summary>
		/// Writes the formula back to itself so the cell is entered again. For an array formula the
		/// write goes to the whole CurrentArray block, because the array formula covers that whole
		/// block.
		/// </summary>
		public override void Dirty()
		{
			if(_rng.HasArray)
			{
				_rng.CurrentArray.FormulaArray = _rng.FormulaArray;
			}
			else
			{
				_rng.Formula = _rng.Formula;
			}
		}

		#endregion


		#region Enumerator

		public override System.Collections.Generic.IEnumerator<TalmeVio.Model.Range> GetEnumerator()
		{
			// Lazy: one new wrapper per cell that the inner range enumerates, produced as the
			// caller iterates.
			foreach (SpreadsheetGear.IRange rng in _rng)
			{
				yield return new Range(_book, _sheet, rng);
			}
		}
		#endregion


		#region Fill

		/// <summary>
		/// The SpreadsheetGear fill copies values and formats. The grid call then copies the stored
		/// cell info over the same absolute rectangle. Example: Row 2, Column 1, RowCount 3,
		/// ColumnCount 4 gives rows 2 to 4 and columns 1 to 4.
		/// </summary>
		public override void FillRight()
		{
			// Get the cell values etc excel's way
			_rng.FillRight();
			// Sort out stored cell info
			Worksheet.CellGrid.FillRight(Row, Column, Row + RowCount - 1, Column + ColumnCount - 1);
			
		}


		public override void FillLeft()
		{
			// Same two-step fill as FillRight, copying leftward in both SpreadsheetGear and the
			// cell grid.
			_rng.FillLeft();
			Worksheet.CellGrid.FillLeft(Row, Column, Row + RowCount - 1, Column + ColumnCount - 1);
		}


		public override void FillDown()
		{
			// Same two-step fill as FillRight, copying downward in both SpreadsheetGear and the
			// cell grid.
			_rng.FillDown();
			Worksheet.CellGrid.FillDown(Row, Column, Row + RowCount - 1, Column + ColumnCount - 1);
		}


		public override void FillUp()
		{
			// Same two-step fill as FillRight, copying upward in both SpreadsheetGear and the cell
			// grid.
			_rng.FillUp();
			Worksheet.CellGrid.FillUp(Row, Column, Row + RowCount - 1, Column + ColumnCount - 1);
		}
		#endregion


		#region Multiple selection

		public override Rectangle[] GetAreas()
		{
			List<System.Drawing.Rectangle> rectangles = new List<System.Drawing.Rectangle>();
			for (int i = 0; i < _rng.Areas.Count; i++)
			{
				SpreadsheetGear.IRange area = _rng.Areas[i];
				// Rectangle takes (x, y, width, height), so each area is stored as (column, row,
				// column count, row count). Example: area B3:D4 gives (1, 2, 3, 2).
				rectangles.Add(new System.Drawing.Rectangle(area.Column, area.Row, area.ColumnCount, area.RowCount));
			}
			return rectangles.ToArray();
		}

		/// <summary>Converts the range to a web range, returns null if it can't be converted.</summary>
		private Range ConvertToWebRange(TalmeVio.Model.Range other)
		{
			// Returns the argument itself when it is already this Range type. Otherwise it unwraps
			// PreAccessRange layers through GetRange, stopping at a Range or after 10 layers. Null
			// comes back for null input, for a type that is neither, or when no Range is reached
			// within 10 layers.
			if(other == null)
			{
				return null;
			}
			var otherrng = other as Range;
			if(otherrng == null)
			{
				var preacrng = other as TalmeVio.Model.PreAccessRange;
				if(preacrng != null)
				{
					// Ranges may be wrapped several layers deep, we only want the inner one
					for(int i = 0; otherrng == null && preacrng != null && i < 10; i++)
					{
						var range = preacrng.GetRange();
						otherrng = range as Range;
						preacrng = range as TalmeVio.Model.PreAccessRange;
					}
				}
			}
			return otherrng;
		}

		/// <summary>
		/// If the other range cannot be unwrapped, this range is returned unchanged. Ranges on
		/// sheets with different names give null. Otherwise SpreadsheetGear's intersection is
		/// wrapped, and an empty intersection gives null.
		/// </summary>
		public override TalmeVio.Model.Range Intersect(TalmeVio.Model.Range other)
		{
			var otherrng = ConvertToWebRange(other);

			if(otherrng == null)
			{
				return this;
			}
			if(Worksheet.Name != other.Worksheet.Name)
			{
				return null;
			}
			
			SpreadsheetGear.IRange result = _rng.Intersect(otherrng._rng);
			
			if(result == null)
			{
				return null;
			}

			return new Range(_book, _sheet, result);
		}

		/// <summary>
		/// Same rules as Intersect: an unwrappable argument returns this range, a different sheet
		/// name gives null, and a null union result gives null.
		/// </summary>
		public override TalmeVio.Model.Range Union(TalmeVio.Model.Range other)
		{
			var otherrng = ConvertToWebRange(other);

			if(otherrng == null)
			{
				return this;
			}
			if(Worksheet.Name != other.Worksheet.Name)
			{
				return null;
			}

			SpreadsheetGear.IRange result = _rng.Union(otherrng._rng);
			if(result == null)
			{
				return null;
			}

			return new Range(_book, _sheet, result);
		}

		#endregion

		#region Conditional Formatting

		public override void ClearConditionalFormats()
		{
			// Deletes every format condition on the range in one call.
			this._rng.FormatConditions.Delete();
		}

		/// <summary>
		/// Recreates copyFrom's rule on this range. Value, expression, blank and error rules go
		/// through the operator/formula overload. Text and time-period rules use their own
		/// overloads. Scale, bar, icon, top-10, average and unique rules add a bare condition.
		/// CopySettings then transfers the remaining settings. copyFrom must be this file's
		/// ConditionalFormat type. An unknown type asserts in debug builds and otherwise wraps a
		/// null condition.
		/// </summary>
		public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(TalmeVio.Model.ConditionalFormat copyFrom)
		{
			ConditionalFormat cs = (ConditionalFormat) copyFrom;
			ConditionalFormat cf = null;
			SpreadsheetGear.IFormatCondition condition = null;

			switch(cs.Type)
			{
				case ConditionalFormatType.Expression:
				case ConditionalFormatType.CellValue:
				case ConditionalFormatType.BlanksCondition:
				case ConditionalFormatType.ErrorsCondition:
				case ConditionalFormatType.NoBlanksCondition:
				case ConditionalFormatType.NoErrorsCondition:
					cf = (ConditionalFormat)AddConditionalFormat(cs.Type, cs.Operation, cs.Formula1, cs.Formula2);
					break;
				case ConditionalFormatType.ColorScale:
					condition = this._rng.FormatConditions.AddColorScale(cs.ColorScaleType);
					break;
				case ConditionalFormatType.Databar:
					condition = this._rng.FormatConditions.AddDatabar();
					break;
				case ConditionalFormatType.IconSets:
					condition = this._rng.FormatConditions.AddIconSetCondition();
					break;
				case ConditionalFormatType.Top10:
					condition = this._rng.FormatConditions.AddTop10();
					break;
				case ConditionalFormatType.AboveAverageCondition:
					condition = this._rng.FormatConditions.AddAboveAverage();
					break;
				case ConditionalFormatType.UniqueValues:
					condition = this._rng.FormatConditions.AddUniqueValues();
					break;
				case ConditionalFormatType.TextString:
					cf = (ConditionalFormat)AddConditionalFormat(cs.TextOperator, cs.Text);
					break;
				case ConditionalFormatType.TimePeriod:
					cf = (ConditionalFormat)AddConditionalFormat(cs.DateOperator);
					break;
				default:
					Debug.Assert(false);  // Unrecognized ConditionalFormatType
					break;
			}
			
			if(cf == null)
			{
				cf = new ConditionalFormat(this, condition);
			}
        	cf.CopySettings(cs);

			return cf;
		}
		
		public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(ConditionalFormatType Type, ComparisonOperators Operation, String Formula1, String Formula2)
		{
			SpreadsheetGear.IFormatCondition condition;
			// Blank and error rule types take only the type, so Operation, Formula1 and Formula2
			// are ignored for them.
			if(Type == ConditionalFormatType.BlanksCondition || Type == ConditionalFormatType.ErrorsCondition || Type == ConditionalFormatType.NoBlanksCondition || Type == ConditionalFormatType.NoErrorsCondition)
			{
				condition = this._rng.FormatConditions.Add(EnumConvertor.Convert(Type));	// Not all params used
			}
			else
			{
				condition = this._rng.FormatConditions.Add(EnumConvertor.Convert(Type), EnumConvertor.Convert(Operation), Formula1, Formula2);
			}
			return new ConditionalFormat(this, condition);
		}

		public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(SearchStringTypes textop, string text)
		{
			// A text rule is created with its search type and the text to match.
			var _textOperator = this._rng.FormatConditions.Add(EnumConvertor.Convert(ConditionalFormatType.TextString), EnumConvertor.Convert(textop), text);
			return new ConditionalFormat(this, _textOperator);
		}

		public override TalmeVio.Model.ConditionalFormat AddConditionalFormat(TalmeVio.Model.ConditionalFormat.TimePeriods dateop)
		{
			// A time-period rule takes only the period operator.
			var _timeperiodOperator = this._rng.FormatConditions.Add(EnumConvertor.Convert(ConditionalFormatType.TimePeriod), EnumConvertor.Convert(dateop));
			return new ConditionalFormat(this, _timeperiodOperator);
		}

		public override System.Collections.Generic.IList<TalmeVio.Model.ConditionalFormat> GetConditionalFormats()
		{
			List<TalmeVio.Model.ConditionalFormat> formats = new List<TalmeVio.Model.ConditionalFormat>();
			// Builds a new list of wrappers, one per existing condition. Adding to the list does
			// not add conditions to the range.
			for(int i = 0; i < this._rng.FormatConditions.Count; i++)
			{
				formats.Add(new ConditionalFormat(this, this._rng.FormatConditions[i]));
			}
			return formats;
		}

		#endregion

		/// <summary>Applies the given action to the format object that overrides the one defined by the style. If none has been defined a new format object is added.</summary>
		internal void SetOverrideFormat(Action<CellFormat> action)
		{
				// The action runs once per grid cell of the range. Each cell gets its own new
				// format or its own clone before the action runs, so formats shared with cells
				// outside the range are left unchanged. Afterwards, cells that shared one format
				// each hold separate copies.
				ApplyToCellGrid((pt, info) =>
				{
					WebCellInfo wInfo = (WebCellInfo)info;
					if (wInfo.OverrideFormat == null)
					{
						wInfo.OverrideFormat = new CellFormat();
					}
					else
					{
						// Clone the override so we don't alter the original shared by other cells
						wInfo.OverrideFormat = wInfo.OverrideFormat.Clone();
					}
					action(wInfo.OverrideFormat);
				});
		}

		#region Formatting

		/// <summary>
		/// Theme-based colors are returned as stored. A non-theme color equal to the automatic
		/// background (transparent white) reads as Color.Empty. So does the automatic foreground
		/// (opaque black) when a non-automatic pattern is set. An undefined color also reads as
		/// Color.Empty.
		/// </summary>
		public override System.Drawing.Color BackColor
		{
			get
			{
				IInterior excelInterior = _rng.Interior;
				if(excelInterior.ColorDefined)
				{
					var c = excelInterior.Color;
					// Excel automatic, appears to be white all the time..... so no value
					// "#FF000000": default for fore is black
					// "#00FFFFFF": default for back colour is white (with 0 alpha value... the alpha value is 0) 
					if(excelInterior.ThemeColor < 0)
					{
						if(IsBackAutomatic(c) || // e.g c.ToString() == "#00FFFFFF" 
							(IsForeAutomatic(c) && !CellFormat.PatternIsAutomatic(Pattern)))	// e.g. c.ToString() == "#FF000000"
						{
							return System.Drawing.Color.Empty;
						}
					}
					return c.ToNetColor();
				}
				return System.Drawing.Color.Empty;
			}
			set
			{
				// CellFormat.NoneColor clears the interior color and removes the override back
				// color in every formatting mode. Any other color is written to SpreadsheetGear
				// and recorded as an override only in Html mode.
				if(value == CellFormat.NoneColor)
				{
					_rng.Interior.ColorIndex = -2;
					SetOverrideFormat(cf => { cf.BackColor = System.Drawing.Color.Empty; });
				}
				else
				{
					_rng.Interior.Color = value.ToSsgColor();
					if(_book.FormattingType == WebBook.FormattingTypes.Html)
					{
						SetOverrideFormat(cf => { cf.BackColor = value; });
					}
				}
			}
		}

		public override TalmeVio.Model.Patterns Pattern
		{
			get
			{
				// An undefined pattern reads as Patterns.Automatic.
				if(_rng.Interior.PatternDefined)
					return EnumConvertor.Convert(_rng.Interior.Pattern);
				return Patterns.Automatic;
			}
			set
			{
				_rng.Interior.Pattern = EnumConvertor.Convert(value);
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Pattern = value; });
				}
			}
		}

		public override System.Drawing.Color PatternColor
		{
			get
			{
				// Same reading rule as BackColor but simpler: a non-theme pattern color matching
				// the automatic background reads as Color.Empty, as does an undefined one.
				IInterior excelInterior = _rng.Interior;
				if(excelInterior.PatternColorDefined)
				{
					var c = excelInterior.PatternColor;
					// Excel automatic, appears to be white all the time..... so no value
					// "#00FFFFFF": default for back colour is white (with 0 alpha value... the alpha value is 0) 
					if(excelInterior.PatternThemeColor < 0 && IsBackAutomatic(c))
					{
						return System.Drawing.Color.Empty;
					}
					return c.ToNetColor();
				}
				return System.Drawing.Color.Empty;
			}
			set
			{
				_rng.Interior.PatternColor = value.ToSsgColor();
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.PatternColor = value; });
				}
			}
		}

		/// <summary>
		/// When AllowFormatToOverride is true and bold is defined, both On and Off are reported.
		/// Otherwise an explicit non-bold reads as Automatic, so only On is reported. Example: a
		/// cell defined as not bold gives Off with AllowFormatToOverride true and Automatic without
		/// it.
		/// </summary>
		public override CellFormat.DoFormatting Bold
		{
			get
			{
				// AllowFormatToOverride may not be specified, in which case Excel behaviour is used, which is not great for local format overrides
				if(_book.AllowFormatToOverride == true && _rng.Font.BoldDefined)
				{
					if(_rng.Font.Bold)
						return CellFormat.DoFormatting.On;
					return CellFormat.DoFormatting.Off;
				}
				if(_rng.Font.BoldDefined && _rng.Font.Bold)
					return CellFormat.DoFormatting.On;
				return CellFormat.DoFormatting.Automatic;
			}
			set
			{
				// Automatic leaves the SpreadsheetGear font unchanged, but in Html mode it is
				// still stored in the override, replacing an earlier On or Off there.
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.Font.Bold = true;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.Font.Bold = false;
				}
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Bold = value; });
				}
			}
		}

		public override TalmeVio.Model.IBorders Borders
		{
			get
			{
				// Created once per wrapper over SpreadsheetGear's borders, with this range passed
				// in so border changes can reach the cell grid.
				if(_borders == null)
				{
					_borders = new RangeBorders(_book, this, _rng.Borders);
				}
				return _borders;
			}
		}
		
		public override string FontFamily
		{
			// An undefined font name reads as null rather than an inherited name.
			get
			{
				// It is specified in that cell, so just copy it
				if(_rng.Font.NameDefined)
					return _rng.Font.Name;
				return null;
			}
			set
			{
				_rng.Font.Name = value;
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.FontFamily = value; });
				}
			}
		}

		public override int FontSize
		{
			// An undefined size reads as -1. A defined size is truncated by the int cast, so 10.5
			// becomes 10.
			get
			{
				if(_rng.Font.SizeDefined)
					return (int)_rng.Font.Size;
				return -1;
			}
			set
			{
				_rng.Font.Size = value;
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.FontSize = value; });
				}
			}
		}

		public override System.Drawing.Color ForeColor
		{
			get
			{
				// A non-theme color equal to opaque black, the automatic foreground, reads as
				// Color.Empty, as does an undefined color.
				IFont excelFont = _rng.Font;
				if(excelFont.ColorDefined)
				{
					var c = excelFont.Color;
					// "#FF000000": default for fore is black
					if(excelFont.ThemeColor < 0 && IsForeAutomatic(c))
					{
						return System.Drawing.Color.Empty;
					}

					return c.ToNetColor();
				}
				return System.Drawing.Color.Empty;
			}
			set
			{
				// Same rule as BackColor: NoneColor resets the font color and clears the override
				// in every mode, while any other color is written and recorded as an override only
				// in Html mode.
				if(value == CellFormat.NoneColor)
				{
					_rng.Font.ColorIndex = -2;
					SetOverrideFormat(cf => { cf.ForeColor = System.Drawing.Color.Empty; });
				}
				else
				{
					_rng.Font.Color = value.ToSsgColor();
					if(_book.FormattingType == WebBook.FormattingTypes.Html)
					{
						SetOverrideFormat(cf => { cf.ForeColor = value; });
					}
				}
			}
		}

		/// <summary>
		/// Just does a least full equals (doesn't check theme effect or anything)
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public static bool IsForeAutomatic(SpreadsheetGear.Color c)
		{
			// Compares c with opaque black through IsAutomatic.
			SpreadsheetGear.Color evilFore = SpreadsheetGear.Color.FromArgb(255, 0, 0, 0);
			return IsAutomatic(c, evilFore);
		}

		/// <summary>
		/// Just does a least full equals (doesn't check theme effect or anything)
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public static bool IsBackAutomatic(SpreadsheetGear.Color c)
		{
			// Compares c with white at alpha 0 through IsAutomatic.
			SpreadsheetGear.Color evilBack = SpreadsheetGear.Color.FromArgb(0, 255, 255, 255);
			return IsAutomatic(c, evilBack);
		}

		private static bool IsAutomatic(SpreadsheetGear.Color c, SpreadsheetGear.Color compareTo)
		{
			return c.A == compareTo.A && c.R == compareTo.R && c.G == compareTo.G && c.B == compareTo.B && c != compareTo;
		}

		public override int IndentLevel
		{
			get
			{
				return _rng.IndentLevel;
			}
			set
			{
				// The indent is written to SpreadsheetGear and recorded as an override only in
				// Html mode.
				_rng.IndentLevel = value;
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.IndentLevel = value; });
				}
			}
		}

		public override int Orientation
		{
			get
			{
				return _rng.Orientation;
			}
			set
			{
				// Unlike most formatting setters, orientation is written only to SpreadsheetGear
				// and never recorded as a grid override.
				_rng.Orientation = value;
			}
		}

		public override CellFormat.DoFormatting Protected
		{
			get
			{
				// An undefined lock state reads as Automatic; otherwise the Locked flag maps to On
				// or Off.
				if(!_rng.LockedDefined)
					return CellFormat.DoFormatting.Automatic;
				else if(!_rng.Locked)
					return CellFormat.DoFormatting.Off;
				else
					return CellFormat.DoFormatting.On;
			}
			// Automatic leaves Locked unchanged in SpreadsheetGear but is still stored as the
			// override in Html mode.
			set
			{
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.Locked = true;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.Locked = false;
				}
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Protected = value; });
				}
			}
		}

		/// <summary>
		/// Same tri-state reading rule as Bold, applied to italic.
		/// </summary>
		public override CellFormat.DoFormatting Italic
		{
			get
			{
				// AllowFormatToOverride may not be specified, in which case Excel behaviour is used, 
				// which is not great for local format overrides
				if(_book.AllowFormatToOverride == true && _rng.Font.ItalicDefined)
				{
					if(_rng.Font.Italic)
						return CellFormat.DoFormatting.On;
					return CellFormat.DoFormatting.Off;
				}
				if(_rng.Font.ItalicDefined && _rng.Font.Italic)
					return CellFormat.DoFormatting.On;
				return CellFormat.DoFormatting.Automatic;
			}
			set
			{
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.Font.Italic = true;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.Font.Italic = false;
				}
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Italic = value; });
				}
			}
		}

		/// <summary>
		/// An undefined horizontal alignment reads as Automatic. Values are converted through
		/// EnumConvertor in both directions.
		/// </summary>
		public override CellFormat.HorizontalAlignments TextAlignment
		{
			get
			{
				if(_rng.HorizontalAlignmentDefined)
					return EnumConvertor.Convert(_rng.HorizontalAlignment);
				return CellFormat.HorizontalAlignments.Automatic;
			}
			set
			{
				_rng.HorizontalAlignment = EnumConvertor.Convert(value);
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.TextAlignment = value; });
				}
			}
		}

		/// <summary>
		/// Same tri-state reading rule as Bold, applied to strikethrough.
		/// </summary>
		public override CellFormat.DoFormatting Strikethrough
		{
			get
			{
				// AllowFormatToOverride may not be specified, in which case Excel behaviour is used, 
				// which is not great for local format overrides
				if(_book.AllowFormatToOverride == true && _rng.Font.StrikethroughDefined)
				{
					if(_rng.Font.Strikethrough)
						return CellFormat.DoFormatting.On;
					return CellFormat.DoFormatting.Off;
				}
				if(_rng.Font.StrikethroughDefined && _rng.Font.Strikethrough)
					return CellFormat.DoFormatting.On;
				return CellFormat.DoFormatting.Automatic;
			}
			set
			{
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.Font.Strikethrough = true;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.Font.Strikethrough = false;
				}
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Strikethrough = value; });
				}
			}
		}

		/// <summary>
		/// Only UnderlineStyle.Single counts as On. A double or other style reads as Off when
		/// AllowFormatToOverride is true, and as Automatic otherwise. Setting On always writes
		/// Single.
		/// </summary>
		public override CellFormat.DoFormatting Underline
		{
			get
			{
				// AllowFormatToOverride may not be specified, in which case Excel behaviour is used, 
				// which is not great for local format overrides
				if(_book.AllowFormatToOverride == true && _rng.Font.UnderlineDefined)
				{
					if(_rng.Font.Underline != UnderlineStyle.Single)
						return CellFormat.DoFormatting.Off;
					return CellFormat.DoFormatting.On;
				}
				if(_rng.Font.UnderlineDefined && _rng.Font.Underline == UnderlineStyle.Single)
					return CellFormat.DoFormatting.On;
				return CellFormat.DoFormatting.Automatic;
			}
			set
			{
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.Font.Underline = UnderlineStyle.Single;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.Font.Underline = UnderlineStyle.None;
				}
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.Underline = value; });
				}
			}
		}

		public override CellFormat.DoFormatting WrapText
		{
			get
			{
				// An undefined wrap setting reads as Off, never Automatic.
				if(!_rng.WrapTextDefined) return CellFormat.DoFormatting.Off; //Assume set to false, would default to false otherwise
				if(_rng.WrapText) return CellFormat.DoFormatting.On;
				return CellFormat.DoFormatting.Off;
			}
			// Only SpreadsheetGear's flag changes here; no grid override is recorded, and
			// Automatic leaves the flag as it is.
			set
			{
				if(value == CellFormat.DoFormatting.On)
				{
					_rng.WrapText = true;
				}
				else if(value == CellFormat.DoFormatting.Off)
				{
					_rng.WrapText = false;
				}
				// Shouldn't use cell styles
			}
		}

		public override CellFormat.VerticalAlignments VerticalAlignment
		{
			get
			{
				// An undefined vertical alignment reads as Automatic. Values are converted through
				// EnumConvertor in both directions.
				if(_rng.VerticalAlignmentDefined)
					return EnumConvertor.Convert(_rng.VerticalAlignment);
				return CellFormat.VerticalAlignments.Automatic;
			}
			set
			{
				_rng.VerticalAlignment = EnumConvertor.Convert(value);
				if(_book.FormattingType == WebBook.FormattingTypes.Html)
				{
					SetOverrideFormat(cf => { cf.VerticalAlignment = value; });
				}
			}
		}

		#endregion

		#region Sorting

		public override void Sort(TalmeVio.Model.Directions direction, Boolean caseSensitive, params TalmeVio.Model.RangeSortKey[] keys)
		{
			// Horizontal maps to SortOrientation.Columns; any other direction maps to Rows.
			SortOrientation orient = direction == TalmeVio.Model.Directions.Horizontal ? SortOrientation.Columns : SortOrientation.Rows;
			List<SortKey> wkeys = new List<SortKey>();
			foreach (TalmeVio.Model.RangeSortKey rk in keys)
			{
				wkeys.Add(ConvertKey(rk));
			}
			_rng.Sort(orient, caseSensitive, wkeys.ToArray());
		}

		/// <summary>
		/// Each key keeps its cell index and direction. Every key also uses
		/// SortDataOption.TextAsNumbers, which the caller cannot change.
		/// </summary>
		private static SpreadsheetGear.SortKey ConvertKey(TalmeVio.Model.RangeSortKey key)
		{
			SortOrder order = key.Direction == SortingDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
			return new SortKey(key.CellIndex, order, SortDataOption.TextAsNumbers);
		}

		#endregion

		#region FindAll
		/// <summary>
		/// Maps each option onto SpreadsheetGear, throwing ArgumentException for values outside the
		/// listed ones. It then calls Find repeatedly, starting each search from the previous hit.
		/// Iteration ends when Find returns null or returns a cell already yielded, because the
		/// search wraps around the range. Example: hits at B2 and D5 yield B2 and D5; the next Find
		/// returns B2, which is already seen, so the loop stops.
		/// </summary>
		public override IEnumerable<TalmeVio.Model.Range> FindAll(string what, TalmeVio.Model.Range after = null, TalmeVio.Model.FindLookIn lookIn = TalmeVio.Model.FindLookIn.Values, TalmeVio.Model.LookAt lookAt = TalmeVio.Model.LookAt.Part, TalmeVio.Model.SearchOrder searchOrder = TalmeVio.Model.SearchOrder.ByRows, TalmeVio.Model.SearchDirection searchDirection = TalmeVio.Model.SearchDirection.Next, bool matchCase = false)
		{
            TalmeVio.Model.FindLookIn locIn = lookIn;
            SpreadsheetGear.FindLookIn ssgLookIn = locIn switch
            {
                TalmeVio.Model.FindLookIn.Formulas => SpreadsheetGear.FindLookIn.Formulas,
                TalmeVio.Model.FindLookIn.Values => SpreadsheetGear.FindLookIn.Values,
                _ => throw new ArgumentException("Invalid FindLookIn."),
            };

            TalmeVio.Model.LookAt lkAt = lookAt;
            SpreadsheetGear.LookAt ssgLookAt = lkAt switch
            {
                TalmeVio.Model.LookAt.Part => SpreadsheetGear.LookAt.Part,
                TalmeVio.Model.LookAt.Whole => SpreadsheetGear.LookAt.Whole,
                _ => throw new ArgumentException("Invalid LookAt."),
            };

            TalmeVio.Model.SearchOrder srhOrdr = searchOrder;
            SpreadsheetGear.SearchOrder ssgSearchOrder = srhOrdr switch
            {
                TalmeVio.Model.SearchOrder.ByColumns => SpreadsheetGear.SearchOrder.ByColumns,
                TalmeVio.Model.SearchOrder.ByRows => SpreadsheetGear.SearchOrder.ByRows,
                _ => throw new ArgumentException("Invalid SearchOrder."),
            };

            TalmeVio.Model.SearchDirection srchdircn = searchDirection;
            SpreadsheetGear.SearchDirection ssgSearchDirection = srchdircn switch
            {
                TalmeVio.Model.SearchDirection.Previous => SpreadsheetGear.SearchDirection.Previous, // Excel backwards is previous
                TalmeVio.Model.SearchDirection.Next => SpreadsheetGear.SearchDirection.Next,
                _ => throw new ArgumentException("Invalid SearchDirection."),
            };

            HashSet<System.Drawing.Point> seenCells = new HashSet<System.Drawing.Point>();
			// A null after starts the search at SpreadsheetGear's default position. A non-null
			// after must be this Range type, or the cast throws.
			SpreadsheetGear.IRange ssgCell = ((Range)after)?._rng;
			while (true)
			{
				// Next time round the loop start searching from the found cell.
				ssgCell = _rng.Find(what, ssgCell, ssgLookIn, ssgLookAt, ssgSearchOrder, ssgSearchDirection, matchCase);

				if (ssgCell == null)
				{
					yield break;
				}

				// Stop if we looped round back to the first cell
				var pt = new System.Drawing.Point(ssgCell.Column, ssgCell.Row);
				// Points are stored as (column, row), so each cell is yielded at most once however
				// the search wraps.
				if (!seenCells.Add(pt))
				{
					yield break;
				}

				// Each hit is wrapped with this range's book and sheet.
				yield return new Range(_book, _sheet, ssgCell);
			}
		}
		#endregion

		#region Comment
		public override TalmeVio.Model.IComment Comment 
		{
			get 
			{
				// Created on first read and cached on this wrapper, so repeated reads return the
				// same comment object.
				if (_comment == null)
				{
					_comment = new Comment(_rng);
				}
				return _comment;
			}
		}

		/// <summary>Gets the comment without forcing the creation of a new one</summary>
		/// <param name="comment"></param>
        /// <returns></returns>
		public bool TryGetComment(out TalmeVio.Model.IComment comment)
		{
            // Reports only a comment already created through the Comment getter on this wrapper. A
            // cell that has a comment still gives false if Comment was never read here.
            comment = _comment;
            return comment != null;
		}
		#endregion

		public override bool FreezePanes 
		{ 
			get
			{
				// Reads the freeze state of the worksheet window, not of this range.
				return this._rng.Worksheet.WindowInfo.FreezePanes;
			}
			set
			{
				// Freezing at this range's top-left puts the split after the rows and columns
				// before it. Example: a range starting at C3 (zero-based row 2, column 2) sets two
				// split rows and two split columns. The splits are set before FreezePanes, and
				// unfreezing zeroes them first.
				var wsw = _rng.Worksheet.WindowInfo;
				if (value)
				{
					//Have to duplicate this as setting freezepanes set split column/row to 0 and visa versa
					wsw.SplitColumns = _rng.Column;
					wsw.SplitRows = _rng.Row;
				}
				else
				{
					wsw.SplitColumns = wsw.SplitRows = 0;
				}
				wsw.FreezePanes = value;
            }
		}

        public override bool HasValidation
        {
            get
            {
                // Reported directly by SpreadsheetGear for the wrapped cells.
                return _rng.HasValidation;
            }
        }

        public override TalmeVio.Model.Validation Validation
        {
            get
            {
                // Created on first read over SpreadsheetGear's validation and cached on this
                // wrapper.
                if (_validation == null)
                {
                    _validation = new Validation(_rng.Validation);
                }
                return _validation;
            }
        }

		/// <summary>
		/// Does nothing; activation has no effect here.
		/// </summary>
		public override void Activate()
		{
			//Not implemented
		}
	}
}
