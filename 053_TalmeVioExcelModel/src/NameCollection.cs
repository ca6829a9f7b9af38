/*
 * Wraps Excel's defined names, at workbook or worksheet scope, behind the model's name interfaces.
 * The collection takes the Names object from whichever parent it is given, hands out ExcelName
 * wrappers that remember the same parent, and adds names with a retry that localizes the formula.
 * Every call into Excel runs inside an ExcelSafeLocale scope that is disposed when the call
 * returns. ExcelName forwards its properties to the underlying Name and caches the resolved range
 * until its definition is changed through that wrapper.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace TalmeVio.Excel.Model
{
    public class NameCollection : TalmeVio.Model.INameCollection
    {
        /// <summary>
        /// Only the parent passed to the constructor used is set; the other stays null, and that
        /// choice decides which ExcelName constructor CreateName calls.
        /// </summary>
        private readonly Workbook _parentWorkbook;
        private readonly Worksheet _parentWorksheet;

        private readonly Names _excelNames;

        public NameCollection(Workbook parentWorkbook)
        {
            _parentWorkbook = parentWorkbook;

            _excelNames = _parentWorkbook.ExcelWorkbook.Names;
        }

        public NameCollection(Worksheet parentWorksheet)
        {
            _parentWorksheet = parentWorksheet;

            _excelNames = _parentWorksheet.ExcelWorksheet.Names;
        }

        /// <summary>
        /// Worksheet-scoped collections reach the workbook through their sheet, which Add needs for
        /// formula localization.
        /// </summary>
        Workbook Workbook => _parentWorkbook ?? _parentWorksheet.Workbook;

        ExcelName CreateName(Name name)
        {
            if (_parentWorkbook != null)
            {
                return new ExcelName(_parentWorkbook, name);
            }
            else
            {
                return new ExcelName(_parentWorksheet, name);
            }
        }

        public int Count
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return _excelNames.Count;
                }
            }
        }

        public TalmeVio.Model.IName this[int Index]
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    // The model index is zero-based while Excel's Names.Item is one-based, so
                    // index 0 fetches Item(1). Each access builds a new ExcelName wrapper, so
                    // range caches are not shared between calls.
                    return CreateName(_excelNames.Item(Index + 1));
                }
            }
        }

        /// <summary>
        /// The comparison argument is ignored; the lookup is whatever Excel's Names.Item does with
        /// the name.
        /// </summary>
        public TalmeVio.Model.IName this[string Name, StringComparison comparer] => this[Name];

        public TalmeVio.Model.IName this[string Name]
        {

            get
            {
                // A name Excel cannot find makes Item throw; that, like any other failure, becomes
                // a null result instead of an exception.
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    Name n;
                    try
                    {

                        n = _excelNames.Item(Name);
                    }
                    catch
                    {
                        n = null;
                    }

                    return n == null ? (TalmeVio.Model.IName)null : CreateName(n);
                }
            }
        }

        public TalmeVio.Model.IName Add(string Name, string Formula, TalmeVio.Model.ReferenceStyles RefStyle)
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                Name excelName;

                // For both reference styles the formula is first passed as given; if Excel rejects
                // it, it is localized through the workbook's query engine and tried once more, and
                // a second failure propagates to the caller.
                switch (RefStyle)
                {
                    case TalmeVio.Model.ReferenceStyles.A1:
                        try
                        {
                            excelName = _excelNames.Add(Name, Formula);
                        }

                        catch
                        {
                            Formula = Workbook.QueryEngine.SpreadsheetCommon.LocalizeFormula(Formula);
                            excelName = _excelNames.Add(Name, Formula);
                        }
                        break;
                    case TalmeVio.Model.ReferenceStyles.R1C1:
                        try
                        {
                            excelName = _excelNames.Add(Name: Name, RefersToR1C1: Formula);
                        }

                        catch
                        {
                            Formula = Workbook.QueryEngine.SpreadsheetCommon.LocalizeFormula(Formula);
                            excelName = _excelNames.Add(Name: Name, RefersToR1C1: Formula);
                        }
                        break;
                    default:
                        // Any value other than A1 or R1C1 is rejected before Excel is touched.
                        throw new InvalidEnumArgumentException(nameof(RefStyle), (int)RefStyle, typeof(TalmeVio.Model.ReferenceStyles));
                }

                return CreateName(excelName);
            }
        }


        /// <summary>
        /// Count is re-read on every loop pass, so names added or deleted while enumerating change
        /// where the loop stops.
        /// </summary>
        public IEnumerator<TalmeVio.Model.IName> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ExcelName : TalmeVio.Model.IName
    {
        private readonly Workbook _parentWorkbook;
        private readonly Worksheet _parentWorksheet;

        private readonly Name _name;

        public ExcelName(Workbook parentWorkbook, Name name)
        {
            _parentWorkbook = parentWorkbook;
            _name = name;
        }

        public ExcelName(Worksheet parentWorksheet, Name name)
        {
            _parentWorksheet = parentWorksheet;
            _name = name;
        }

        public string Name
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return _name.Name;
                }
            }
        }

        /// <summary>
        /// A definition whose text contains #REF! points at deleted cells, so no range lookup is
        /// attempted for it.
        /// </summary>
        bool IsValidRange
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return !_name.RefersTo.ToString().Contains("#REF!");
                }
            }
        }

        /// <summary>
        /// _refRngSet marks that RefersToRange has been resolved, so a null _refRng after a lookup
        /// means no range rather than not yet looked up.
        /// </summary>
        bool _refRngSet = false;
        TalmeVio.Model.Range _refRng = null;

        /// <summary>
        /// Clears the cache so the next RefersToRange read resolves the new definition.
        /// </summary>
        void NameDefinitionChanged()
        {
            _refRngSet = false;
            _refRng = null;
        }

        public string RefersTo
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return (string)_name.RefersTo;
                }
            }
            set
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    _name.RefersTo = value;
                }

                // Runs after the Excel write, so if the write throws the cached range is kept.
                NameDefinitionChanged();
            }
        }

        public string RefersToR1C1
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return (string)_name.RefersToR1C1;
                }
            }
            set
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    _name.RefersToR1C1 = value;
                }

                NameDefinitionChanged();
            }
        }

        /// <summary>
        /// Resolved lazily on first read and cached: an invalid definition or an exception while
        /// building the range caches null, and later reads return that null without asking Excel
        /// again until RefersTo or RefersToR1C1 is set through this wrapper.
        /// </summary>
        public TalmeVio.Model.Range RefersToRange
        {
            get
            {
                if (!_refRngSet)
                {
                    if (IsValidRange)
                    {
                        using (ExcelSafeLocale.BeginSafeLocale())
                        {
                            try
                            {
                                // The range is built against the same workbook or worksheet parent
                                // the name was created with.
                                if (_parentWorkbook != null)
                                {
                                    _refRng = Range.CreateRange(_parentWorkbook, _name.RefersToRange);
                                }
                                else
                                {
                                    _refRng = Range.CreateRange(_parentWorksheet, _name.RefersToRange);
                                }
                            }
                            catch
                            {
                                _refRng = null;
                            }
                        }
                    }
                    else
                    {
                        _refRng = null;
                    }
                    _refRngSet = true;
                }

                return _refRng;
            }
        }

        public void Delete()
        {
            using (ExcelSafeLocale.BeginSafeLocale())
            {
                // Deleting removes the name from Excel but leaves this wrapper and its cached
                // range in place.
                _name.Delete();
            }
        }

        public string Value
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return _name.Value;
                }
            }
            set
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    _name.Value = value;
                }
            }
        }

        public bool Visible
        {
            get
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    return _name.Visible;
                }
            }
            set
            {
                using (ExcelSafeLocale.BeginSafeLocale())
                {
                    _name.Visible = value;
                }
            }
        }
    }
}
