/*
 * Wraps a SpreadsheetGear defined name for the TalmeVio model and ties it to a WebBook and, where
 * known, a WebSheet. RefersToRange builds a model Range on first use and caches it until RefersTo
 * or RefersToR1C1 is set.
 */
using System;
using System.Diagnostics;
using SpreadsheetGear;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
  [DebuggerDisplay("Name = {Name}")]
  public class WebName : TalmeVio.Model.IName
  {
    private WebBook _book;
    private WebSheet _sheet;

    private SpreadsheetGear.IName _name;

    internal WebName(WebBook book, SpreadsheetGear.IName name)
    {
      _book  = book;
      _name  = name;
      // The sheet is looked up by worksheet name only when the name refers to a range; otherwise
      // _sheet stays null.
      if (_name.RefersToRange != null)
        _sheet = _book.WebSheets[_name.RefersToRange.Worksheet.Name];
    }

    internal WebName(WebBook book, WebSheet sheet, SpreadsheetGear.IName name)
    {
      _book  = book;
      _sheet = sheet;
      _name  = name;
    }

    public string Name
    {
      get { return _name.Name; }
    }

    public string Value
    {
      get { throw new NotImplementedException(); }
    }

    /// <summary>
    /// _refRngSet marks the cache as filled, so a name that refers to no range caches null rather
    /// than being checked again on every read.
    /// </summary>
    private bool _refRngSet;
    private TalmeVio.Model.Range _refRng;

    private void NameDefinitionChanged()
    {
      _refRngSet = false;
      _refRng    = null;
    }

    public string RefersTo
    {
      get { return _name.RefersTo; }
      set
      {
        _name.RefersTo = value;
        NameDefinitionChanged();
      }
    }

    public string RefersToR1C1
    {
      get { return _name.RefersToR1C1; }
      set
      {
        _name.RefersToR1C1 = value;
        NameDefinitionChanged();
      }
    }

    public bool Visible
    {
      get { return _name.Visible; }
      set
      {
        _name.Visible = value;
      }
    }

    public TalmeVio.Model.Range RefersToRange
    {
      get
      {
        if (!_refRngSet)
        {
          if (_name.RefersToRange == null)
            _refRng    = null;
          else
            _refRng    = new Range(_book, _sheet, _name.RefersToRange);

          _refRngSet = true;
        }
        return _refRng;
      }
    }

    /// <summary>
    /// After Delete the wrapper holds no name and must not be used again.
    /// </summary>
    public void Delete()
    {
      _name.Delete();
      _name = null;
    }
  }
}
