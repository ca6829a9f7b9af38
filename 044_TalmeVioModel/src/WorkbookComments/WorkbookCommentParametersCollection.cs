/*
 * Holds the ranges a workbook comment depends on, as a list that is also a range-driven object
 * with its own Guid and always asks to be refreshed when a driving cell changes. It is written as
 * a commentparametercollection element holding a guid and a commentparameters wrapper of range
 * elements. Its Xml, LoadXml and SaveXml members hand the work to SerialisableObject's static
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.WorkbookComments
{
  public class WorkbookCommentParametersCollection : List<Range>, IRangeDrivenObject, IGuidObject, ISerialisableObject, IXmlSerializable
  {
    private Guid _guid;

    public WorkbookCommentParametersCollection()
    {
      _guid = Guid.NewGuid();
    }

    public WorkbookCommentParametersCollection(List<Range> ranges) : this()
    {
      Clear();
      AddRange(ranges);
    }

    public List<Range> GetDrivingRanges()
    {
      // Returns the collection itself, not a copy, so changes made through the result alter these
      // parameters.
      return this;
    }

    public bool RefreshOnDrivingCellChange
    {
      get { return true; }
    }

    #region IXmlSerialisable

    public void ReadXml(XmlReader reader)
    {
      if (reader.LocalName != "commentparametercollection")
      {
        throw new Exception("Unexpected Node");
      }

      List<Range> ranges = new List<Range>();
      // Clears first and collects ranges in a separate list that is added only at the closing tag,
      // so input that throws partway leaves the collection empty.
      Clear();

      reader.Read();
      do
      {
        switch (reader.LocalName)
        {
          case "commentparametercollection":
            AddRange(ranges);
            reader.Read();
            return;

          case "guid":
            _guid = Guid.Parse(reader.ReadElementContentAsString());
            break;

          case "commentparameters":
            // The opening and closing commentparameters tags both have this name, so a single Read
            // passes each of them.
            reader.Read();
            break;

          default:
            object obj = SerialisableObject.ReadUnknownElement(this, reader);
            if (obj != null)
            {
              if (obj is Range)
              {
                ranges.Add(obj as Range);
              }
            }
            break;
        }
      }
      while (true);
    }

    public void WriteXml(XmlWriter writer)
    {
      writer.WriteStartElement("commentparametercollection");
      writer.WriteElementString("guid", _guid.ToString());
      writer.WriteStartElement("commentparameters");
      foreach (Range range in this)
      {
        // Invalid ranges are not written, so they are gone after a save and reload.
        if (range.IsValid)
        {
          Workbook.WriteRangeElement(writer, range, false);
        }
      }
      writer.WriteEndElement();
      writer.WriteEndElement();
    }

    #endregion IXmlSerialisable

    #region IXmlSerialisable

    public Guid Guid
    {
      get
      {
        return _guid;
      }
    }

    public string Xml
    {
      get
      {
        return SerialisableObject.GetXml(this);
      }
      set
      {
        SerialisableObject.SetXml(this, value);
      }
    }


    public void LoadXml(string Path)
    {
      SerialisableObject.LoadXml(this, Path);
    }

    public void SaveXml(string Path)
    {
      SerialisableObject.SaveXml(this, Path);
    }

    public XmlSchema GetSchema()
    {
      return null;
    }

    #endregion IXmlSerialisable
  }
}
