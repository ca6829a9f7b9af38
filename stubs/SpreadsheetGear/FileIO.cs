// Stands in for SpreadsheetGear's workbook file reading and writing: hands on to ClosedXML for .xlsx files
// (values, formulas with their last results, number formats, column widths, row heights, hidden rows and columns,
// defined names);
// CSV and Unicode text are written as plain text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace SpreadsheetGear
{
    internal static class FileIO
    {
        /// <summary>
        /// Only Open XML packages can be read here, because ClosedXML's XLWorkbook throws on other
        /// content; SpreadsheetGear also opens binary .xls workbooks.
        /// </summary>
        internal static void Read(Workbook book, Stream stream)
        {
            using (var xl = new XLWorkbook(stream))
            {
                foreach (var ws in xl.Worksheets)
                {
                    var sheet = book.AddSheet(ws.Name);
                    sheet.Visible = ws.Visibility == XLWorksheetVisibility.Visible ? SheetVisibility.Visible : ws.Visibility == XLWorksheetVisibility.Hidden ? SheetVisibility.Hidden : SheetVisibility.VeryHidden;
                    foreach (var col in ws.ColumnsUsed())
                    {
                        sheet.ColumnWidths[col.ColumnNumber() - 1] = col.Width;
                        if (col.IsHidden) sheet.HiddenColumns.Add(col.ColumnNumber() - 1);
                    }
                    foreach (var row in ws.RowsUsed())
                    {
                        sheet.RowHeights[row.RowNumber() - 1] = row.Height;
                        if (row.IsHidden) sheet.HiddenRows.Add(row.RowNumber() - 1);
                    }
                    foreach (var xc in ws.CellsUsed())
                    {
                        var cell = sheet.GetCell(xc.Address.RowNumber - 1, xc.Address.ColumnNumber - 1, true);
                        if (xc.HasFormula) cell.Formula = "=" + xc.FormulaA1;
                        else cell.Value = ToValue(xc.Value);
                        if (xc.Style.NumberFormat.Format is string f && f.Length > 0) cell.GetStyle().NumberFormat = f;
                    }
                    foreach (var merged in ws.MergedRanges)
                        sheet.Merged.Add(new Range(sheet, merged.RangeAddress.FirstAddress.RowNumber - 1, merged.RangeAddress.FirstAddress.ColumnNumber - 1,
                            merged.RangeAddress.LastAddress.RowNumber - 1, merged.RangeAddress.LastAddress.ColumnNumber - 1));
                }
                foreach (var name in xl.DefinedNames)
                    book.NameItems.Add(name.Name, "=" + name.RefersTo);
            }
            book.FileFormat = FileFormat.OpenXMLWorkbook;
        }

        private static object ToValue(XLCellValue v)
        {
            switch (v.Type)
            {
                case XLDataType.Number: return v.GetNumber();
                case XLDataType.Boolean: return v.GetBoolean();
                case XLDataType.Text: return v.GetText();
                case XLDataType.DateTime: return v.GetDateTime().ToOADate();
                case XLDataType.TimeSpan: return v.GetTimeSpan().TotalDays;
                case XLDataType.Error: return Formula.Parse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                default: return null;
            }
        }

        /// <summary>
        /// Every format other than CSV and UnicodeText, Excel8 and XLS97 included, is saved as an
        /// Open XML package in this stub, whereas SpreadsheetGear writes the binary .xls format for
        /// Excel8.
        /// </summary>
        internal static void Write(Workbook book, Stream stream, FileFormat format)
        {
            if (format == FileFormat.CSV || format == FileFormat.UnicodeText)
            {
                WriteText(book, stream, format == FileFormat.CSV ? "," : "\t", format == FileFormat.CSV ? Encoding.UTF8 : Encoding.Unicode);
                return;
            }
            using (var xl = new XLWorkbook())
            {
                foreach (var sheet in book.SheetItems.Items)
                {
                    var ws = xl.Worksheets.Add(sheet.Name);
                    foreach (var w in sheet.ColumnWidths) ws.Column(w.Key + 1).Width = w.Value;
                    foreach (var h in sheet.RowHeights) ws.Row(h.Key + 1).Height = h.Value;
                    foreach (var c in sheet.HiddenColumns) ws.Column(c + 1).Hide();
                    foreach (var r in sheet.HiddenRows) ws.Row(r + 1).Hide();
                    foreach (var cell in sheet.Cells_.Values.Where(c => !c.IsBlank))
                    {
                        var xc = ws.Cell(cell.Row + 1, cell.Column + 1);
                        if (cell.Formula != null) xc.FormulaA1 = cell.Formula.Substring(1);
                        else if (cell.Value is double d) xc.Value = d;
                        else if (cell.Value is bool b) xc.Value = b;
                        else if (cell.Value is ValueError e) xc.Value = XLCellValue.FromObject(Formula.ErrorText(e));
                        else xc.Value = Convert.ToString(cell.Value);
                        if (cell.Style != null && cell.Style.NumberFormat != "General") xc.Style.NumberFormat.Format = cell.Style.NumberFormat;
                    }
                    foreach (var m in sheet.Merged) ws.Range(m.R1 + 1, m.C1 + 1, m.R2 + 1, m.C2 + 1).Merge();
                }
                foreach (var name in book.NameItems.Items)
                    xl.DefinedNames.Add(name.Name, name.RefersTo.TrimStart('='));
                var saved = new MemoryStream();
                xl.SaveAs(saved);
                WriteFormulaResults(book, saved);
                saved.Position = 0;
                saved.CopyTo(stream);
            }
        }

        /// <summary>
        /// Formula cells keep their last result beside the formula, as the engine saves them: ClosedXML writes only the
        /// formula, so each one's result is put into the saved package.
        /// </summary>
        private static void WriteFormulaResults(Workbook book, MemoryStream saved)
        {
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(saved, true))
            {
                var part = doc.WorkbookPart;
                foreach (var entry in part.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
                {
                    var sheet = book.SheetItems.Items.FirstOrDefault(s => s.Name == entry.Name.Value);
                    if (sheet == null) continue;
                    var wsPart = (DocumentFormat.OpenXml.Packaging.WorksheetPart)part.GetPartById(entry.Id.Value);
                    foreach (var c in wsPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Cell>().Where(c => c.CellFormula != null))
                    {
                        string reference = c.CellReference.Value;
                        int letters = reference.TakeWhile(char.IsLetter).Count();
                        int column = reference.Take(letters).Aggregate(0, (n, l) => n * 26 + char.ToUpperInvariant(l) - 'A' + 1);
                        var cell = sheet.GetCell(int.Parse(reference.Substring(letters)) - 1, column - 1, false);
                        if (cell == null) continue;
                        object result = Formula.CellValue(sheet, cell);
                        c.CellValue = null;
                        c.DataType = null;
                        if (result is double d) c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        else if (result is bool b) { c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(b ? "1" : "0"); c.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Boolean; }
                        else if (result is ValueError e) { c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(Formula.ErrorText(e)); c.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.Error; }
                        else if (result != null) { c.CellValue = new DocumentFormat.OpenXml.Spreadsheet.CellValue(Convert.ToString(result)); c.DataType = DocumentFormat.OpenXml.Spreadsheet.CellValues.String; }
                    }
                    wsPart.Worksheet.Save();
                }
            }
        }

        private static void WriteText(Workbook book, Stream stream, string separator, Encoding encoding)
        {
            var sheet = (Worksheet)book.ActiveWorksheet;
            var used = (Range)sheet.UsedRange;
            var writer = new StreamWriter(stream, encoding);
            for (int r = 0; r < used.RowCount; r++)
                writer.WriteLine(string.Join(separator, Enumerable.Range(0, used.ColumnCount).Select(c => used[r, c].Text)));
            writer.Flush();
        }
    }
}
