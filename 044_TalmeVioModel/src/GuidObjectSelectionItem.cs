/*
 * Holds a selection item that refers to a model object only by its Guid and round-trips that Guid,
 * plus subclass-specific extras, through XML. SetObject stores the Guid and keeps UniqueName equal
 * to its string form. ReadXml sets both in the same way, and the object itself is looked up on
 * demand through the subclass's GetObject. The file also holds InvalidRange, a Range whose IsValid
 * is false and whose other members all throw NotImplementedException.
 */
using System;
using System.Xml;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model {
    /// <summary>
    /// Keeps no reference to the object, only its Guid. Object therefore calls GetObject on every
    /// read, and each subclass decides how a Guid is turned back into a T.
    /// </summary>
    public abstract class GuidObjectSelectionItem<T> : CustomSelectionItem, IGuidObjectSelectionItem where T : class, IGuidObject {
        /// <summary>
        /// Protected so subclasses can set it. Any code that changes it has to update UniqueName as
        /// well, as SetObject and ReadXml do.
        /// </summary>
        protected Guid _guid;

        /// <summary>
        /// default(T) is null for a reference type, so an item built this way starts with
        /// Guid.Empty.
        /// </summary>
        public GuidObjectSelectionItem(Workbook book) : this(book, default(T)) { }

        public GuidObjectSelectionItem(Workbook book, T obj) {
            // Workbook is assigned before SetObject runs, so it is already set when the Guid is
            // taken from the object.
            Workbook = book;
            SetObject(obj);
        }

        public Workbook Workbook { get; private set; }

        protected void SetObject(T obj) {
            // A null object maps to Guid.Empty. Two items built from the same object get equal
            // Guids and therefore equal UniqueNames.
            _guid = obj == null ? Guid.Empty : obj.Guid;
            UniqueName = _guid.ToString();
        }


        /// <summary>
        /// Implemented by each subclass to resolve _guid back to an object. Object returns whatever
        /// this gives.
        /// </summary>
        protected abstract T GetObject();

        public Guid Guid {
            get { return _guid; }
        }

        public object Object {
            // Not cached: every read runs GetObject again.
            get { return GetObject(); }
        }

        protected string ParentHierarchy {
            // Walks from MemberSelection up through its owning collections to the dimension and
            // returns that dimension's UniqueName. A null link anywhere on that path throws
            // NullReferenceException.
            get { return MemberSelection.MemberSelections.MemberSet.MemberSets.Dimension.UniqueName; }
        }

        /// <summary>
        /// Writes a customselectionitem element with a type attribute from ItemType. Inside it goes
        /// a child named by GuidType that holds the Guid text, followed by whatever
        /// WriteExtendedXml adds. ReadXml expects exactly this shape.
        /// </summary>
        public override void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("customselectionitem");
            writer.WriteAttributeString("type", ItemType);
            writer.WriteElementString(GuidType, _guid.ToString());
            WriteExtendedXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Written as the type attribute. ReadXml does not read or check it.
        /// </summary>
        protected abstract string ItemType { get; }
        /// <summary>
        /// Used as an element name, so it must be a valid XML name. It must also differ from
        /// "customselectionitem", because ReadXml treats that name as the end of the item.
        /// </summary>
        protected abstract string GuidType { get; }

        /// <summary>
        /// Adds nothing by default. Overrides write their extra child elements after the Guid
        /// element and inside the item element.
        /// </summary>
        internal virtual void WriteExtendedXml(XmlWriter writer) { }

        /// <summary>
        /// By default, skips any child element that is neither the Guid element nor the end tag. An
        /// override must always move the reader past the node it is given, because ReadXml's loop
        /// has no other way to advance.
        /// </summary>
        internal virtual void ReadExtendedXml(XmlReader reader) {
            reader.Skip();
        }

        /// <summary>
        /// Expects the reader on the item's start tag. An empty element is stepped over and leaves
        /// _guid and UniqueName unchanged.
        /// </summary>
        public override void ReadXml(XmlReader reader) {
            if (reader.LocalName != "customselectionitem") throw new Exception("Unexpected Node");
            if (reader.IsEmptyElement) {
                reader.Read();
                return;
            }
            reader.Read();


            // The loop ends when the reader reaches a node named customselectionitem, which after
            // the start tag can only be this item's end tag. The reader is moved past it before
            // returning.
            while (true) {
                if (reader.LocalName == "customselectionitem") { reader.Read(); return; }
                // new Guid(string) throws FormatException on malformed text. UniqueName is
                // refreshed alongside _guid so the two stay in step, as SetObject keeps them.
                if (reader.LocalName == GuidType) { _guid = new Guid(reader.ReadElementContentAsString()); UniqueName = _guid.ToString(); }
                else ReadExtendedXml(reader);
            }
        }
    }

    /// <summary>
    /// A placeholder Range for an address that is not valid. Only IsValid answers, with false, so
    /// callers have to test IsValid before touching any other member.
    /// </summary>
    public class InvalidRange : Range {
        public override bool IsValid {
            get { return false; }
        }

        /// <summary>
        /// Indexing into this range throws, so no sub-range can be taken from it.
        /// </summary>
        public override Range this[string Address] {
            get { throw new NotImplementedException(); }
        }

        public override Range this[int Row, int Column] {
            get { throw new NotImplementedException(); }
        }

        public override Range this[int Row1, int Column1, int Row2, int Column2] {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Formatting properties throw on both get and set, so a write fails with an exception
        /// instead of being silently dropped.
        /// </summary>
        public override System.Drawing.Color BackColor {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override System.Drawing.Color PatternColor {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.Patterns Pattern {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Bold {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Strikethrough {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.IBorders Borders {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Position and size (Column, ColumnCount, Row, RowCount, Count) all throw, so emptiness or
        /// extent cannot be tested this way.
        /// </summary>
        public override int Column {
            get { throw new NotImplementedException(); }
        }

        public override int ColumnCount {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.IComment Comment {
            get { throw new NotImplementedException(); }
        }

        public override long Count {
            get { throw new NotImplementedException(); }
        }

        public override Range EntireColumn {
            get { throw new NotImplementedException(); }
        }

        public override Range EntireRow {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.CellErrorType Error {
            get { throw new NotImplementedException(); }
        }

        public override string FontFamily {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override int FontSize {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override System.Drawing.Color ForeColor {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Every formula variant throws on read and write alike.
        /// </summary>
        public override string Formula {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override string FormulaArray {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override string FormulaArrayLocal {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override bool HasArray {
            get { throw new NotImplementedException(); }
        }

        public override Range CurrentArray {
            get { throw new NotImplementedException(); }
        }

        public override string FormulaLocal {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override string FormulaR1C1 {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override string FormulaR1C1Local {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override bool HasFormula {
            get { throw new NotImplementedException(); }
        }

        public override bool HasFormulaInAnyCell {
            get { throw new NotImplementedException(); }
        }

        public override bool HasFormulaInEveryCell {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Geometry such as Height, Width, Left and Top throws as well, so this range cannot take
        /// part in layout sums.
        /// </summary>
        public override double Height {
            get { throw new NotImplementedException(); }
        }

        public override double RowHeight {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override bool Hidden {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override HyperlinkCollection Hyperlinks {
            get { throw new NotImplementedException(); }
        }

        public override int IndentLevel {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override bool IsInMerge {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Italic {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override double Left {
            get { throw new NotImplementedException(); }
        }

        public override bool Locked {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Name and NameScope throw, so this range cannot be resolved to a defined name.
        /// </summary>
        public override string Name {
            get { throw new NotImplementedException(); }
        }

        public override Name.Scopes NameScope {
            get { throw new NotImplementedException(); }
        }

        public override string NumberFormat {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override string NumberFormatLocal {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override int Orientation {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Protected {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override int Row {
            get { throw new NotImplementedException(); }
        }

        public override int RowCount {
            get { throw new NotImplementedException(); }
        }

        public override string Text {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.CellFormat.HorizontalAlignments TextAlignment {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override double Top {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Underline {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reading or assigning a value throws NotImplementedException.
        /// </summary>
        public override object Value {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.CellValueTypes ValueType {
            get { throw new NotImplementedException(); }
        }

        public override TalmeVio.Model.CellFormat.VerticalAlignments VerticalAlignment {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override double Width {
            get { throw new NotImplementedException(); }
        }

        public override double ColumnWidth {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting WrapText {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Each AddConditionalFormat overload throws, whatever its arguments.
        /// </summary>
        public override ConditionalFormat AddConditionalFormat(ConditionalFormatType Type, ComparisonOperators Operation, string Formula1, string Formula2) {
            throw new NotImplementedException();
        }

        public override ConditionalFormat AddConditionalFormat(ConditionalFormat.TimePeriods dateop) {
            throw new NotImplementedException();
        }

        public override ConditionalFormat AddConditionalFormat(SearchStringTypes textop, string text) {
            throw new NotImplementedException();
        }

        public override ConditionalFormat AddConditionalFormat(ConditionalFormat copyFrom) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Clear methods throw instead of doing nothing.
        /// </summary>
        public override void Clear() {
            throw new NotImplementedException();
        }

        public override void ClearComments() {
            throw new NotImplementedException();
        }

        public override void ClearConditionalFormats() {
            throw new NotImplementedException();
        }

        public override void ClearContents() {
            throw new NotImplementedException();
        }

        public override void ClearFontFamily() {
            throw new NotImplementedException();
        }

        public override void ClearFormats() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Copy throws when this range is the source. Only this range's own override is defined
        /// here.
        /// </summary>
        public override void Copy(Range destination, PasteType pasteType, PasteOperation pasteOperation, bool skipBlanks, bool transpose, bool overwriteMerged) {
            throw new NotImplementedException();
        }

        public override void Dirty() {
            throw new NotImplementedException();
        }

        public override void FillDown() {
            throw new NotImplementedException();
        }

        public override void FillRight() {
            throw new NotImplementedException();
        }

        public override void FillLeft() {
            throw new NotImplementedException();
        }

        public override void FillUp() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// FindAll throws instead of returning an empty sequence.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<Range> FindAll(string what, Range after, FindLookIn lookIn, LookAt lookAt, SearchOrder searchOrder, SearchDirection searchDirection, bool matchCase) {
            throw new NotImplementedException();
        }

        public override void Format(Range Source) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// GetAddress throws, so the range cannot be formatted for display or written out as an
        /// address.
        /// </summary>
        public override string GetAddress(bool blnRowAbsolute, bool blnColumnAbsolute, bool blnIncludeSheetName, ReferenceStyles refStyle) {
            throw new NotImplementedException();
        }

        public override System.Drawing.Rectangle[] GetAreas() {
            throw new NotImplementedException();
        }

        public override System.Drawing.Image GetBitmap() {
            throw new NotImplementedException();
        }

        public override System.Collections.Generic.IList<ConditionalFormat> GetConditionalFormats() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A foreach over this range throws as soon as enumeration starts.
        /// </summary>
        public override System.Collections.Generic.IEnumerator<Range> GetEnumerator() {
            throw new NotImplementedException();
        }

        public override Range GetMergedArea() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Intersect and Union throw rather than return an empty or a combined range.
        /// </summary>
        public override Range Intersect(Range other) {
            throw new NotImplementedException();
        }

        public override void Merge() {
            throw new NotImplementedException();
        }

        public override void Merge(bool blnUseLastCellValue) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Offset throws, so no neighbouring range can be reached from here.
        /// </summary>
        public override Range Offset(int Row, int Column) {
            throw new NotImplementedException();
        }

        public override void Sort(Directions direction, bool caseSensitive, params RangeSortKey[] keys) {
            throw new NotImplementedException();
        }

        public override Range Union(Range other) {
            throw new NotImplementedException();
        }

        public override void UnMerge() {
            throw new NotImplementedException();
        }

        /// <summary>
        /// FreezePanes throws on both get and set.
        /// </summary>
        public override bool FreezePanes {
            get {
                throw new NotImplementedException();
            }
            set {
                throw new NotImplementedException();
            }
        }

        public override bool HasValidation {
            get { throw new NotImplementedException(); }
        }

        public override Validation Validation {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Activate throws, so this range can never be made the active selection.
        /// </summary>
        public override void Activate() {
            throw new NotImplementedException();
        }
    }
}
