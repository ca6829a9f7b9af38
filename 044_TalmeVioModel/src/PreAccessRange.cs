/*
 * Forwards every overridden Range member to a target range that is resolved on demand, so a range
 * object can exist before the cells it stands for are known. Each member first calls the abstract
 * PreAccess, which a subclass implements to fill the shared _range field, and then delegates to
 * that field. The shown subclasses resolve differently: DetachedRange calls its factory only until
 * it gets a non-null range, while NamedRange looks its name up again on every call. Because _range
 * starts null and only PreAccess sets it, that call must come before each use of the field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace TalmeVio.Model
{
    /// <summary>
    /// Implements a Range referencing some other range.
    /// </summary>
    public abstract class PreAccessRange : Range
    {
        /// <summary>
        /// Target of every delegated call. Only PreAccess implementations assign it, and it can
        /// remain null when a subclass cannot resolve, as NamedRange does for a missing name.
        /// </summary>
        protected Range _range = null;

        /// <summary>
        /// Implementations set _range to the range to delegate to. It runs on every member access,
        /// so any lookup it performs is repeated unless the subclass caches its result.
        /// </summary>
        protected abstract void PreAccess();

        /// <summary>
        /// Leaves _range null; nothing is resolved until the first member is used.
        /// </summary>
        public PreAccessRange() : base()
        {
        }

        /// <summary>
        /// Get hold of the actual current range.
        /// </summary>
        public Range GetRange()
        {
            // Resolves first, so the result reflects the subclass's current lookup. Unlike the
            // other members, this passes a null _range straight back instead of dereferencing it,
            // which gives callers a way to test resolution.
            PreAccess();
            return _range;
        }

        public override Worksheet Worksheet
        {
            // Reports the sheet of the resolved target, not of this wrapper. For NamedRange that
            // result follows the name's current definition each time it is read.
            get { PreAccess(); return _range.Worksheet; }
        }

        public override void ClearConditionalFormats()
        {
            PreAccess();
            // Conditional-format operations are passed straight to the target range; this class
            // keeps no format state of its own.
            _range.ClearConditionalFormats();
        }

        public override ConditionalFormat AddConditionalFormat(ConditionalFormatType Type, ComparisonOperators Operation, string Formula1, string Formula2)
        {
            PreAccess();
            // Every AddConditionalFormat overload hands its arguments on unchanged and returns the
            // format object the target creates.
            return _range.AddConditionalFormat(Type, Operation, Formula1, Formula2);
        }

        public override ConditionalFormat AddConditionalFormat(ConditionalFormat.TimePeriods dateop)
        {
            PreAccess();
            return _range.AddConditionalFormat(dateop);
        }

        public override ConditionalFormat AddConditionalFormat(SearchStringTypes textop, string text)
        {
            PreAccess();
            return _range.AddConditionalFormat(textop, text);
        }

        public override ConditionalFormat AddConditionalFormat(ConditionalFormat copyFrom)
        {
            PreAccess();
            // The format to copy from is passed through as given, whether or not it belongs to
            // another wrapper.
            return _range.AddConditionalFormat(copyFrom);
        }

        public override IList<ConditionalFormat> GetConditionalFormats()
        {
            PreAccess();
            // The list returned is the one the target produces; nothing here builds or filters it.
            return _range.GetConditionalFormats();
        }

        public override Image GetBitmap()
        {
            PreAccess();
            // The image is produced by the resolved target, so it shows whatever cells PreAccess
            // picked at this moment.
            return _range.GetBitmap();
        }

        public override Color BackColor
        {
            get { PreAccess(); return _range.BackColor; }
            // Each setter resolves before writing, so a change lands on whichever range PreAccess
            // picks at that moment. Two consecutive sets on a NamedRange each repeat the name
            // lookup.
            set { PreAccess(); _range.BackColor = value; }
        }

        public override Color PatternColor
        {
            get { PreAccess(); return _range.PatternColor; }
            set { PreAccess(); _range.PatternColor = value; }
        }

        public override Patterns Pattern
        {
            get { PreAccess(); return _range.Pattern; }
            set { PreAccess(); _range.Pattern = value; }
        }

        public override CellFormat.DoFormatting Protected
        {
            get { PreAccess(); return _range.Protected; }
            set { PreAccess(); _range.Protected = value; }
        }

        public override bool FreezePanes
        {
            get { PreAccess(); return _range.FreezePanes; }
            // Freezing is forwarded like the cell formats; the target decides what freezing at its
            // position means.
            set { PreAccess(); _range.FreezePanes = value; }
        }

        public override CellFormat.DoFormatting Bold
        {
            get { PreAccess(); return _range.Bold; }
            set { PreAccess(); _range.Bold = value; }
        }

        public override CellFormat.DoFormatting Strikethrough
        {
            get { PreAccess(); return _range.Strikethrough; }
            set { PreAccess(); _range.Strikethrough = value; }
        }

        public override IBorders Borders
        {
            // This class holds no border state; the object returned belongs to the resolved
            // target.
            get { PreAccess(); return _range.Borders; }
        }

        public override void ClearFontFamily()
        {
            PreAccess();
            // Clearing the font family and the comments both act on the target's cells.
            _range.ClearFontFamily();
        }

        public override void ClearComments()
        {
            PreAccess();
            _range.ClearComments();
        }

        public override string FontFamily
        {
            get { PreAccess(); return _range.FontFamily; }
            // Font family, size and colour settings are read from and written to the target, with
            // one resolution per get or set.
            set { PreAccess(); _range.FontFamily = value; }
        }

        public override int FontSize
        {
            get { PreAccess(); return _range.FontSize; }
            set { PreAccess(); _range.FontSize = value; }
        }

        public override Color ForeColor
        {
            get { PreAccess(); return _range.ForeColor; }
            set { PreAccess(); _range.ForeColor = value; }
        }

        public override int IndentLevel
        {
            get { PreAccess(); return _range.IndentLevel; }
            set { PreAccess(); _range.IndentLevel = value; }
        }

        public override int Orientation
        {
            get { PreAccess(); return _range.Orientation; }
            set { PreAccess(); _range.Orientation = value; }
        }

        public override CellFormat.DoFormatting Italic
        {
            get { PreAccess(); return _range.Italic; }
            set { PreAccess(); _range.Italic = value; }
        }

        public override string NumberFormat
        {
            get { PreAccess(); return _range.NumberFormat; }
            set { PreAccess(); _range.NumberFormat = value; }
        }

        public override CellFormat.HorizontalAlignments TextAlignment
        {
            get { PreAccess(); return _range.TextAlignment; }
            set { PreAccess(); _range.TextAlignment = value; }
        }

        public override CellFormat.DoFormatting Underline
        {
            get { PreAccess(); return _range.Underline; }
            set { PreAccess(); _range.Underline = value; }
        }

        public override CellFormat.DoFormatting WrapText
        {
            get { PreAccess(); return _range.WrapText; }
            set { PreAccess(); _range.WrapText = value; }
        }

        public override CellFormat.VerticalAlignments VerticalAlignment
        {
            get { PreAccess(); return _range.VerticalAlignment; }
            set { PreAccess(); _range.VerticalAlignment = value; }
        }

        public override long Count
        {
            // Count, position and size queries describe the target's geometry. Only getters are
            // overridden here for these values.
            get { PreAccess(); return _range.Count; }
        }

        public override int Row
        {
            get { PreAccess(); return _range.Row; }
        }

        public override int Column
        {
            get { PreAccess(); return _range.Column; }
        }

        public override double Width
        {
            get { PreAccess(); return _range.Width; }
        }

        public override double Height
        {
            get { PreAccess(); return _range.Height; }
        }

        public override double ColumnWidth
        {
            get { PreAccess(); return _range.ColumnWidth; }
            // Column width and row height can be set, unlike the other geometry values above, and
            // the setters resize the target.
            set { PreAccess(); _range.ColumnWidth = value; }
        }

        public override double RowHeight
        {
            get { PreAccess(); return _range.RowHeight; }
            set { PreAccess(); _range.RowHeight = value; }
        }

        public override double Left
        {
            get { PreAccess(); return _range.Left; }
        }

        public override double Top
        {
            get { PreAccess(); return _range.Top; }
        }

        public override int RowCount
        {
            get { PreAccess(); return _range.RowCount; }
        }

        public override int ColumnCount
        {
            get { PreAccess(); return _range.ColumnCount; }
        }

        public override Range this[int Row, int Column]
        {
            // Cell lookups are relative to the resolved target and return the target's own
            // sub-range, which this wrapper does not re-resolve later.
            get { PreAccess(); return _range[Row, Column]; }
        }

        public override Range this[int Row1, int Column1, int Row2, int Column2]
        {
            get { PreAccess(); return _range[Row1, Column1, Row2, Column2]; }
        }

        public override Range this[string Address]
        {
            // The address string is interpreted by the target, as are Offset, EntireRow and
            // EntireColumn below.
            get { PreAccess(); return _range[Address]; }
        }

        public override Range Offset(int Row, int Column)
        {
            PreAccess();
            // Row and Column are offsets from the target's position and are passed through
            // unchanged.
            return _range.Offset(Row, Column);
        }

        public override Range EntireRow
        {
            get { PreAccess(); return _range.EntireRow; }
        }

        public override Range EntireColumn
        {
            get { PreAccess(); return _range.EntireColumn; }
        }

        public override bool HasFormula
        {
            // The three formula checks differ only in scope, single cell, any cell or every cell,
            // and each is answered by the target.
            get { PreAccess(); return _range.HasFormula; }
        }

        public override bool HasFormulaInAnyCell
        {
            get { PreAccess(); return _range.HasFormulaInAnyCell; }
        }

        public override bool HasFormulaInEveryCell
        {
            get { PreAccess(); return _range.HasFormulaInEveryCell; }
        }

        public override string Formula
        {
            get { PreAccess(); return _range.Formula; }
            // Formula text in each notation is written to the target, which parses the A1, R1C1
            // and local forms.
            set { PreAccess(); _range.Formula = value; }
        }

        public override string FormulaLocal
        {
            get { PreAccess(); return _range.FormulaLocal; }
            set { PreAccess(); _range.FormulaLocal = value; }
        }

        public override string FormulaR1C1
        {
            get { PreAccess(); return _range.FormulaR1C1; }
            set { PreAccess(); _range.FormulaR1C1 = value; }
        }

        public override string FormulaR1C1Local
        {
            get { PreAccess(); return _range.FormulaR1C1Local; }
            set { PreAccess(); _range.FormulaR1C1Local = value; }
        }

        public override string FormulaArray
        {
            get { PreAccess(); return _range.FormulaArray; }
            // Array formulas are set on the target as a whole; HasArray and CurrentArray below
            // report the target's array state.
            set { PreAccess(); _range.FormulaArray = value; }
        }

        public override string FormulaArrayLocal
        {
            get { PreAccess(); return _range.FormulaArrayLocal; }
            set { PreAccess(); _range.FormulaArrayLocal = value; }
        }

        public override bool HasArray
        {
            get { PreAccess(); return _range.HasArray; }
        }

        public override Range CurrentArray
        {
            get { PreAccess(); return _range.CurrentArray; }
        }

        public override string NumberFormatLocal
        {
            get { PreAccess(); return _range.NumberFormatLocal; }
            set { PreAccess(); _range.NumberFormatLocal = value; }
        }

        public override string GetAddress(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName, ReferenceStyles refStyle)
        {
            PreAccess();
            // Returns the target's cell address. NamedRange overrides GetAddressForFormula to emit
            // its name, but this method still yields the resolved cells.
            return _range.GetAddress(blnRowAbsolute, blnColumnAbsolute, blnIncludeSheetName, refStyle);
        }

        public override CellValueTypes ValueType
        {
            get { PreAccess(); return _range.ValueType; }
        }

        public override object Value
        {
            get { PreAccess(); return _range.Value; }
            // The value is read from and written to the target; the wrapper stores no value of its
            // own.
            set { PreAccess(); _range.Value = value; }
        }

        public override string Text
        {
            get { PreAccess(); return _range.Text; }
        }

        public override CellErrorType Error
        {
            get { PreAccess(); return _range.Error; }
        }

        public override void Format(Range Source)
        {
            PreAccess();
            // Copies formatting from Source onto the target; Source is passed through without
            // resolving it here.
            _range.Format(Source);
        }

        public override bool Hidden
        {
            get { PreAccess(); return _range.Hidden; }
            set { PreAccess(); _range.Hidden = value; }
        }

        public override bool Locked
        {
            get { PreAccess(); return _range.Locked; }
            set { PreAccess(); _range.Locked = value; }
        }

        public override HyperlinkCollection Hyperlinks
        {
            get { PreAccess(); return _range.Hyperlinks; }
        }

        public override void Clear()
        {
            PreAccess();
            // Clear removes everything on the target, while ClearFormats and ClearContents below
            // each remove one part.
            _range.Clear();
        }

        public override void ClearFormats()
        {
            PreAccess();
            _range.ClearFormats();
        }

        public override void ClearContents()
        {
            PreAccess();
            _range.ClearContents();
        }

        public override void Copy(Range destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose, bool overwriteMerged)
        {
            PreAccess();
            // Copies from the target to destination, which is handed on as given together with
            // every paste option.
            _range.Copy(destination, pasteType, pasteOperation, skipBlanks, transpose, overwriteMerged);
        }

        public override void Dirty()
        {
            PreAccess();
            // Marking the cells dirty and recalculating both act on the resolved target.
            _range.Dirty();
        }

        public override void Calculate()
        {
            PreAccess();
            _range.Calculate();
        }

        public override void Merge(bool blnUseLastCellValue)
        {
            PreAccess();
            // Merge overloads and UnMerge change the target's cells. GetMergedArea returns the
            // target's merged range, not a wrapper.
            _range.Merge(blnUseLastCellValue);
        }

        public override void Merge()
        {
            PreAccess();
            _range.Merge();
        }

        public override void UnMerge()
        {
            PreAccess();
            _range.UnMerge();
        }

        public override Range GetMergedArea()
        {
            PreAccess();
            return _range.GetMergedArea();
        }

        public override bool IsInMerge
        {
 	        // Reports whether the resolved target lies in a merged area.
 	        get { PreAccess(); return _range.IsInMerge; }
        }

        public override IEnumerator<Range> GetEnumerator()
        {
            PreAccess();
            // The enumerator is taken from the target resolved now, so an enumeration already in
            // progress keeps walking that range even if a later PreAccess picks another.
            return _range.GetEnumerator();
        }

        public override Rectangle[] GetAreas()
        {
            PreAccess();
            // Areas are reported by the target, so a multi-area target yields several rectangles.
            return _range.GetAreas();
        }

        public override Range Intersect(Range other)
        {
            PreAccess();
            // Both set operations are computed by the target with other passed as-is, and the
            // result is the range the target returns rather than a deferred wrapper.
            return _range.Intersect(other);
        }

        public override Range Union(Range other)
        {
            PreAccess();
            return _range.Union(other);
        }

        public override void FillRight()
        {
            PreAccess();
            // The four fill directions each copy edge cells across the target.
            _range.FillRight();
        }

        public override void FillDown()
        {
            PreAccess();
            _range.FillDown();
        }

        public override void FillLeft()
        {
            PreAccess();
            _range.FillLeft();
        }

        public override void FillUp()
        {
            PreAccess();
            _range.FillUp();
        }

        public override void Sort(Directions direction, bool caseSensitive, params RangeSortKey[] keys)
        {
            PreAccess();
            // The direction, the case-sensitivity flag and the keys array go to the target
            // unchanged.
            _range.Sort(direction, caseSensitive, keys);
        }

        public override IEnumerable<Range> FindAll(string what, Range after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase)
        {
            PreAccess();
            // The search runs over the target, with the after cell and every option passed through
            // as given.
            return _range.FindAll(what, after, lookIn, lookAt, searchOrder, searchDirection, matchCase);
        }

        public override String Name
        {
            // Gives the target's defined name. NamedRange overrides this and NameScope to return
            // its stored name and scope without resolving.
            get { PreAccess(); return _range.Name; }
        }

        public override Name.Scopes NameScope
        {
            get { PreAccess(); return _range.NameScope; }
        }

        public override IComment Comment
        {
            // The comment, validation flag and validation object all come from the target's cells.
            get { PreAccess(); return _range.Comment; }
        }

        public override bool HasValidation
        {
            get { PreAccess(); return _range.HasValidation; }
        }

        public override Validation Validation
        {
            get { PreAccess(); return _range.Validation; }
        }

        public override void Activate()
        {
            PreAccess();
            // Activation selects the resolved target, not any earlier range this wrapper may have
            // pointed to.
            _range.Activate();
        }
    }
}
