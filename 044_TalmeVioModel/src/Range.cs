/*
 * Models a worksheet range as an abstract base whose subclasses supply cell access, addressing,
 * formatting and merging. The shared code here builds on those members. Spatial and address-list
 * indexers turn points, rectangles and address strings into ranges through Worksheet.EvaluateRange
 * and Union. Array properties fan whole formula grids out to single-cell or row/column writes.
 * Static helpers split and inspect address strings for sheet names and '$' markers. Equality
 * compares worksheet plus address, and per-cell flags are kept in the worksheet's CellGrid,
 * created on demand as cells are visited.
 */
#region Using directives

using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalmeVio.Xml.Serialization;

#endregion Using directives

namespace TalmeVio.Model
{

	/// <summary>
	/// The debugger shows AddressForFormula, which always carries the sheet name, so ranges on
	/// different sheets are told apart while inspecting.
	/// </summary>
	[DebuggerDisplay("{AddressForFormula} Column={Column}, Row={Row}")]
	[SerialisationHelper("range", "Defines an Excel range")]
	public abstract class Range : IEnumerable<Range>, ICellFormat
	{

		public const int IndentLevelMin = 0;
		public const int IndentLevelMax = 15;

		/// <summary>
		/// The worksheet can only be given here, because its setter is private; the parameterless
		/// constructor leaves it null.
		/// </summary>
		protected internal Range(Worksheet worksheet)
			: this()
		{
			Worksheet = worksheet;
		}

		/// <summary>
		/// Default constructor. For use in XML Serialisation only.
		/// </summary>
		internal Range()
		{
			// All three flags default to true, so the parameterless GetAddress() yields a fully
			// absolute address with the sheet name, such as Sheet1!$A$1, until a caller changes
			// them.
			SheetNameInAddress =
				RowAbsolute =
				ColumnAbsolute = true;
		}

		[SerialisationHelper("worksheet", "Name of sheet", dataType: typeof(string))]
		public virtual Worksheet Worksheet { get; private set; }

		[SerialisationHelper("useRangeAbs", "True if range address is absolute", dataType: typeof(bool))]
		[SerialisationHelper("address", "Range address", dataType: typeof(string))]
		[SerialisationHelper("range", "Named range name", dataType: typeof(string))]
		public abstract string Name { get; }

		[SerialisationHelper("rangenamescope", "Scope of named range (0=workbook, 1=worksheet)", dataType: typeof(int))]
		public abstract Name.Scopes NameScope { get; }

		public virtual bool UseCustomMerging => false;

		public virtual void CustomMerge(ICellFormat format, bool IgnoreBorders = false) => throw new NotImplementedException();

		public abstract long Count { get; }

		/// <summary>
		/// X carries the column and Y the row, the same convention the spatial indexers use when
		/// they read pt.Y as the row.
		/// </summary>
		public Point Location => new Point(Column, Row);

		public PointF Position => new PointF((float)Left, (float)Top);

		public SizeF Size => new SizeF((float)Width, (float)Height);

		public RectangleF Rectange => new RectangleF((float)Left, (float)Top, (float)Width, (float)Height);

		/// <summary>
		/// Resolves a name to a NamedRange. Any exception during lookup is swallowed, so a missing
		/// or broken name just yields false with nr left null.
		/// </summary>
		public static bool TryGetNamedRange(string address, Worksheet sheet, out NamedRange nr)
		{
			string addr = address.TrimStart('=');
			nr = null;

			// A '$' marks an absolute cell reference rather than a name, so such addresses are not
			// looked up as names at all.
			if (!addr.Contains('$'))
			{
				Name.Scopes nameScope = TalmeVio.Model.Name.Scopes.Workbook;
				try
				{
					IName namedRange;
					// A '!' means a sheet-qualified name, looked up in the sheet's names and
					// tagged with worksheet scope. Otherwise the workbook names are searched and
					// the scope stays Workbook.
					if (addr.Contains('!'))
					{
						namedRange = sheet.Names[addr, StringComparison.CurrentCultureIgnoreCase];
						nameScope = TalmeVio.Model.Name.Scopes.Worksheet;
					}
					else
					{
						namedRange = sheet.Workbook.Names[addr, StringComparison.CurrentCultureIgnoreCase];
					}
					if (namedRange != null)
					{
						nr = new NamedRange(namedRange.RefersToRange.Worksheet, namedRange.Name, nameScope);
					}
				}
				catch { }
			}
			return nr != null;
		}

