/*
 * A minimal workbook backed by a GemBox ExcelFile. It lets the connection definitions stored as
 * XML text in a named worksheet be read, edited and written back. GetXmlFromBook rebuilds that
 * text from cells stacked down a column and keeps it in a field. ReadXml fills the Connections and
 * RelationalConnections collections, and WriteXml replays the kept XML with those two elements
 * replaced by the current collections. StoreXmlInBook then writes the result back into the cells.
 * SetupWorkbook must run before anything touches Workbook, and GetXmlFromBook must run before
 * WriteXml. Most other base members throw NotImplementedException, so only this load, edit and
 * save path works.
 */
using System;
using System.Xml;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using GemBox.Spreadsheet;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace TalmeVio.BulkConnectionEditor.Model
{
    public class SimpleWorkbook : TalmeVio.Model.Workbook
    {
        #region Public constructors
        public SimpleWorkbook()
            : base(null, Thread.CurrentThread.CurrentCulture)
        {
        }
        #endregion // Public construcotrs

        #region Private fields
        /// <summary>
        /// This holds the XML text last read by GetXmlFromBook and is null until then. WriteXml
        /// uses it as the template it copies from.
        /// </summary>
        private string _originalXml;
        /// <summary>
        /// This is set only by SetupWorkbook(string), and Save, FilePath and Name use it. It stays
        /// null for books made by CreateNewWorkbook.
        /// </summary>
        private string _filePath;
        #endregion // Private fields

        #region Public properties
        /// <summary>
        /// This is null until one of the SetupWorkbook overloads runs.
        /// </summary>
        public ExcelFile Workbook { get; private set; }
        #endregion Public properties

        #region Serialisation etc
        /// <summary>
        /// The reader must be positioned on a "book" element. An empty element is consumed with
        /// nothing read. Otherwise the attributes go to ReadCustomAttribute and the child elements
        /// are dispatched by local name. The loop relies on each handler advancing the reader past
        /// what it handles.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "book")
            {
                throw new Exception("Unexpected Node");
            }

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            while (reader.MoveToNextAttribute())
            {
                ReadCustomAttribute(reader);
            }

            // This moves from the attributes into the first child node.
            reader.Read();
            while (true)
            {
                switch (reader.LocalName)
                {
                    // Meeting "book" again inside the loop means the end tag of this element,
                    // which is consumed before returning.
                    case "book":
                        reader.Read();
                        return;
                    case "connections":
                        Connections.ReadXml(reader);
                        break;
                    case "sqlconnections":
                        RelationalConnections.ReadXml(reader);
                        break;
                    default:
                        ReadCustomElement(reader);
                        break;
                }
            }
        }

        public string GetXmlFromBook()
        {
            // Reading starts at the top-left cell. If the sheet lookup gives null, then null is
            // stored in _originalXml and returned.
            _originalXml = ReadStringAcrossCells(Workbook.Worksheets["@@TALMEVIODEFS@@"] as ExcelWorksheet, 0, 0);
            return _originalXml;
        }

        /// <summary>
        /// Cell values are joined down one column from the start cell until the first null or empty
        /// cell. For example, "&lt;book" in row 0, " a='1'/&gt;" in row 1 and an empty row 2 give
        /// "&lt;book a='1'/&gt;". The empty cell is the terminator that StoreStringAcrossCells
        /// writes.
        /// </summary>
        static string ReadStringAcrossCells(ExcelWorksheet oSheet, int startRow, int startColumn)
        {
            if (oSheet == null)
                return null;

            var oRange = oSheet.Cells[startRow, startColumn];
            StringBuilder sb = new StringBuilder();

            object nextStr= oRange.Value;
            while (nextStr != null && nextStr.ToString() != "")
            {
                sb.Append(nextStr.ToString());
                // Steps to the cell directly below, in the same column.
                oRange = oRange.Column.Cells[oRange.Row.Index + 1];
                nextStr = oRange.Value;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies _originalXml node by node into the writer. When a connections or sqlconnections
        /// start element appears, that whole subtree is skipped and the current collection is
        /// written in its place. All other content is written back as it was stored. _originalXml
        /// must already be set by GetXmlFromBook.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            using (var sReader = new StringReader(_originalXml))
            using (var reader = XmlReader.Create(sReader, TalmeVio.Xml.Serialization.SerialisableObject.GetDefaultReadSettings()))
            {
                var hasRead = reader.Read();
                while (hasRead)
                {
                    if (reader.IsStartElement("connections"))
                    {
                        // Skip already moves past the subtree, so the next iteration checks the
                        // following node without another Read.
                        reader.Skip();
                        Connections.WriteXml(writer);
                    }
                    else if (reader.IsStartElement("sqlconnections"))
                    {
                        reader.Skip();
                        RelationalConnections.WriteXml(writer);
                    }
                    else
                    {
                        writer.WriteShallowNode(reader);
                        hasRead = reader.Read();
                    }
                }
            }
        }

        /// <summary>
        /// This is the counterpart of GetXmlFromBook: it writes into the same worksheet, starting
        /// at the same top-left cell.
        /// </summary>
        public void StoreXmlInBook(string xml)
        {
            StoreStringAcrossCells(Workbook.Worksheets["@@TALMEVIODEFS@@"] as ExcelWorksheet, xml, 0, 0);
        }

        /// <summary>
        /// Splits the text into 5000-character chunks, one cell per row. For example, 12,000
        /// characters give 5000, 5000 and 2000, plus a final empty cell, in rows 0 to 3. That empty
        /// cell is where ReadStringAcrossCells stops, so leftover rows from an earlier, longer text
        /// are not read back. An empty string writes only the empty cell.
        /// </summary>
        private static void StoreStringAcrossCells(ExcelWorksheet oSheet, string str, int startRow, int startColumn)
        {
            const int SIZE = 5000;
            var items = new List<string>();
            for (int i = 0; i < str.Length; i += SIZE)
            {
                // The last chunk takes only what remains: at i = 10,000 of 12,000 that is 2000
                // characters.
                items.Add(str.Substring(i, SIZE > (str.Length - i) ? (str.Length - i) : SIZE));
            }
            items.Add(""); // Need this for some strange reason.

            // Write each line in the column below the previous.
            for (var i = 0; i < items.Count; i++)
            {
                oSheet.Cells[i, startColumn].Value = items[i];
            }
        }
        #endregion // Serialisation etc

        protected override void Dispose(bool disposing)
        {
        }

        #region Public properties

        public override Worksheet ActiveWorksheet
        {
            get { throw new System.NotImplementedException(); }
            set { throw new System.NotImplementedException(); }
        }

        public override SpreadsheetErrorCodes GetError(object value)
        {
            throw new System.NotImplementedException();
        }

        public override bool MustUnmergePartialMergesCellByCell
        {
            get { throw new System.NotImplementedException(); }
        }

        /// <summary>
        /// The DPI is fixed at 96 here and for microcharts, with nothing rendered on screen.
        /// </summary>
        public override int ClientDpi
        {
            get { return 96; }
        }

        public override string FilePath
        {
            get { return _filePath; }
        }

        public override string FullName
        {
            get { throw new System.NotImplementedException(); }
        }

        public override int MicrochartRenderDpi
        {
            get { return 96; }
        }

        /// <summary>
        /// Path.GetFileName returns null while no path has been set.
        /// </summary>
        public override string Name
        {
            get { return Path.GetFileName(_filePath); }
        }

        public override ReferenceStyles ReferenceStyle
        {
            get { throw new System.NotImplementedException(); }
            set { throw new System.NotImplementedException(); }
        }

        public override TalmeVio.Model.INameCollection Names
        {
            get { throw new System.NotImplementedException(); }
        }

        public override TalmeVio.Model.SpreadsheetFunctions.IQueryClient QueryClient
        {
            get { throw new System.NotImplementedException(); }
        }

        public override string StandardFontName
        {
            get { throw new System.NotImplementedException(); }
        }

        public override int StandardFontSize
        {
            get { throw new System.NotImplementedException(); }
        }

        #endregion // Public properties

        #region Public methods

        public override void AddTwoPassCell(string Sheet, int Row, int Column, bool supportsArray = false)
        {
            throw new System.NotImplementedException();
        }

        public override void Calculate()
        {
            throw new System.NotImplementedException();
        }

        public override void ClearRefreshFormula(string type, IRangeDrivenObject obj)
        {
            throw new System.NotImplementedException();
        }

        public override void Close()
        {
        }

        /// <summary>
        /// The new book gets a fresh, empty ExcelFile and no file path.
        /// </summary>
        public override Workbook CreateNewWorkbook()
        {
            var newBook = new SimpleWorkbook();
            newBook.SetupWorkbook();
            return newBook;
        }

        public void SetupWorkbook()
        {
            SetupWorkbookImpl();
        }

        /// <summary>
        /// The path is stored before loading, so it stays set even if ExcelFile.Load throws.
        /// </summary>
        public void SetupWorkbook(string path)
        {
            _filePath = path;
            SetupWorkbookImpl(() => { return ExcelFile.Load(path); });
        }

        /// <summary>
        /// With no factory, an empty in-memory ExcelFile is created.
        /// </summary>
        private void SetupWorkbookImpl(Func<ExcelFile> openBook = null)
        {
            Workbook = openBook != null ? openBook() : new ExcelFile();
        }

        public override void DirtyTwoPassCells(out bool AnyCellsDirtied)
        {
            throw new System.NotImplementedException();
        }

        public override System.Drawing.Image GetImage(FloatingObjectTypes floatingObjectType, string floatingObjectSheetName, string floatingObjectID, System.Drawing.SizeF sizeF)
        {
            throw new System.NotImplementedException();
        }

        public override T GetOleObject<T>(Predicate<T> predicate)
        {
            throw new System.NotImplementedException();
        }

        public override IEnumerable<T> GetOleObjects<T>()
        {
            throw new System.NotImplementedException();
        }

        public override void ResetTwoPassCells()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// This writes back to the path the book was loaded from, and GemBox picks the format from
        /// that path's extension.
        /// </summary>
        public void Save()
        {
            Workbook.Save(_filePath);
        }

        /// <summary>
        /// Only Xlsx keeps the xlsx options; every other format is saved with the xls options.
        /// </summary>
        public override void SaveAs(string path, ExcelFileFormats format)
        {
            GemBox.Spreadsheet.SaveOptions options = GemBox.Spreadsheet.SaveOptions.XlsxDefault;

            switch (format)
            {
                case ExcelFileFormats.Xlsx:
                    break;
                default:
                    options = GemBox.Spreadsheet.SaveOptions.XlsDefault;
                    break;
            }
            Workbook.Save(path, options);
        }

        public override void SaveAs(string path)
        {
            // The xlsx options are always used here, whatever the extension of path.
            SaveAs(path, ExcelFileFormats.Xlsx);
        }

        public override void SetRefreshFormula(string type, IRangeDrivenObject obj)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns true only for Xlsx and Xls; any other format throws instead of returning false.
        /// </summary>
        public override bool SupportsExcelFileFormat(ExcelFileFormats format)
        {
            switch (format)
            {
                case ExcelFileFormats.Xlsx:
                case ExcelFileFormats.Xls:
                    return true;
                default:
                    throw new ArgumentException("Inavlid ExcelFileFormats");
            }
        }

        #endregion Public methods

        /// <summary>
        /// No worksheet collection or argument information is given to the base class; both out
        /// values are null.
        /// </summary>
        protected override void CreateChildObjects(out TalmeVio.Model.WorksheetCollection worksheets, out TalmeVio.Model.Workbook.ArgumentSnifferInfo argSniffInfo)
        {
            worksheets = null;
            argSniffInfo = null;
        }

        protected override TalmeVio.Model.CubeComments.CubeCommentCollection GetCubeCommentsByKey(System.Collections.Generic.List<string> keys, bool merge, bool exactMatch)
        {
            throw new System.NotImplementedException();
        }

        protected override TalmeVio.Model.CubeComments.CubeCommentCollection GetCubeComments(string key, CubeCommentMemberCollection members, bool inclDesc, bool merge)
        {
            throw new System.NotImplementedException();
        }

        protected override DetachedRange GetDetachedRange(Func<Range> attach)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Every range lookup during loading yields null, so no range references are resolved.
        /// </summary>
        protected override Range GetRangeWhileLoading(string sheetName, string address, string name, Name.Scopes scope, bool useRangeAbs)
        {
            return null;
        }
    }
}
