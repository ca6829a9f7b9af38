/*
 * A string-to-string dictionary with report parent support takes the XML element names for the
 * collection, each item, the key and the value in its constructor. WriteXml emits one item element
 * per pair with key and value children, and ReadXml clears the dictionary and rebuilds it from
 * that layout. The Xml, LoadXml and SaveXml members pass through to the SerialisableObject
 * helpers.
 */
using System.Collections.Generic;
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
  public class ReportObjectDictionary : Dictionary<string, string>, IReportObject
  {
    private string _CollectionNodeName;
    private string _ItemNodeName;
    private string _KeyName;
    private string _ValueName;

    public ReportObjectDictionary(string CollectionNodeName, string ItemNodeName, string KeyName, string ValueName)
    {
      _CollectionNodeName = CollectionNodeName;
      _ItemNodeName = ItemNodeName;
      _KeyName = KeyName;
      _ValueName = ValueName;
    }

    #region File Access
    public string Xml { get { return SerialisableObject.GetXml(this); } set { SerialisableObject.SetXml(this, value); } }

    public void LoadXml(string Path) { SerialisableObject.LoadXml(this, Path); }
    public void SaveXml(string Path) { SerialisableObject.SaveXml(this, Path); }
    #endregion

    #region ISerializable
    public void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement(_CollectionNodeName);
      foreach (KeyValuePair<string, string> item in this)
      {
        writer.WriteStartElement(_ItemNodeName);
        writer.WriteElementString(_KeyName, item.Key);
        writer.WriteElementString(_ValueName, item.Value);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    public void ReadXml(System.Xml.XmlReader reader)
    {
      // Clear items prior to deserialising from file
      Clear();

      if (reader.LocalName != _CollectionNodeName)
      {
        throw new Exception("Unexpected Node");
      }

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }
      else
      {
        reader.Read();
      }

      string key = null;
      string value = null;

      // The item start and end tags both carry the item name, so this flag flips on each one. It
      // is true after the opening tag and false after the closing tag, and that is when the pair
      // read in between is added.
      bool alternate = false;

      while (true)
      {
        if (reader.LocalName == _CollectionNodeName)
        {
          reader.Read();
          return;
        }
        else if (reader.LocalName == _ItemNodeName)
        {
          alternate = !alternate;
          if (!alternate)
          {
            // Dictionary.Add throws on a repeated key, so a file with the same key twice fails to
            // load.
            Add(key, value);
          }
          reader.Read();
        }
        else if (reader.LocalName == _KeyName)
        {
          key = reader.ReadElementContentAsString();
        }
        else if (reader.LocalName == _ValueName)
        {
          value = reader.ReadElementContentAsString();
        }
        else
        {
          reader.Skip();
        }
      }
    }
    #endregion

    #region IReportObject
    public IReportObject Parent { get; set; }
    #endregion

    #region IXmlSerializable
    public System.Xml.Schema.XmlSchema GetSchema()
    {
      // Returning null is the usual IXmlSerializable answer when no schema is supplied.
      return null;
    }
    #endregion
  }
}
