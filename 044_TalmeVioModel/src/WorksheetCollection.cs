/*
 * Base for a workbook's sheet list. Subclasses supply the storage through the abstract Add,
 * Insert, RemoveAt, GetItemAtIndex and enumerator, and create or wrap sheet objects through
 * CreateOrWrapWorksheet. On top of that it provides name lookups, IndexOf/Contains/Remove by sheet
 * name, duplicate-name checks for Add and Insert, filtering of user sheets, temporary switching of
 * cell-grid synchronisation, and XML save and load of every sheet inside one sheets element.
 * Loading either clears and rebuilds the list or, when a subclass turns ClearWorksheetsWhenLoading
 * off, reuses sheets already present by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public abstract class WorksheetCollection : IList<Worksheet>, ISerialisableObject, IXmlSerializable, TalmeVio.Extensions.IWorksheetCollection, IDisposable
    {
        protected internal abstract Worksheet CreateOrWrapWorksheet(string Name);
        protected internal abstract Worksheet CreateOrWrapWorksheet(int index, string Name);

        /// <summary>
        /// Exact, case-sensitive name match that returns null if no sheet matches. The overload
        /// below accepts a StringComparison for other kinds of matching.
        /// </summary>
        public Worksheet this[string Name]
        {
            get { return this.FirstOrDefault(ws => ws.Name == Name); }
        }

        public Worksheet this[string Name, StringComparison comparisonType]
        {
            get { return this.FirstOrDefault(ws => ws.Name.Equals(Name, comparisonType)); }
        }

        // Used by the Worksheets member function
        public IEnumerable<Worksheet> UserWorksheets
        {
            // An iterator, so the work is redone on each enumeration: the set of repeater sheet
            // names is rebuilt from every sheet's Repeaters each time. A sheet named in
            // Workbook.TalmeVioWorksheetNames is never returned.
            get
            {
                // Find all sheets added by the Workarea creation routines
                var allWorkAreaSheets = new HashSet<string>(this.SelectMany(ws => ws.Repeaters).Select(r => r.GetWorksheetName()));

                //Exclude TalmeVio worksheets
                foreach (var worksheet in this)
                {
                    var name = worksheet.Name;
                    var userSheet = !Workbook.TalmeVioWorksheetNames.Contains(name);

                    // Only very hidden sheets not in Workbook.TalmeVioWorksheetNames are checked
                    // further; visible or merely hidden sheets with other names are always
                    // returned.
                    if (userSheet && worksheet.Visible == Worksheet.Visibility.VeryHidden)
                    {
                        if (allWorkAreaSheets.Contains(name))
                        {
                            // if its a repeater sheet, don't give it back as a user sheet (obviously)
                            userSheet = false;
                        }
                        else if (worksheet.Cells[0, 0].Value?.ToString()?.StartsWith("MESSAGECHART_") == true)
                        {
                            // these are our special sheets shown under certain circumstances, eg oauth login link
                            userSheet = false;
                        }
                    }

                    if (userSheet)
                    {
                        yield return worksheet;
                    }
                }
            }
        }

        /// <summary>
        /// Set the CellGrid.IsSynchronised for all the worksheets and restores the original value when disposed.
        /// </summary>
        /// <param name="sync">Whether synchronisation should be on or off for all the worksheets, default is true (on).</param>
        public IDisposable SynchroniseCellGrids(bool sync = true)
        {
            // The flags change as soon as this is called; dispose the returned object, for example
            // with using, to put them back.
            return new CellGridsSynchroniser(this, sync);
        }

        /// <summary>
        /// Records only the first sheet's IsSynchronised before switching every sheet. On Dispose,
        /// all sheets get that single value back, even if they differed beforehand.
        /// </summary>
        private class CellGridsSynchroniser : IDisposable
        {
            private readonly WorksheetCollection _sheets;
            private readonly bool _wasSync;

            internal CellGridsSynchroniser(WorksheetCollection sheets, bool sync)
            {
                _sheets = sheets;
                _wasSync = _sheets[0].CellGrid.IsSynchronised;
                foreach (var worksheet in _sheets)
                {
                    worksheet.CellGrid.IsSynchronised = sync;
                }
            }

            /// <summary>
            /// Walks the sheets again at dispose time, so a sheet added inside the scope is also
            /// set to the saved value.
            /// </summary>
            public void Dispose()
            {
                foreach (var worksheet in _sheets)
                {
                    worksheet.CellGrid.IsSynchronised = _wasSync;
                }
            }
        }

        #region ISerializeable

        public string Xml
        {
            get { return SerialisableObject.GetXml(this); }
            set { SerialisableObject.SetXml(this, value); }
        }

        public void LoadXml(string Path)
        {
            SerialisableObject.LoadXml(this, Path);
        }

        public void SaveXml(string Path)
        {
            SerialisableObject.SaveXml(this, Path);
        }


        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void WriteXml(XmlWriter writer)
        {
            // Each sheet writes its own element inside one sheets element, which is the shape
            // ReadXml expects.
            writer.WriteStartElement("sheets");

            foreach (var worksheet in this)
            {
                worksheet.WriteXml(writer);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// A subclass overrides this to return false so that loaded sheets are merged into the
        /// existing list instead of replacing it.
        /// </summary>
        protected virtual bool ClearWorksheetsWhenLoading => true;
        public void ReadXml(XmlReader reader)
        {
            // Clearing happens before the element name is checked, so when clearing is on the list
            // is emptied even if the node turns out to be wrong.
            if (ClearWorksheetsWhenLoading)
            {
                Clear();
            }

            if (reader.LocalName != "sheets")
            {
                throw new Exception("Unexpected Node");
            }
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            reader.Read();

            while (true)
            {
                if (reader.LocalName.Equals("sheets"))
                {
                    break; //node end found
                }
                else
                {
                    // The name attribute of the current sheet element picks the sheet to create or
                    // wrap. The sheet's ReadXml must advance the reader past its element, because
                    // the loop stops only at the closing sheets tag.
                    var worksheet = CreateOrWrapWorksheet(reader.GetAttribute("name")); //don't create new in wrapper
                    // When not clearing, a sheet whose name is already present is not added again,
                    // but its XML is still loaded into the returned object. Contains compares
                    // names through IndexOf.
                    if (ClearWorksheetsWhenLoading || !Contains(worksheet))
                    {
                        Add(worksheet);
                    }
                    worksheet.ReadXml(reader);
                }
            }
            // Moves past the closing sheets tag.
            reader.Read();
        }

        #endregion

        #endregion

        #region IList<Worksheet>

        #region Smart Add

        /// <summary>
        /// Throws ArgumentException if a sheet with exactly this name exists; otherwise creates the
        /// sheet through the subclass and appends it.
        /// </summary>
        public Worksheet Add(string Name)
        {
            if (this[Name] != null)
            {
                throw new ArgumentException("Sheet " + Name + " already exists.");
            }

            var ws = CreateOrWrapWorksheet(Name);
            Add(ws);
            return ws;
        }

        /// <summary>
        /// Uses the same duplicate-name check as Add. The index is passed both to
        /// CreateOrWrapWorksheet and to the list insert.
        /// </summary>
        public Worksheet Insert(int index, string Name)
        {
            if (this[Name] != null)
            {
                throw new ArgumentException("Sheet " + Name + " already exists.");
            }

            var ws = CreateOrWrapWorksheet(index, Name);
            Insert(index, ws);
            return ws;
        }

        #endregion

        public abstract void Add(Worksheet item);
        public abstract void Clear();

        public bool Contains(Worksheet item)
        {
            return IndexOf(item) != -1;
        }

        public abstract void CopyTo(Worksheet[] array, int arrayIndex);

        public abstract int Count
        { get; }

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public bool Remove(Worksheet item)
        {
            int index = IndexOf(item);
            if (index == -1)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public abstract IEnumerator<Worksheet> GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Equality is by exact Name rather than by reference, so a different Worksheet object with
        /// the same name counts as present; Contains and Remove rely on this. A null item throws
        /// once the list has at least one sheet, because its Name is read.
        /// </summary>
        public int IndexOf(Worksheet item)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (item.Name == this[i].Name)
                {
                    return i;
                }
            }
            return -1;
        }

        public abstract void Insert(int index, Worksheet item);

        protected abstract Worksheet GetItemAtIndex(int index);


        /// <summary>
        /// Reads go to the subclass. Replacing a sheet by index is not supported and throws.
        /// </summary>
        public Worksheet this[int index]
        {
            get
            {
                return GetItemAtIndex(index);
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public abstract void RemoveAt(int index);

        #endregion

        #region IWorksheetCollection

        TalmeVio.Extensions.IWorksheet TalmeVio.Extensions.IWorksheetCollection.this[int Index]
        {
            get { return this[Index]; }
        }

        TalmeVio.Extensions.IWorksheet TalmeVio.Extensions.IWorksheetCollection.this[string Name]
        {
            get { return this[Name]; }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region used by Dispose() to dispose the WrappedWorSheets if any

        /// <summary>
        /// With disposing true, each sheet is disposed in enumeration order; with false, nothing is
        /// done here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var worksheet in this)
                {
                    worksheet.Dispose();
                }
            }
        }

        #endregion
    }

    #region WorksheetTab

    public abstract class WorksheetTab
    {
        public abstract System.Drawing.Color Color
        {
            get;
            set;
        }
    }

    #endregion
}
