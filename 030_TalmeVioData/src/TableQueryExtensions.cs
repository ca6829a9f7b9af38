/*
 * Saves any ITableQuery inside a tablequery wrapper element and restores it by picking a concrete
 * class from the name of the wrapper's first child. A null query writes an empty wrapper, which
 * ReadTableQuery turns back into null. Other queries serialise themselves through
 * IXmlSerializable, except Report, which uses its own two-argument WriteXml.
 */
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data
{
  public static class TableQueryExtensions
  {
    public static void WriteTableQuery(this XmlWriter writer, ITableQuery query)
    {
      writer.WriteStartElement("tablequery");

      if (query != null)
      {
        // Non-Report queries are cast to IXmlSerializable, so a query that does not implement it
        // throws InvalidCastException.
        if (query is Report)
        {
          ((Report)query).WriteXml(writer, false);
        }
        else
        {
          ((IXmlSerializable)query).WriteXml(writer);
        }
      }

      writer.WriteEndElement();
    }

    /// <summary>
    /// Expects the reader on the tablequery start element and leaves it past the wrapper. The
    /// child's own ReadXml must stop on the wrapper's end tag for the final Read to land correctly.
    /// </summary>
    public static ITableQuery ReadTableQuery(this XmlReader reader)
    {
      ITableQuery query = null;

      if (reader.IsEmptyElement)
      {
        reader.Read();   // Move Forward, this ensures the next node is a working node
        return query;
      }

      reader.Read();

      switch (reader.Name)
      {
        case "tabularreport":
          query = new TabularReport();
          ((IXmlSerializable)query).ReadXml(reader);
          break;

        case "odataquery":
          query = new ODataQuery();
          ((IXmlSerializable)query).ReadXml(reader);
          break;

        case "restquery":
          query = new RestQuery();
          ((IXmlSerializable)query).ReadXml(reader);
          break;
        // The oledbquery element name is read as a SqlQuery.
        case "oledbquery":
          query = new SqlQuery();
          ((IXmlSerializable)query).ReadXml(reader);
          break;

        case "report":
          query = new Report();
          ((IXmlSerializable)query).ReadXml(reader);
          break;

        case "joinedquery":
          query = new JoinedQuery();
          ((IXmlSerializable)query).ReadXml(reader);
          break;
        
        case "querystoredindb":
          query = new QueryStoredInDataSource();
          ((IXmlSerializable) query).ReadXml(reader);
          break;

        // Names not listed go to ReadUnknownElement; a result that is not an ITableQuery becomes
        // null through the as cast.
        default:
          query = SerialisableObject.ReadUnknownElement(null, reader) as ITableQuery;
          break;
      }

      reader.Read(); // Move Forward, this ensures the next node is a working node

      return query;
    }

    /// <summary>The element names written here.</summary>
    public enum XmlElements
    {
      tablequery
    }
  }
}
