/*
 * Exposes a SpreadsheetGear name list as TalmeVio names, workbook-scoped or sheet-scoped depending
 * on which constructor ran. Every indexer, Add and enumeration creates fresh WebName wrappers. Two
 * lookups of the same name therefore give separate objects, each with its own range cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SpreadsheetGear;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
  public class WebNameCollection : INameCollection
  {
    private WebBook       _book;
    private WebSheet       _sheet;
    private SpreadsheetGear.INames _names;

    /// <summary>
    /// Only the book constructor sets _book, so a sheet-scoped collection takes its workbook from
    /// the sheet.
    /// </summary>
    private bool IsWorkbookScope
    {
      get { return _book != null; }
    }

    private WebBook Workbook
    {
      get { return IsWorkbookScope ? _book : _sheet.Workbook; }
    }

    public WebNameCollection(WebBook book, INames names)
    {
      _book = book;
      _names = names;
    }

    public WebNameCollection(WebSheet sheet, INames names)
    {
      _sheet = sheet;
      _names = names;
    }

    public int Count
    {
      get { return _names.Count; }
    }

    public TalmeVio.Model.IName this[int Index]
    {
      get { return IsWorkbookScope ? new WebName(Workbook, _names[Index]) : new WebName(Workbook, _sheet, _names[Index]); }
    }

    public TalmeVio.Model.IName this[string Name]
    {
      // Searches the enumerator in order with an ordinal, case-sensitive comparison. The first
      // match wins, and a missing name gives null.
      get { return this.FirstOrDefault(n => n.Name == Name); }
    }

    public TalmeVio.Model.IName this[string Name, StringComparison comparer]
    {
      get { return this.FirstOrDefault(n => string.Equals(n.Name, Name, comparer)); }
    }

    public TalmeVio.Model.IName Add(string Name, string Formula, ReferenceStyles RefStyle)
    {
      // Any style other than A1 is passed as R1C1.
      SpreadsheetGear.ReferenceStyle refStyle = (RefStyle == ReferenceStyles.A1) ? SpreadsheetGear.ReferenceStyle.A1 : SpreadsheetGear.ReferenceStyle.R1C1;

      SpreadsheetGear.IName sgName = _names.Add(Name, Formula, refStyle);

      return IsWorkbookScope ? new WebName(Workbook, sgName) : new WebName(Workbook, _sheet, sgName);
    }

    public IEnumerator<TalmeVio.Model.IName> GetEnumerator()
    {
      if (IsWorkbookScope)
      {
        foreach (SpreadsheetGear.IName name in _names)
        {
          yield return new WebName(Workbook, name);
        }
      }
      else
      {
        foreach (SpreadsheetGear.IName name in _names)
        {
          yield return new WebName(Workbook, _sheet, name);
        }
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