		/// <summary>
		/// Validity is tested by asking for the address. Any subclass failure while building it,
		/// for example after the underlying cells are gone, makes the range invalid instead of
		/// throwing.
		/// </summary>
		public virtual bool IsValid
		{
			get
			{

				try
				{
					GetAddress(true, true);
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		public abstract System.Drawing.Image GetBitmap();

		#region Pseudo collection-like members
		// To allow the Range model to behave like the Microsoft.Office.Interop.Excel.Range

		// Range[,] properties  - old style [,] indexer for C#, VB6 etc
		public abstract Range this[int Row, int Column] { get; }
		public abstract Range this[int Row1, int Column1, int Row2, int Column2] { get; }
		public abstract Range this[string Address] { get; }

		#region spatial indexers
		/// <summary>
		/// Get the cell at [row, column].
		/// </summary>
		public Range this[Point pt] => this[pt.Y, pt.X];

		/// <summary>
		/// Both corners are inclusive and are read as (column, row) points, so the call passes the
		/// Y values as rows.
		/// </summary>
		public Range this[Point topLeft, Point bottomRight] => this[topLeft.Y, topLeft.X, bottomRight.Y, bottomRight.X];

		/// <summary>
		/// Get a rectangular-shaped range starting at the point, of the given size.
		/// </summary>
		public Range this[Point pt, Size sz]
		{
			get
			{
				Rectangle rect = new Rectangle(pt, sz);
				return this[rect];
			}
		}

		/// <summary>
		/// Each rectangle goes through the Rectangle indexer, so zero-width or zero-height ones
		/// give null and are skipped. With no usable rectangle the result is null.
		/// </summary>
		public Range this[IEnumerable<Rectangle> rects]
		{
			get
			{
				Range rng = null;
				foreach (var rect in rects)
				{
					var tmp = this[rect];
					if (tmp != null)
						rng = tmp.Union(rng);
				}
				return rng;
			}
		}

		public Range this[IEnumerable<Point> points]
			=> this[points.Select(pt => (pt.X, pt.Y))];

		/// <summary>
		/// Converts an exclusive-size rectangle to inclusive corners. For example, Rectangle(2, 3,
		/// 4, 2) has X=2 and Y=3, giving this[3, 2, 4, 5]: rows 3 to 4, columns 2 to 5.
		/// </summary>
		public Range this[Rectangle rect]
		{
			get
			{
				if (rect.Width == 0 || rect.Height == 0)
					return null;
				else
					return this[rect.Top, rect.Left, rect.Top + rect.Height - 1, rect.Left + rect.Width - 1];
			}
		}
		#endregion

		#region Grouping addresses

		/// <summary>
		/// Creates a <see cref="Range"/> from a collection of points.
		/// </summary>
		/// <returns>The Range, or null.</returns>
		public Range this[IEnumerable<(int row, int column)> points]
		{
			// RectangleCellGrouper turns the cells into address strings, which the string-list
			// indexer below then joins and evaluates.
			get
			{
				var addresses = RectangleCellGrouper.BuildAddresses(points);
				return this[addresses];
			}
		}

		/// <summary>
		/// Joins addresses with commas into one union address and evaluates it in batches through
		/// the worksheet. An empty sequence returns null.
		/// </summary>
		public Range this[IEnumerable<string> addresses]
		{
			get
			{
				var sb = new StringBuilder(256);
				string rangeSep = "";
				Range rng = null;

				bool first = true;
				foreach (string rangeName in addresses)
				{
					if (first)
					{
						sb.Append(rangeName);
						rangeSep = ",";
						first = false;
					}
					else if (sb.Length > 230)
					{
						// Don't want the formula string to be too long, or Excel may object (error 202)
						var traunch = Worksheet.EvaluateRange(sb.ToString());
						if (rng == null)
							rng = traunch;
						else
							rng = rng.Union(traunch);
						// The new batch starts with the current address. The length test runs
						// before appending, so a batch can pass 230 characters by up to one
						// address.
						sb = new StringBuilder(256);
						sb.Append(rangeName);
					}
					else
						sb.Append($"{rangeSep}{rangeName}");
				}
				if (sb.Length == 0) return rng;  //might be null

				var finalrng = Worksheet.EvaluateRange(sb.ToString());
				if (rng == null)
					rng = finalrng;
				else
					rng = rng.Union(finalrng);
				return rng;
			}
		}
		#endregion

		public Range Offset(Point pt) => Offset(pt.Y, pt.X);

		public Range Offset(Size sz) => Offset(sz.Height, sz.Width);

		/// <summary>
		/// Indices passed to this[row, col] are relative to the range and start at 0, as
		/// FirstCell's this[0, 0] shows. The getter therefore returns a zero-based RowCount by
		/// ColumnCount array.
		/// </summary>
		public virtual string[,] Formulae
		{
			get
			{
				var arr = new string[RowCount, ColumnCount];
				for (int row = 0; row < RowCount; row++)
					for (int col = 0; col < ColumnCount; col++)
						arr[row, col] = this[row, col].Formula;
				return arr;
			}
			set
			{
				// The setter accepts arrays with any lower bounds, such as the 1-based arrays
				// common with Excel. It needs at least RowCount by ColumnCount elements from those
				// bounds.
				int lb0 = value.GetLowerBound(0);
				int lb1 = value.GetLowerBound(1);
				for (int row = 0; row < RowCount; row++)
					for (int col = 0; col < ColumnCount; col++)
						this[row, col].Formula = value[lb0 + row, lb1 + col];
			}
		}

		/// <summary>
		/// The setter writes as few blocks as it can. In R1C1 notation a relative formula filled
		/// across cells keeps the same text, so equal entries can go to a whole block in one
		/// assignment.
		/// </summary>
		public virtual string[,] FormulaeR1C1
		{
			get
			{
				var arr = new string[RowCount, ColumnCount];
				for (int row = 0; row < RowCount; row++)
					for (int col = 0; col < ColumnCount; col++)
						arr[row, col] = this[row, col].FormulaR1C1;
				return arr;
			}
			set
			{
				int l0 = value.GetLowerBound(0);
				int l1 = value.GetLowerBound(1);

				string first = value[l0, l1];

				// If every entry matches the first, one assignment to the whole range replaces the
				// cell-by-cell writes.
				if (IsArrayUniform(value, l0, l1, first))
				{
					FormulaR1C1 = first;
					return;
				}
				// Wide or square ranges are grouped by rows and tall ones by columns. For 3 rows
				// by 10 columns, a row whose ten entries all equal "=R[-1]C+1" becomes a single
				// write to this[row, 0, row, 9].
				if(ColumnCount>=RowCount)
				{
					for (int row = 0; row < RowCount; row++)
					{
						string rowFirst = value[l0 + row, l1];
						// A row that is not uniform falls back to writing each cell separately.
						if (IsRowUniform(value, l0 + row, l1, ColumnCount, rowFirst))
							this[row, 0, row, ColumnCount - 1].FormulaR1C1 = rowFirst;
						else
						{
							for (int col = 0; col < ColumnCount; col++)
							{
								this[row, col].FormulaR1C1 = value[l0 + row, l1 + col];
							}
						}
					}
				}
				else
				{
					for (int col = 0; col < ColumnCount; col++)
					{
						string colFirst = value[l0 , l1+col];
						if (IsColumnUniform(value, l0, l1 + col, RowCount, colFirst))
							this[0, col, RowCount - 1, col].FormulaR1C1 = colFirst;
						else
						{
							for (int row = 0; row < RowCount; row++)
							{
								this[row, col].FormulaR1C1 = value[l0 + row, l1 + col];
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Scans the array from the given lower bounds to its upper bounds, using ordinal string
		/// equality.
		/// </summary>
		protected static bool IsArrayUniform(string[,] arr, int lb0, int lb1, string first)
		{
			int ub0 = arr.GetUpperBound(0);
			int ub1 = arr.GetUpperBound(1);
			for (int row = lb0; row <= ub0; row++)
				for (int col = lb1; col <= ub1; col++)
					if (arr[row, col] != first)
						return false;
			return true;
		}

		/// <summary>
		/// Column 0 is where first came from, so the loop starts at offset 1. A single-column row
		/// counts as uniform.
		/// </summary>
		private static bool IsRowUniform(string[,] arr, int row, int lb1, int colCount, string first)
		{
			for (int col = 1; col < colCount; col++)
				if (arr[row, lb1 + col] != first)
					return false;
			return true;
		}

		private static bool IsColumnUniform(string[,] arr, int lb0, int col, int rowCount, string first)
		{
			for (int row = 1; row < rowCount; row++)
				if (arr[lb0+row, col] != first)
					return false;
			return true;
		}

		/// <summary>
		/// Only entries starting with '=' are written. Constants, blanks and nulls leave their
		/// cells untouched, so existing values survive.
		/// </summary>
		public virtual void ApplyFormulaeR1C1(string[,] formulae)
		{
			int l0 = formulae.GetLowerBound(0);
			int l1 = formulae.GetLowerBound(1);
			for (int row = 0; row < RowCount; row++)
				for (int col = 0; col < ColumnCount; col++)
				{
					string s = formulae[l0 + row, l1 + col];
					if (!string.IsNullOrEmpty(s) && s[0] == '=')
						this[row, col].FormulaR1C1 = s;
				}
		}

		#endregion

		#region Calculations

		public abstract void ClearConditionalFormats();

		public abstract ConditionalFormat AddConditionalFormat(ConditionalFormatType Type, ComparisonOperators Operation,
				string Formula1, string Formula2);

		public abstract ConditionalFormat AddConditionalFormat(SearchStringTypes textop, string text);

		public abstract ConditionalFormat AddConditionalFormat(ConditionalFormat.TimePeriods dateop);

		public abstract ConditionalFormat AddConditionalFormat(ConditionalFormat copyFrom);

		public abstract IList<ConditionalFormat> GetConditionalFormats();

		#endregion

		#region Fonts and Colors

		public abstract Color BackColor { get; set; }
		public abstract Patterns Pattern { get; set; }
		public abstract Color PatternColor { get; set; }

		/// <summary>
		/// Bold single cell or range.
		/// </summary>
		public abstract CellFormat.DoFormatting Bold { get; set; }
		public abstract IBorders Borders { get; }

		public abstract string FontFamily { get; set; }
		public abstract int FontSize { get; set; }

		public abstract Color ForeColor { get; set; }

		public abstract int IndentLevel { get; set; }

		/// <summary>
		/// Italicise single cell or range.
		/// </summary>
		public abstract CellFormat.DoFormatting Italic { get; set; }

		public abstract int Orientation { get; set; }
		public abstract CellFormat.DoFormatting Protected { get; set; }
		public abstract string NumberFormat { get; set; }
		public abstract string NumberFormatLocal { get; set; }
		public abstract CellFormat.HorizontalAlignments TextAlignment { get; set; }
		public abstract CellFormat.DoFormatting Underline { get; set; }
		public abstract CellFormat.DoFormatting Strikethrough { get; set; }
		public abstract CellFormat.DoFormatting WrapText { get; set; }
		public abstract CellFormat.VerticalAlignments VerticalAlignment { get; set; }

		public abstract void ClearFontFamily();

		#endregion

		#region Rectangle-like members
		public abstract int Column { get; }
		public abstract int Row { get; }
		public abstract double Width { get; }
		public abstract double Height { get; }
		public abstract double ColumnWidth { get; set; }
		public abstract double RowHeight { get; set; }

		public abstract double Left { get; }
		public abstract double Top { get; }

		public abstract int RowCount { get; }
		public abstract int ColumnCount { get; }

		#endregion

		#region Range methods

		public abstract Range Offset(int Row, int Column);

		public abstract Range EntireRow { get; }
		public abstract Range EntireColumn { get; }

		public abstract bool HasFormula { get; }
		public abstract bool HasFormulaInAnyCell { get; }
		public abstract bool HasFormulaInEveryCell { get; }
		public abstract string Formula { get; set; }
		public abstract string FormulaLocal { get; set; }
		public abstract string FormulaR1C1 { get; set; }
		public abstract string FormulaR1C1Local { get; set; }

		public abstract string FormulaArray { get; set; }
		public abstract string FormulaArrayLocal { get; set; }

		public abstract bool HasArray { get; }
		public abstract Range CurrentArray { get; }

		public abstract string GetAddress(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName, ReferenceStyles refStyle);

		public abstract CellValueTypes ValueType { get; }

		/// <summary>
		/// A multi-cell Value comes back as a 2-D array, and its element at the lower bounds is the
		/// top-left cell whatever the array's base.
		/// </summary>
		public object ValueFromFirstCell
		{
			get
			{
				object value = Value;
				if (value is object[,] arr)
					return arr[arr.GetLowerBound(0), arr.GetLowerBound(1)];
				else
					return value;
			}
		}

		public abstract object Value { get; set; }
		/// <summary>
		/// Wraps a scalar Value as a 1x1 array, so callers always get a grid.
		/// </summary>
		public object[,] ValueArray
		{
			get
			{
				object value = Value;
				return value as object[,] ?? new object[1, 1] { { value } };
			}
		}

		/// <summary>
		/// Values are compared cell by cell with object.Equals, so a boxed int 1 and a double 1.0
		/// count as different.
		/// </summary>
		public bool ValuesEqual(object[,] values)
		{
			object[,] existing = ValueArray;

			int elb0 = existing.GetLowerBound(0);
			int eub0 = existing.GetUpperBound(0);
			int elb1 = existing.GetLowerBound(1);
			int eub1 = existing.GetUpperBound(1);

			int vlb0 = values.GetLowerBound(0);
			int vub0 = values.GetUpperBound(0);
			int vlb1 = values.GetLowerBound(1);
			int vub1 = values.GetUpperBound(1);

			// Extents are compared rather than bounds, so a 1-based array from Excel matches a
			// 0-based array of the same shape.
			if (eub0 - elb0 != vub0 - vlb0 || eub1 - elb1 != vub1 - vlb1)
				return false;

			for (int r = 0; r <= eub0 - elb0; r++)
				for (int c = 0; c <= eub1 - elb1; c++)
					if (!Equals(existing[elb0 + r, elb1 + c], values[vlb0 + r, vlb1 + c]))
						return false;
			return true;
		}

		public abstract string Text { get; }

		public abstract CellErrorType Error { get; }

		public abstract void Format(Range Source);

		/// <summary>
		/// Determines whether [the rows are] [or the specified range is] [is the range] visible.
		/// </summary>
		/// <value><c>true</c> if hidden; otherwise, <c>false</c>.</value>
		public abstract bool Hidden { get; set; }

		/// <summary>
		/// Determines whether [the cells are] [or the specified range is] locked.
		/// </summary>
		public abstract bool Locked { get; set; }

		public abstract HyperlinkCollection Hyperlinks { get; }

		/// <summary>
		/// A single cell returns itself; otherwise the relative indexer picks the corner cell.
		/// </summary>
		public Range FirstCell => RowCount == 1 && ColumnCount == 1 ? this : this[0, 0];
		public Range LastCell => RowCount == 1 && ColumnCount == 1 ? this : this[RowCount - 1, ColumnCount - 1];

		public abstract void ClearComments();
		/// <summary>
		/// With overwriteMerged, cells merged at the destination are unmerged first, so the paste overwrites them.
		/// </summary>
		public abstract void Copy(Range destination, PasteType pasteType = PasteType.All, PasteOperation pasteOperation = PasteOperation.None, bool skipBlanks = false, bool transpose = false, bool overwriteMerged = false);
		public abstract void Clear();
		public abstract void ClearFormats();
		public abstract void ClearContents();

		public virtual void Calculate()
		{
		}


		public abstract void Dirty();

		/// <summary>
		/// An unmerged range is its own merge area.
		/// </summary>
		public Range MergeArea => IsInMerge ? GetMergedArea() : this;

		public abstract void Merge(bool blnUseLastCellValue);

		public abstract void Merge();

		public abstract void UnMerge();

		public abstract Range GetMergedArea();

		public abstract bool IsInMerge { get; }

		/// <summary>
		/// Allows for enumeration over the cells in the range. Cf foreach(Cell c in r)
		/// </summary>
		public abstract IEnumerator<Range> GetEnumerator();

		/// <summary>
		/// Get the underlying rectangular areas in thie range.
		/// </summary>
		/// <remarks>
		/// Contiguous ranges are always one rectangle (even if the rows and columns are filtered).
		/// Noncontiguous ranges can have more than one</remarks>
		public abstract Rectangle[] GetAreas();

		/// <summary>
		/// Gives the first area only, or an empty Rectangle when GetAreas returns none.
		/// </summary>
		public Rectangle Area => GetAreas().FirstOrDefault();

		/// <summary>
		/// Folds the ranges left to right with Union, seeded with the first. An empty sequence
		/// gives null.
		/// </summary>
		public static Range UnionAll(IEnumerable<Range> ranges)
		{
			if (!ranges.Any())
				return null;
			Range rng = null;
			foreach (var r in ranges)
			{
				if (rng == null)
					rng = r;
				else
					rng = rng.Union(r);
			}
			return rng;
		}

		/// <summary>
		/// Groups by worksheet name, since Union joins ranges of one sheet, and returns one union
		/// per sheet. Empty input gives null rather than an empty list.
		/// </summary>
		public static List<Range> UnionAllBySheet(IEnumerable<Range> ranges)
		{
			if (!ranges.Any()) return null;

			var bySheet = new Dictionary<string, List<Range>>();
			foreach (var r in ranges)
			{
				if (!bySheet.TryGetValue(r.Worksheet.Name, out List<Range> ranges2))
				{
					ranges2 = new List<Range>();
					bySheet.Add(r.Worksheet.Name, ranges2);
				}
				ranges2.Add(r);
			}

			var rangesBySheet = bySheet.Values.Select(rngs => UnionAll(rngs));
			return rangesBySheet.ToList();
		}

		/// <returns>True if at least one of the areas contains the point.</returns>
		public bool ContainsPoint(Point pt)
		{
			foreach (var area in GetAreas())
			{
				if (area.Contains(pt))
					return true;
			}
			return false;
		}

		public abstract Range Intersect(Range other);

		public abstract Range Union(Range other);



		#region Compare operators

		/// <summary>
		/// object.Equals is used for the null checks because writing left == null here would call
		/// this operator again and recurse.
		/// </summary>
		public static bool operator ==(Range left, Range right)
		{
			if (object.Equals(left, null) && object.Equals(right, null))
				return true;
			if (object.Equals(left, null) || object.Equals(right, null))
				return false;

			//if the range goes off, both invalidate at when accessing Worksheet
			if (!left.IsValid || !right.IsValid)
				return false;

			if (left.Worksheet != right.Worksheet)
				return false;

			// Relative addresses compare only the cells, so $A$1 and A1 on the same sheet are
			// equal.
			return left.GetAddress(false, false) == right.GetAddress(false, false);
		}

		public static bool operator !=(Range left, Range right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Unlike ==, Equals also requires both objects to have the same runtime type.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || GetType() != obj.GetType())
				return false;

			return this == (Range)obj;
		}

		/// <summary>
		/// Ranges equal under == share a worksheet and cells, so their absolute addresses match too
		/// and the hash agrees.
		/// </summary>
		public override int GetHashCode()
		{
			return Worksheet.GetHashCode() ^ GetAddress(true, true).GetHashCode();
		}

		#endregion
		#endregion

		public Range Offset(int offsetBy, Directions direction)
		{
			switch (direction)
			{
				case Directions.Horizontal:
					return Offset(0, offsetBy);

				case Directions.Vertical:
					return Offset(offsetBy, 0);

				default:
					throw new InvalidEnumArgumentException(nameof(direction), (int)direction, typeof(Directions));
			}
		}

		/// <summary>
		/// Checks only the moved top-left cell against 0 and the worksheet's MaxRows and
		/// MaxColumns, then delegates to Offset. Out of bounds, it gives false with output null.
		/// </summary>
		public bool TryOffset(int rowOffset, int columnOffset, out Range output)
		{
			output = null;
			if (Row + rowOffset < 0)
				return false;
			if (Column + columnOffset < 0)
				return false;
			if (Row + rowOffset >= Worksheet.MaxRows)
				return false;
			if (Column + columnOffset >= Worksheet.MaxColumns)
				return false;

			output = Offset(rowOffset, columnOffset);
			return true;
		}

		public bool TryOffset(int offsetBy, Directions direction, out Range output)
		{
			switch (direction)
			{
				case Directions.Horizontal:
					return TryOffset(0, offsetBy, out output);

				case Directions.Vertical:
					return TryOffset(offsetBy, 0, out output);

				default:
					throw new InvalidEnumArgumentException(nameof(direction), (int)direction, typeof(Directions));
			}
		}

		public bool RowAbsolute { get; set; }
		public bool ColumnAbsolute { get; set; }
		public bool SheetNameInAddress { get; set; }

		/// <summary>
		/// Builds the address from the three flags stored on this range, in A1 style.
		/// </summary>
		public string GetAddress() => GetAddress(RowAbsolute, ColumnAbsolute, SheetNameInAddress);
		/// <summary>
		/// With include_local_sheet the range's own sheet is named in the address; with attempt_use_names
		/// a named range gives its name (as in a formula). wrap_spaces is taken as given: each kind of
		/// range writes its sheet name in its own way.
		/// </summary>
		public string GetAddress(bool blnRowAbsolute = true, bool blnColumnAbsolute = true, bool include_local_sheet = false, bool attempt_use_names = false, bool wrap_spaces = true) =>
			attempt_use_names ? GetAddressForFormula(blnRowAbsolute, blnColumnAbsolute, include_local_sheet) : GetAddress(blnRowAbsolute, blnColumnAbsolute, include_local_sheet);
		public string GetAddress(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName) => GetAddress(blnRowAbsolute, blnColumnAbsolute, blnIncludeSheetName, ReferenceStyles.A1);

		public virtual string GetAddressForFormula(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName, ReferenceStyles refStyle = ReferenceStyles.A1)
		{
			return GetAddress(blnRowAbsolute, blnColumnAbsolute, blnIncludeSheetName, refStyle);
		}

		/// <summary>
		/// Always includes the sheet name but keeps this range's own '$' settings.
		/// </summary>
		public virtual string AddressForFormula => GetAddress(RowAbsolute, ColumnAbsolute, true);

		/// <summary>
		/// Reads the '$' markers and sheet qualifier of an address string into the three flags.
		/// Null or empty input gives all true, matching the constructor defaults.
		/// </summary>
		public static void CheckAbsoluteReferences(string Address, out bool RowAbsolute, out bool ColumnAbsolute, out bool SheetNameInAddress)
		{
			if (string.IsNullOrEmpty(Address))
			{
				RowAbsolute = ColumnAbsolute = SheetNameInAddress = true;
				return;
			}
			// Only a '!' outside a quoted sheet name counts, so a sheet called 'A!B' is not split
			// inside its quotes.
			int bam = IndexOfBamAfterSheetName(Address);
			SheetNameInAddress = bam != -1;

			string address = SheetNameInAddress ? Address.Substring(bam + 1) : Address;
			// Finds the first letter and first digit after any sheet name and checks the character
			// before each. For example, "Sheet1!$A1" leaves "$A1": the letter at 1 follows '$', so
			// the column is absolute, and the digit at 2 follows 'A', so the row is not.
			int letterIndex = -1, numberIndex = -1;
			for (int i = 0; i < address.Length; i++)
			{
				if (letterIndex == -1 && (address[i] >= 'a' && address[i] <= 'z' || address[i] >= 'A' && address[i] <= 'Z'))
				{
					letterIndex = i;
				}
				if (numberIndex == -1 && address[i] >= '0' && address[i] <= '9')
				{
					numberIndex = i;
				}
			}
			//ignore the None state, so it's not c < 0
			ColumnAbsolute = letterIndex > 0 ? address[letterIndex - 1] == '$' : false;
			RowAbsolute = numberIndex > 0 ? address[numberIndex - 1] == '$' : false;
		}

		public void CycleDollaring()
		{
			var row = this.RowAbsolute;
			var col = this.ColumnAbsolute;
			CycleDollaring(ref row, ref col);
			this.RowAbsolute = row;
			this.ColumnAbsolute = col;
		}

		/// <summary>
		/// Steps through the four $ states in a fixed cycle: $A$1 to A$1 (row only), to $A1 (column
		/// only), to A1 (neither), and back to $A$1.
		/// </summary>
		public static void CycleDollaring(ref bool RowAbsolute, ref bool ColumnAbsolute)
		{
			if (RowAbsolute == false && ColumnAbsolute == false)
				RowAbsolute = ColumnAbsolute = true;
			else if (RowAbsolute == true && ColumnAbsolute == true)
				ColumnAbsolute = false;
			else if (RowAbsolute == true && ColumnAbsolute == false)
			{
				RowAbsolute = false;
				ColumnAbsolute = true;
			}
			else if (RowAbsolute == false && ColumnAbsolute == true)
				ColumnAbsolute = false;
			else
				throw new System.ArgumentException();
		}

		#region CellGrid methods

		/// <summary>
		/// The root is the merge area's top-left cell, found by comparing locations rather than
		/// range objects.
		/// </summary>
		public virtual bool IsMergeRoot => IsInMerge && Location == MergeArea[0, 0].Location;

		/// <summary>
		/// The getter reads only the grid entry at Row and Column, the range's top-left. A cell
		/// with no entry reads as not writeable, while the setter marks every cell.
		/// </summary>
		public bool IsWriteable
		{
			get
			{
				var success = Worksheet.CellGrid.TryGetValue(Row, Column, out var info);
				return success && (info.Flags & CellInfo.InfoFlags.IsWriteable) == CellInfo.InfoFlags.IsWriteable;
			}

			set => SetCellFlag(CellInfo.InfoFlags.IsWriteable, value);
		}

		/// <summary>
		/// The lambdas change info.Flags in place, which works because CellInfo entries are objects
		/// held by the grid.
		/// </summary>
		public void SetCellFlag(CellInfo.InfoFlags flag, bool isSet)
		{
			if (isSet)
				ApplyToCellGrid((_, info) => info.Flags |= flag);
			else
				ApplyToCellGrid((_, info) => info.Flags &= ~flag);
		}

		protected virtual CellInfo GetNewCellInfo() => new CellInfo();

		/// <summary>
		/// Visits every cell the enumerator yields and creates missing grid entries with the
		/// overridable GetNewCellInfo. When createIfMissing is false, cells without an entry are
		/// skipped, because info stays null. The action gets the point as (column, row).
		/// </summary>
		protected void ApplyToCellGrid(Action<Point, CellInfo> action, bool createIfMissing = true)
		{
			foreach (var rng in this)
			{
				int col = rng.Column;
				int row = rng.Row;

				var success = Worksheet.CellGrid.TryGetValue(row, col, out var info);
				if (success == false && createIfMissing)
				{
					info = GetNewCellInfo();
					Worksheet.CellGrid.Add(row, col, info);
				}

				if (info != null)
					action(new Point(col, row), info);
			}
		}
		#endregion

		#region IEnumerable<Range> members
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion

		#region"Static Helpers"
		/// <summary>
		/// Create a list of Rectangles which cover the specified cells
		/// </summary>
		// Public for unit testing
		public static List<Rectangle> RectanglesFromPoints(IEnumerable<Point> cells)
		{
			// Points use X for column and Y for row. Sorting by row and then column lets each
			// row's consecutive columns form one-high runs.
			var sortedCells = cells.OrderBy(cell => cell.Y).ThenBy(cell => cell.X);

			var newAreas = new List<Rectangle>();
			Point prevPt = new Point(-1, -1);
			Point minPt = new Point(-1, -1);
			foreach (var pt in sortedCells)
			{
				// A new run starts when the row changes or the column skips. The (-1, -1) start
				// value means the first point only opens a run and closes nothing.
				if (pt.Y != prevPt.Y || pt.X != prevPt.X + 1)
				{
					if (prevPt.X != -1)
						newAreas.Add(new Rectangle(minPt.X, minPt.Y, prevPt.X - minPt.X + 1, 1));
					minPt = pt;
				}

				prevPt = pt;
			}
			if (prevPt.X != -1)
				newAreas.Add(new Rectangle(minPt.X, minPt.Y, prevPt.X - minPt.X + 1, 1));

			// The above finds regions row by row, this section merges regions with the same start column and,
			// width and contiguous in rows
			for (int i = 0; i < newAreas.Count; i++)
			{
				// Runs of the same start column and width in the next row are absorbed, growing
				// rect downward. For example, runs (1,0,2,1) and (1,1,2,1) merge to (1,0,2,2).
				Rectangle rect = newAreas[i];
				for (int j = i + 1; j < newAreas.Count; j++)
				{
					Rectangle rect2 = newAreas[j];

					// rect.Bottom moves down with each merge, so the next row's matching run can
					// join as well.
					if (rect2.Y == rect.Bottom)
					{
						if (rect2.X == rect.X && rect2.Width == rect.Width)
						{
							rect = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height + rect2.Height);
							newAreas[i] = rect;
							newAreas.RemoveAt(j);
							// RemoveAt shifts later items down one place, so j steps back to avoid
							// skipping the next one.
							j--;
						}
					}
					else if (rect2.Y > rect.Bottom)
						break;
				}
			}

			return newAreas;
		}
		#endregion

		/// <summary>
		/// Takes a string such as "Sheet1!A1" - and returns the sheet name and the rest of the address,
		/// in out params.
		/// </summary>
		/// <param name="address"></param>
		/// <param name="sheetName"></param>
		/// <param name="sheetlessAddress">The address of the range, excluding the sheetname</param>
		/// <returns>True if the non-null address start with a sheet-name from the original address. False otherwise.
		/// Null address <b>only</b> returns false.</returns>
		public static bool TryGetSheetNameFromAddress(string address, out string sheetName, out string sheetlessAddress)
		{
			// For example, "'It''s'!A1" gives sheet name It's, with the quotes stripped and
			// doubled quotes undone, and sheetless address A1.
			int bam = IndexOfBamAfterSheetName(address);
			if (bam != -1)
			{
				sheetName = address.Substring(0, bam);
				if (sheetName[0] == '\'' && sheetName[sheetName.Length - 1] == '\'')
				{
					sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
				}
				if (address.IndexOf('!', bam + 1) == -1)
				{
					sheetlessAddress = address.Substring(bam + 1);
				}
				else
				{
					//Multiple bangs in the address - likely sheet names are being returned
					var pattern = "'?" + Regex.Escape(sheetName.Replace("'", "''")) + "'?!";
					// Removes every occurrence of the sheet prefix, quoted or not. For example,
					// "Sheet1!A1,Sheet1!B2" becomes "A1,B2".
					sheetlessAddress = Regex.Replace(address, pattern, "");
				}
				return true;
			}
			else
			{
				sheetName = null;
				sheetlessAddress = null;
				return false;
			}
		}

		/// <summary>
		/// Returns the index of the '!' ending the sheet name, or -1. Unquoted addresses use the
		/// first '!'. Quoted ones toggle on each quote, so a doubled quote toggles twice and stays
		/// inside the name.
		/// </summary>
		private static int IndexOfBamAfterSheetName(string address)
		{
			if (address.IsNullOrEmpty())
				return -1;
			if (address[0] != '\'')
				return address.IndexOf('!');

			// In "'It''s'!A1" the quotes at 0, 3, 4 and 6 leave isString false at index 7, the '!'
			// returned.
			var isString = false;
			for (int i = 0; i < address.Length; i++)
			{
				var item = address[i];
				if (item == '!')
				{
					if (!isString)
						return i;
				}
				else if (item == '\'')
				{
					isString = !isString;
				}
			}
			return -1;
		}

		public abstract void FillRight();
		public abstract void FillDown();
		public abstract void FillLeft();
		public abstract void FillUp();

		public abstract void Sort(Directions direction, bool caseSensitive, params RangeSortKey[] keys);

		public abstract IEnumerable<Range> FindAll(string what, Range after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection = SearchDirection.Next, bool matchCase = false);

		public abstract IComment Comment { get; }

		public abstract bool FreezePanes { get; set; }

		public abstract bool HasValidation { get; }
		public abstract Validation Validation { get; }

		public abstract void Activate();
	}
}
