/*
 * Presents an Excel workbook's worksheets as model Worksheet objects and keeps a cache of
 * wrappers, so the same Excel sheet keeps returning the same wrapper. Lookups go through
 * GetWorksheet, which matches by interop reference, then by name, and only then creates and caches
 * a new wrapper. Count comes from Excel, while the cache only supplies wrappers. Creation reuses a
 * sheet that already has the requested name and restores the previously active sheet afterwards.
 * Dispose disposes the cached wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Excel.Model
{
    using Excel = Microsoft.Office.Interop.Excel;
    using Model = TalmeVio.Model;

    public class WorksheetCollection : Model.WorksheetCollection, IDisposable
    {
        protected Workbook Workbook
        {
            get;
            private set;
        }

        public WorksheetCollection(Workbook oWB)
        {
            this.Workbook = oWB;
        }

        protected internal override Model.Worksheet CreateOrWrapWorksheet(string Name)
        {
            return this.CreateOrWrapWorksheet(Name, Type.Missing);
        }

        /// <summary>
        /// index is 0-based: at or past Count the sheet is appended, otherwise it goes before
        /// Excel's sheet index + 1, e.g. index 0 in a three-sheet book inserts before the first
        /// sheet.
        /// </summary>
        protected internal override Model.Worksheet CreateOrWrapWorksheet(int index, string Name)
        {
            object Before;
            if(index >= this.Count)
            {
                Before = Type.Missing;
            }
            else
            {
                Before = this.Workbook.ExcelWorkbook.Sheets[index + 1];   
            }

            return this.CreateOrWrapWorksheet(Name, Before);
        }

        private Model.Worksheet CreateOrWrapWorksheet(string Name, object Before)
        {
            using(ExcelSafeLocale.BeginSafeLocale())
            {
                // An existing sheet with this name is reused as it is, without being moved.
                Excel.Worksheet oWS = GetExistingWorksheet(Name);
                if(oWS == null)
                {
                    // With no Before position, After is set to the last worksheet so the new sheet
                    // is appended; Excel is given only one of the two positions.
                    object After = Before == Type.Missing ? this.Workbook.ExcelWorkbook.Worksheets[this.Workbook.ExcelWorkbook.Worksheets.Count] : Type.Missing;

                    // Adding a sheet activates it, so the previously active worksheet is
                    // reactivated afterwards; if a chart sheet was active the cast yields null and
                    // nothing is restored.
                    Excel.Worksheet prevActive = this.Workbook.ExcelWorkbook.ActiveSheet as Excel.Worksheet;

                    oWS = (Excel.Worksheet)this.Workbook.ExcelWorkbook.Worksheets.Add(Before, After);
                    oWS.Name = Name;

                    if(prevActive != null)
                    {
                        prevActive.Activate();
                    }
                }

                return GetWorksheet(oWS);
            }
        }

        [System.Diagnostics.DebuggerStepThrough]
        private Excel.Worksheet GetExistingWorksheet(string Name)
        {
            // Any error from the lookup by name, such as no sheet of that name, becomes null;
            // DebuggerStepThrough keeps the debugger from stepping into this method.
            try
            {
                return (Excel.Worksheet)this.Workbook.ExcelWorkbook.Worksheets[Name];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wrapper cache, compared through WorksheetComparer; lookups read it through
        /// GetValidEntries.
        /// </summary>
        private DynamicList<Model.Worksheet> _worksheetCache = new DynamicList<Model.Worksheet>(new Collections.WorksheetComparer());

        /// <summary>
        /// Adds the wrapper to the cache only if the comparer finds no equal entry; Excel itself is
        /// not changed.
        /// </summary>
        public override void Add(Model.Worksheet item)
        {
            if(!_worksheetCache.Contains((Worksheet)item))
            {
                _worksheetCache.Add((Worksheet)item);
            }
        }

        public Worksheet Add(string name, Worksheet after)
        {
            // Adds one worksheet directly after the given sheet; if renaming throws, e.g. because
            // the name is taken, the sheet keeps Excel's default name and is still wrapped, cached
            // and returned.
            Excel.Worksheet newWS = (Excel.Worksheet)Workbook.ExcelWorkbook.Worksheets.Add(System.Type.Missing, after.ExcelWorksheet, 1, Excel.XlSheetType.xlWorksheet);
            try
            {
                newWS.Name = name;
            }
            catch { };
            Worksheet ourNewWS = new Worksheet(newWS, Workbook);
            _worksheetCache.Add(ourNewWS);

            return ourNewWS;
        }

        public override void Clear()
        {
        }

        public override void CopyTo(Model.Worksheet[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public override int Count
        {
            get
            {
                // Read live from Excel, not from the cache.
                return this.Workbook.ExcelWorkbook.Worksheets.Count;
            }
        }

        public Worksheet GetWorksheet(Excel.Worksheet worksheet)
        {
            return GetWorksheet(worksheet, _worksheetCache.GetValidEntries());
        }

        private Worksheet GetWorksheet(Excel.Worksheet worksheet, IEnumerable<Model.Worksheet> worksheets)
        {
            // Two passes, first by the same interop reference and then by the same sheet name, so
            // another reference to a sheet that is already wrapped still finds its wrapper.
            foreach(Worksheet s in worksheets)
            {
                if(s.ExcelWorksheet == worksheet)
                {
                    return s;
                }
            }
            foreach(Worksheet s in worksheets)
            {
                if(s.ExcelWorksheet.Name == worksheet.Name)
                {
                    return s;
                }
            }

            // When nothing matches, a new wrapper is created and cached, so the next lookup finds
            // it.
            Worksheet ourSheet = new Worksheet(worksheet, Workbook);
            _worksheetCache.Add(ourSheet);
            return ourSheet;
        }

        public override IEnumerator<Model.Worksheet> GetEnumerator()
        {
            List<Model.Worksheet> validWorksheets = _worksheetCache.GetValidEntries().ToList();
            // When the cache holds as many valid wrappers as Excel has sheets, each sheet is
            // matched against that snapshot; otherwise each item is fetched through the indexer.
            if(validWorksheets.Count == this.Count)
            {
                return GetEnumerator_Fast(validWorksheets);
            }
            return GetEnumerator_Naive();
        }

        private IEnumerator<Model.Worksheet> GetEnumerator_Fast(List<Model.Worksheet> validWorksheets)
        {
            for(int i = 0; i < validWorksheets.Count; i++)
            {
                // Walks Excel's sheets in workbook order, 1-based, so the results follow Excel's
                // order rather than the cache's.
                yield return GetWorksheet((Excel.Worksheet)this.Workbook.ExcelWorkbook.Worksheets[i + 1], validWorksheets);
            }
        }

        private IEnumerator<Model.Worksheet> GetEnumerator_Naive()
        {
            for(int i = 0; i < this.Count; i++)
            {
                yield return this[i];
            }
        }

        public override void Insert(int index, Model.Worksheet item)
        {
            // Only the cache changes; no sheet is inserted in Excel.
            _worksheetCache.Insert(index, (Worksheet)item);
        }

        public override void RemoveAt(int index)
        {
            // Deletes the sheet in Excel; its wrapper stays in the cache.
            this[index].ExcelWorksheet.Delete();
        }

        public new Worksheet this[int index]
        {
            get
            {
                // Returns null if the base item is not this assembly's Worksheet type.
                return base[index] as Worksheet;
            }
        }

        protected override Model.Worksheet GetItemAtIndex(int index)
        {
            // Converts the 0-based index to Excel's 1-based one and wraps the sheet through the
            // cache.
            return GetWorksheet((Excel.Worksheet)this.Workbook.ExcelWorkbook.Worksheets[index + 1]);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cached wrappers are disposed only on an explicit Dispose; the finalizer leaves them
            // alone because they may already have been finalized.
            if(disposing)
            {
                foreach(Model.Worksheet s in _worksheetCache)
                {
                    ((Worksheet)s).Dispose();
                }
            }
        }

        ~WorksheetCollection()
        {
            Dispose(false);
        }
    }
}
