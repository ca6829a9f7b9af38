/*
 * Defines serialisable link records that tie a report object to a dimension by unique name, or to
 * a tabular column or hierarchy by table plus column or hierarchy name, along with collections
 * that look links up by those keys. Each link writes a "reportdimensionlink" element that stores
 * the link type as the enum's integer. Reading accepts child elements in any order, skips unknown
 * nodes and stops after consuming its own end tag. TabularColumnLink keys come from GetNames,
 * which the constructor and IsMatch share, so stored and queried keys are built the same way.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;


using TalmeVio.Resources;
using TalmeVio.Xml;

namespace TalmeVio.Model
{
  /// <summary>
  /// Members are persisted by their integer position (MeasureLink is 0, HierarchyLink 1, and so
  /// on). Inserting or reordering members changes the meaning of saved XML.
  /// </summary>
  public enum ReportObjectLinkItemType { MeasureLink, HierarchyLink, ColumnLink, MemberResults, MemberSelections, CustomMemberSelection, Master, Value, MapObjectValue }

  public abstract class ReportObjectLinkItem : SerialisableObject
  {
    public ReportObjectLinkItemType LinkType
    {
      get; set;
    }

    protected ReportObjectLinkItem()
      : base()
    {
    }
  }

  public class ReportDimensionLink : ReportObjectLinkItem
  {
    public string UniqueName
    {
      get; set;
    }

    public ReportDimensionLink()
      : base()
    {
    }

    public ReportDimensionLink(string strUniqueName, ReportObjectLinkItemType oLinkType)
      : this()
    {
      UniqueName = strUniqueName;
      LinkType = oLinkType;
    }

    #region SerialisableObject Members

    /// <summary>
    /// Writes the object as XML
    /// </summary>
    /// <param name="writer">The XML writer</param>
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("reportdimensionlink");
      // LinkType goes out as its numeric value, so ColumnLink is written as "2".
      writer.WriteElementString("linktype", ((int)LinkType).ToString());
      writer.WriteElementString("uniquename", UniqueName);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Generates an object from its XML representation.
    /// </summary>
    /// <param name="reader"></param>
    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "reportdimensionlink")
      {
        throw new Exception("Unexpected Node");
      }
      // IsEmptyElement must be read before any Read call moves the reader. A self-closing element
      // is consumed whole and leaves the properties unchanged.
      bool isEmpty = reader.IsEmptyElement;
      if (isEmpty)
      {
        reader.Read();
        return;
      }

      reader.Read();
      // read the values we expect
      while (true)
      {
        // Whitespace and any node without a matching local name reach Skip. The loop ends only on
        // the closing reportdimensionlink tag, which is consumed so the caller resumes after this
        // element.
        switch (reader.LocalName)
        {
          case "reportdimensionlink":
            reader.Read();
            return;
          case "linktype":
            LinkType = (ReportObjectLinkItemType)reader.ReadElementContentAsInt();
            continue;
          case "uniquename":
            UniqueName = reader.ReadElementContentAsString();
            continue;
        }
        reader.Skip();
      }
    }

    #endregion SerialisableObject Members
  }

  public class TabularColumnLink : ReportObjectLinkItem
  {
    string _tableName;
    string _columnName;
    string _hierarchyName;

    #region Constructors
    public TabularColumnLink()
      : base()
    {
    }

    /// <summary>
    /// Stores the table name plus the key parts computed by GetNames, in the same shape IsMatch
    /// later compares against.
    /// </summary>
    public TabularColumnLink(TalmeVio.Data.TabularDefinition.MemberColumn col, ReportObjectLinkItemType oLinkType)
      : this()
    {
      GetNames(col, out var colName, out var hierName);
      _tableName = col.TableName;
      _columnName = colName;
      _hierarchyName = hierName;
      LinkType = oLinkType;
    }
    #endregion

    public bool IsMatch(TalmeVio.Data.TabularDefinition.MemberColumn col)
    {
      GetNames(col, out var colName, out var hierName);
      // All three parts must be equal under ordinal comparison. Because null equals null, the
      // unused part compares equal for two columns of the same kind.
      return _tableName == col.TableName && _columnName == colName && _hierarchyName == hierName;
    }

    /// <summary>
    /// A HierarchyColumn is keyed by its hierarchy name with a null column name, and any other
    /// column by its column name with a null hierarchy name. A column and a hierarchy with the same
    /// text therefore never match.
    /// </summary>
    static void GetNames(TalmeVio.Data.TabularDefinition.MemberColumn col, out string colName, out string hierName)
    {
      if (!(col is TalmeVio.Data.TabularDefinition.HierarchyColumn hierCol))
      {
        colName = col.ColumnName;
        hierName = null;
      }
      else
      {
        colName = null;
        hierName = hierCol.HierarchyName;
      }
    }

    #region SerialisableObject Members

    /// <summary>
    /// Writes the object as XML
    /// </summary>
    /// <param name="writer">The XML writer</param>
    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      // Uses the same element name as ReportDimensionLink, and its ReadXml expects that name too.
      writer.WriteStartElement("reportdimensionlink");
      writer.WriteElementString("linktype", ((int)LinkType).ToString());
      writer.WriteElementString("table", _tableName);
      // Null or empty names are omitted. After ReadXml the absent part stays null, matching what
      // GetNames yields for the other kind.
      if (!string.IsNullOrEmpty(_columnName)) writer.WriteElementString("column", _columnName);
      if (!string.IsNullOrEmpty(_hierarchyName)) writer.WriteElementString("hierarchy", _hierarchyName);
      writer.WriteEndElement();
    }

    /// <summary>
    /// Generates an object from its XML representation.
    /// </summary>
    /// <param name="reader"></param>
    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "reportdimensionlink")
      {
        throw new Exception("Unexpected Node");
      }
      bool isEmpty = reader.IsEmptyElement;
      if (isEmpty)
      {
        reader.Read();
        return;
      }

      reader.Read();
      // read the values we expect
      while (true)
      {
        switch (reader.LocalName)
        {
          case "reportdimensionlink":
            reader.Read();
            return;
          case "linktype":
            LinkType = (ReportObjectLinkItemType)reader.ReadElementContentAsInt();
            continue;
          case "table":
            _tableName = reader.ReadElementContentAsString();
            continue;
          case "column":
            _columnName = reader.ReadElementContentAsString();
            continue;
          case "hierarchy":
            _hierarchyName = reader.ReadElementContentAsString();
            continue;
        }
        reader.Skip();
      }
    }

    #endregion SerialisableObject Members
  }

  /// <summary>
  /// Lookups compare UniqueName with ordinal, case-sensitive equality.
  /// </summary>
  public class ReportDimensionLinkCollection : SerialisableObjectCollection<ReportDimensionLink>
  {
    public ReportDimensionLinkCollection()
      : base("reportdimensionlinks")
    {
    }

    /// <summary>
    /// Does this contain a dimension with a given ID
    /// </summary>
    /// <param name="UniqueName">The dimension ID</param>
    /// <returns>Whether or not there is a dimension with the supplied ID</returns>
    public bool HasDimension(string UniqueName)
    {
      return Exists(link => link.UniqueName == UniqueName);
    }
    /// <summary>
    /// Gets the properties for a dimension
    /// </summary>
    /// <param name="UniqueName">The dimension ID</param>
    /// <returns>The properties for the dimension</returns>
    public ReportDimensionLink GetDimensionLink(string UniqueName)
    {
      return Find(link => link.UniqueName == UniqueName);
    }

    public bool TryGetDimensionLink(string UniqueName, out ReportDimensionLink link)
    {
      // FirstOrDefault yields null when nothing matches, so the bool result mirrors whether a link
      // was found.
      link = this.FirstOrDefault(l => l.UniqueName == UniqueName);
      return link != null;
    }
  }

  /// <summary>
  /// Matching is delegated to TabularColumnLink.IsMatch, so a link is found only when both the
  /// table name and the column-or-hierarchy key agree with the given column.
  /// </summary>
  public class TabularColumnLinkCollection : SerialisableObjectCollection<TabularColumnLink>
  {
    public TabularColumnLinkCollection()
      : base("tabularcolumnlinks")
    {
    }

    public bool HasColumn(TalmeVio.Data.TabularDefinition.MemberColumn column)
    {
      return Exists(link => link.IsMatch(column));
    }
    public TabularColumnLink GetColumnLink(TalmeVio.Data.TabularDefinition.MemberColumn column)
    {
      return Find(link => link.IsMatch(column));
    }

    public bool TryGetColumnLink(TalmeVio.Data.TabularDefinition.MemberColumn column, out TabularColumnLink link)
    {
      link = this.FirstOrDefault(l => l.IsMatch(column));
      return link != null;
    }
  }
}
