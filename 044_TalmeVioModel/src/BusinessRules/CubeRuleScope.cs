/*
 * Base for rule scopes that bind a rule to members of one cube hierarchy, caching which members
 * were already tested, which ones the rule applies to, and the member list the rule specifies.
 * Subclasses supply driving ranges, member retrieval and the member checks, and build on helpers
 * here: picking untested members to query, building an OLAP report that keeps hierarchy members
 * where a calculated value is at least 0, reading its column members, and reading and writing XML
 * member lists. Refresh clears all three caches. SetCalculatedMembers must be called before
 * members are picked for querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Serilog;
using TalmeVio.Data;
using TalmeVio.Data.Readers;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
  public abstract class CubeRuleScope : SerialisableObject, ICubeRuleScope
  {
    /// <summary>
    /// Snapshot of a connection's type, server, database and cube, kept so a later connection can
    /// be compared against it.
    /// </summary>
    internal class ConnectionInfo
    {
      internal readonly ConnectionType Type;
      internal readonly string Server;
      internal readonly string Database;
      internal readonly string Cube;

      internal ConnectionInfo(Connection conn)
      {
        Type = conn.Type;
        Server = conn.Server.Value;
        Database = conn.Database.Value;
        Cube = conn.Cube.Value;
      }

      /// <summary>
      /// Type must match exactly, while server, database and cube compare case-insensitively under
      /// the current culture, so "Sales" and "SALES" count as the same cube.
      /// </summary>
      internal bool ForConnection(Connection conn)
      {
        return Type == conn.Type
          && string.Equals(this.Server, conn.Server.Value, StringComparison.CurrentCultureIgnoreCase)
          && string.Equals(this.Database, conn.Database.Value, StringComparison.CurrentCultureIgnoreCase)
          && string.Equals(this.Cube, conn.Cube.Value, StringComparison.CurrentCultureIgnoreCase);
      }
    }

    internal ConnectionInfo ConnInfo;

    /// <summary>
    /// Members already sent to a query; GetMembersToQuery skips these, so each is checked once
    /// until Refresh empties the set.
    /// </summary>
    protected HashSet<string> _membersTested = new System.Collections.Generic.HashSet<string>();
    /// <summary>
    /// Members the rule applies to, read by Applies and emptied by Refresh.
    /// </summary>
    protected HashSet<string> _membersRuleAppliesTo = new System.Collections.Generic.HashSet<string>();

    /// <summary>
    /// Built lazily by GetMemberList; null means the list has not been resolved since creation or
    /// the last Refresh.
    /// </summary>
    protected HashSet<string> _membersRuleSpecifies = null;
    /// <summary>
    /// Per-thread set of calculated member names given through SetCalculatedMembers;
    /// GetMembersToQuery reads its Value, so it must be set before that call.
    /// </summary>
    protected ThreadLocal<HashSet<string>> _calcMembers = null;

    #region ICubeRuleScope

    public string Database { get; set; }
    public string Cube { get; set; }
    public string Hierarchy { get; set; }
    public void SetCalculatedMembers(ThreadLocal<HashSet<string>> calcMembers)
    {
      _calcMembers = calcMembers;
    }
    #endregion

    #region IRangeDrivenObject

    public Guid Guid => throw new NotImplementedException();

    public bool RefreshOnDrivingCellChange => true;

    public abstract List<Range> GetDrivingRanges();

    /// <summary>
    /// Drops every cached result, so the next check and the next GetMemberList call go back to the
    /// cube.
    /// </summary>
    public void Refresh()
    {
      _membersTested.Clear();
      _membersRuleAppliesTo.Clear();
      _membersRuleSpecifies = null;
    }
    #endregion

    public bool Applies(string member)
    {
      return _membersRuleAppliesTo.Contains(member);
    }

    public void CheckMember(DataEngine de, Connection conn, string member)
    {
      CheckMembers(de, conn, new[] { member });
    }

    public abstract void CheckMembers(DataEngine de, Connection conn, IEnumerable<string> members);

    /// <summary>
    /// Keeps only members not yet tested, and leaves out calculated ones unless
    /// AllowCalculatedMembers is true; a null per-thread set excludes nothing. E.g. A, B, C with A
    /// tested and B calculated give only C. A name repeated in the input is added once for each
    /// occurrence.
    /// </summary>
    protected ListSelectionItem GetMembersToQuery(IEnumerable<string> members)
    {
      ListSelectionItem list = new ListSelectionItem();
      var calcMembers = _calcMembers.Value;
      foreach (var item in members)
      {
        if (!_membersTested.Contains(item))
        {
          if (AllowCalculatedMembers || calcMembers?.Contains(item) != true)
          {
            list.Items.Add(item);
          }
        }
      }
      return list;
    }

    private static (string, string) GetCalcNameAndCaption(DataEngine de, Connection conn, Dimension dim)
    {
      var name = Guid.NewGuid().ToString();
      var unique = de.FixMemberName(conn, name, dim.UniqueName);
      return (unique, name);
    }

    /// <summary>
    /// Puts the scope hierarchy on columns, limited to memsToQuery and filtered to members where
    /// calc is at least 0, with calc itself on rows. Gives calc a new unique name and caption, so
    /// the caller's object is changed.
    /// </summary>
    protected Report CreateFilteredReport(DataEngine de, Connection conn, ListSelectionItem memsToQuery, SelectionItem calc)
    {
      Report rep = de.BuildReport(conn, true);
      Dimension dim = rep.MeasuresDimension;
      // The calculation cannot be hosted on the scope hierarchy itself, so when that hierarchy is
      // the measures dimension, the first unused dimension other than it hosts the calculation; if
      // none is found, an exception is thrown.
      if (dim.UniqueName == Hierarchy)
      {
        // Our work around to get the correct OLAP context for the calculated member on UBO by using a hierarachy on an axis
        var newDim = rep.Axes[Axes.Unused].Dimensions.FirstOrDefault(d => d.UniqueName != Hierarchy);
        if (newDim == null)
        {
          throw new Exception($"Could not find hierarchy for calculation, {this.Hierarchy} in in use.");
        }

        dim = newDim;
      }
      var (unique, name) = GetCalcNameAndCaption(de, conn, dim);
      ((OlapObject)calc).UniqueName = unique;
      ((OlapObject)calc).Caption = name;

      rep.CustomSelectionItemMemberMode = CustomSelectionItem.MemberModes.Validate;

      Dimension hierDim = rep.FindDimension(Hierarchy);
      hierDim.Move(Axes.Columns);

      hierDim.MemberSelections.Add(new MemberSelection(memsToQuery));

      Filter filter = new Filter();
      filter.FilterOperation = new ComparisonOperatorVariable(ComparisonOperators.GreaterThanOrEqualTo);
      filter.Value = new DoubleVariable(0);

      // The filter's left side uses its own instance of the host dimension, holding a plain member
      // that carries calc's new name and caption.
      Dimension measures = de.InitDimension(conn, dim.UniqueName);
      Member calced = new Member() { Caption = calc.Caption, UniqueName = calc.UniqueName };
      measures.MemberSelections.Add(new MemberSelection(calced));
      filter.LeftDimensions.Add(measures);

      hierDim.MemberSets[0].SetFunctions.Add(filter);

      // An empty MDX set on the filter axis means no slicer narrows the query.
      rep.Axes[Axes.Filters].MdxOverride = new StringVariable("{ }");

      dim.Move(Axes.Rows);
      dim.MemberSelections.Add(new MemberSelection(calc));
      return rep;
    }

    /// <summary>
    /// Returns the members of the single dimension on the column axis, or null when there is no
    /// column axis or it holds more than one dimension, so callers must handle null.
    /// </summary>
    protected static IEnumerable<string> ExecuteReport(DataEngine de, Report rep)
    {
      var reader = new MemberReader();
      de.ExecuteQueryReader(rep, reader);
      if (reader.AxisDimensions.TryGetValue(Axes.Columns, out var cols) && cols.Count == 1)
      {
        return cols[0];
      }

      return null;
    }
    protected static void WriteMemberList(XmlWriter writer, List<IVariable> members, string listElementName, string elementName)
    {
      writer.WriteStartElement(listElementName);
      foreach (var value in members)
      {
        value.WriteXml(writer, elementName);
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// Reads back what WriteMemberList writes. An empty list element gives an empty list; otherwise
    /// each child is read, and only IVariable items whose Name equals elementName are kept. The
    /// reader is left just past the list's closing tag.
    /// </summary>
    protected List<IVariable> ReadMemberList(XmlReader reader, string listElementName, string elementName)
    {
      if (reader.LocalName != listElementName)
      {
        throw new Exception("Unexpected Node");
      }

      bool isEmpty = reader.IsEmptyElement;
      var members = new List<IVariable>();

      if (isEmpty)
      {
        reader.Read(); //move past the empty element
        return members;
      }

      reader.Read(); //move past the start element
      while (true)
      {
        if(reader.LocalName == listElementName)
        {
          reader.Read();//get off end element
          return members;
        }
        if(ReadUnknownElement(reader) is IVariable v && v.Name == elementName)
        {
          members.Add(v);
        }

      }
    }

    /// <summary>
    /// Subclasses return true to let calculated members through GetMembersToQuery.
    /// </summary>
    public virtual bool AllowCalculatedMembers
    {
      get { return false; }
    }

    /// <summary>
    /// Resolves the list once and caches it as a set, so duplicates collapse and order is lost; the
    /// cache lasts until Refresh. If retrieval throws, the cache stays null and the next call tries
    /// again.
    /// </summary>
    public IEnumerable<string> GetMemberList(DataEngine de, Connection conn)
    {
      if (_membersRuleSpecifies == null)
      {
        _membersRuleSpecifies = new HashSet<string>(RetrieveMemberList(de, conn));
      }
      return _membersRuleSpecifies;
    }

    protected abstract IEnumerable<string> RetrieveMemberList(DataEngine de, Connection conn);

    /// <summary>
    /// Lazily yields explicit members first, either a string or each string of an array, then
    /// members from searches, MDX sets and MDX members, querying only for collections that are
    /// non-empty. Any other member kind throws ArgumentException when enumeration reaches it.
    /// </summary>
    protected static IEnumerable<string> RetrieveMemberList(DataEngine de, Connection conn, ICubeSetRuleScope cubset)
    {
      foreach (var item in cubset.Members)
      {
        if (item is IVariable<string> mv)
        {
          yield return mv.Value;
        }
        else if (item is IVariable<string[]> mlv)
        {
          foreach (var value in mlv.Value)
          {
            yield return value;
          }
        }
        else
        {
          throw new ArgumentException();
        }
      }

      if (cubset.Searches.Count > 0)
      {
        foreach (var result in GetSearchMembersList(de, conn, cubset))
        {
          yield return result;
        }
      }

      if (cubset.MdxSets.Count > 0)
      {
        foreach (var result in GetMdxSetMembersList(de, conn, cubset))
        {
          yield return result;
        }
      }
      if (cubset.MdxMembers.Count > 0)
      {
        foreach (var result in GetMdxMembersList(de, conn, cubset))
        {
          yield return result;
        }
      }
    }

    /// <summary>
    /// Puts the scope hierarchy on columns with all of its members, calculated ones included, and
    /// then runs one query per search on the same report.
    /// </summary>
    private static IEnumerable<string> GetSearchMembersList(DataEngine de, Connection conn, ICubeSetRuleScope cubset)
    {
      Report rep = de.BuildReport(conn, true);
      Dimension dim = rep.FindDimension(cubset.Hierarchy);
      dim.Move(Axes.Columns);
      dim.MemberSelections.Add(new MemberSelection(new HierarchyMembers { IncludedCalculatedMembers = true }));

      // by default, our "Search" functionality unfortunately ignores any calculated members
      // So by adding a dummy calc member as a work around, we can trick the "Search" functionality into including them
      if (dim.DimensionType != DimensionTypes.Date && de.GetProviderSupportsProp(conn, "WITH_MEMBERS_SUPPORT"))
      {
        Dimension measures = rep.MeasuresDimension;
        var searcher = new ServerCalculatedMember();
        searcher.Caption = "XL3Searcher";
        searcher.UniqueName = de.FixMemberName(conn, searcher.Caption, measures.UniqueName);
        searcher.Mdx = "Null";
        measures.MemberSelections.Add(new MemberSelection(searcher));
        measures.Move(Axes.Rows);
      }

      foreach (var search in cubset.Searches)
      {
        // always reset the members selected in the dimension
        dim.SetFunctions.Clear();
        dim.SetFunctions.Add(search);
        var reader = new MemberInfoReader();
        de.ExecuteQueryReader(rep, reader);
        // Only the first column dimension is read; a search with no result adds nothing, and a
        // member found by two searches is yielded twice.
        if (reader.AxisMembers.TryGetValue(Axes.Columns, out var cols) && cols.Count > 0)
        {
          foreach (var member in cols[0])
          {
            yield return member.UniqueName;
          }
        }
      }
    }

    private static IEnumerable<string> GetMdxSetMembersList(DataEngine de, Connection conn, ICubeSetRuleScope cubset)
    {
      Report rep = de.BuildReport(conn, true);
      Dimension dim = rep.FindDimension(cubset.Hierarchy);
      dim.Move(Axes.Columns);
      // by default, our "Search" functionality unfortunately ignores any calculated members
      // So by adding a dummy calc member as a work around, we can trick the "Search" functionality into including them
      if (dim.DimensionType != DimensionTypes.Date && de.GetProviderSupportsProp(conn, "WITH_MEMBERS_SUPPORT"))
      {
        Dimension measures = rep.MeasuresDimension;
        var searcher = new ServerCalculatedMember();
        searcher.Caption = "XL3Searcher";
        searcher.UniqueName = de.FixMemberName(conn, searcher.Caption, measures.UniqueName);
        searcher.Mdx = "Null";
        measures.MemberSelections.Add(new MemberSelection(searcher));
        measures.Move(Axes.Rows);
      }
      foreach (var mdxset in cubset.MdxSets)
      {
        // Same report setup as the search path, but each MDX set replaces the hierarchy's member
        // selection; sets that IsMdxColonSet does not accept are skipped without error.
        if (de.IsMdxColonSet(conn, mdxset, out var newmdx, out var _))
        {
          dim.MemberSelections.Clear();
          dim.MemberSelections.Add(new MemberSelection(new MdxStringSelectionItem(newmdx)));
          var reader = new MemberInfoReader();
          de.ExecuteQueryReader(rep, reader);
          if (reader.AxisMembers.TryGetValue(Axes.Columns, out var cols) && cols.Count > 0)
          {
            foreach (var member in cols[0])
            {
              yield return member.UniqueName;
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs no query: each MDX member that IsMdxColonMember accepts and that yields a non-empty
    /// name becomes a unique name in the scope hierarchy.
    /// </summary>
    private static IEnumerable<string> GetMdxMembersList(DataEngine de, Connection conn, ICubeSetRuleScope cubset)
    {
      foreach (var mm in cubset.MdxMembers)
      {
        if (de.IsMdxColonMember(conn, mm, out var _, out var name))
        {
          if (!name.IsNullOrEmpty())
          {
            yield return de.FixMemberName(conn, name, cubset.Hierarchy);
          }
        }
      }
    }

  }

}
