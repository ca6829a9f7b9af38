/*
 * Answers relational questions about a tabular model and builds the DAX queries for table and
 * column data. Column lookups accept a table and column pair or a single "Table[Column]" string,
 * and fall back from names to query names and captions. Relationships are parsed from the CSDL
 * metadata into rows with PK and FK table keys, cached per connection, and then walked to find
 * related tables and fact tables. Row counts, distinct counts, member paging and member searches
 * each build DAX text or a TabularReport, run it through ExecuteQueryReader into a TableReader,
 * and read the values from its rows.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Data;
using MetadataException = TalmeVio.Data.Access.MetadataException;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using static TalmeVio.Data.Properties;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Data.AnalysisServices.Dax;

namespace TalmeVio.Data.AnalysisServices
{
  /// <summary>
  /// This implements the IDataAccessor interface as ADOMD.NET, 
  /// but connects to a Tabular model.
  /// </summary>
  public abstract partial class DataAccessorBase : AccessorBase, IDataAccessor, IRawDataAccessor, IDisposable, IRelationalAccessor
  {
    //
    // Abstract members
    //





    //
    //  IRelationalAccessor methods
    //

    public Dictionary<string, string> GetTableColumn(Connection Conn, string TableName, string ColumnName)
    {
      // Only an exact, case-sensitive match on XL3_COLUMN_NAME counts here. The two-part overload
      // below also tries the query name and caption, ignoring case.
      var col = GetTableColumns(Conn, TableName).FirstOrDefault(d => d["XL3_COLUMN_NAME"] == ColumnName);
      if (col == null)
      {
        throw new MetadataException("Invalid Column Name : " + ColumnName);
      }
      return col;
    }


    /// <summary>
    /// The table is the text before the first '[' and the column is the text between that '[' and
    /// the first ']'. For example, "Sales[Amount]" gives sqbIndex 5 and eqbIndex 12, which yields
    /// ("Sales", "Amount"). Anything after the ']' is dropped.
    /// </summary>
    protected virtual (string tableId, string columnId) SplitTableAndColumnName(Connection Conn, string TableAndColumnName)
    {
      int sqbIndex = TableAndColumnName.IndexOf('[');
      int eqbIndex = TableAndColumnName.IndexOf(']');
      // This rejects input with no '[' at all and input whose first ']' comes before the first
      // '[', such as "Amount]" or "]x[".
      if (sqbIndex == -1 || eqbIndex <= sqbIndex)
      {
        throw new MetadataException("Invalid TableAndColumn Name");
      }
      string tblName = TableAndColumnName.Substring(0, sqbIndex);
      string colName = TableAndColumnName.Substring(sqbIndex + 1, eqbIndex - sqbIndex - 1);

      return (tblName, colName);
    }


    public virtual Dictionary<String, String> GetTableColumn(Connection Conn, string TableAndColumnName)
    {
      string tblName;
      List<Dictionary<string, string>> columns;
      (tblName, var colName) = SplitTableAndColumnName(Conn, TableAndColumnName);
      columns = GetTableColumns(Conn, tblName);

      // An empty column list means the table part was not a known table name. The part is then
      // treated as a query name, mapped through the table list, and looked up again; a second
      // empty result throws.
      if (columns == null || columns.Count == 0)
      {
        var tables = GetTables(Conn);
        MapQueryNamesToNames(tables, ref tblName);
        columns = GetTableColumns(Conn, tblName);
        if (columns == null || columns.Count == 0)
        {
          throw new MetadataException("Invalid Column Name : " + tblName);
        }
      }

      // The column part is compared, ignoring case, with the column's name, query name and
      // caption. The first column in list order that matches any of the three wins.
      var match = columns.FirstOrDefault(d =>
          string.Equals(d["XL3_COLUMN_NAME"], colName, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(d["XL3_COLUMN_QUERY_NAME"], colName, StringComparison.OrdinalIgnoreCase) ||
          string.Equals(d["XL3_COLUMN_CAPTION"], colName, StringComparison.OrdinalIgnoreCase)
        );
      if (match == null)
      {
        throw new MetadataException("Invalid Column Name : " + colName);
      }
      return match;
    }


    public string GetTableColumnProp(Connection Conn, string TableName, string ColumnName, string Prop)
    {
      // Prop must be a key of the column dictionary; a missing key makes the indexer throw
      // KeyNotFoundException.
      return GetTableColumn(Conn, TableName, ColumnName)[Prop];
    }


    public string GetTableColumnProp(Connection Conn, string TableAndColumnName, string Prop)
    {
      return GetTableColumn(Conn, TableAndColumnName)[Prop];
    }

    public List<Dictionary<string, string>> GetRelationships(Connection Conn)
    {
      List<Dictionary<string, string>> relations;
      // Relationship rows are cached under the tables schema's cache policy. On a miss they are
      // rebuilt from the CSDL and offered to the cache, keyed by XL3_RELATIONSHIP_KEY.
      var policy = GetCachePolicy(Conn, Schemas.Tables);
      if (!_UserCache.TryGetValues(Conn, Relationship.SchemaGuid, policy, out relations))
      {
        relations = RetrieveRelationships(Conn);
        TryCacheOlapRowset(Conn, Relationship.SchemaGuid, "XL3_RELATIONSHIP_KEY", relations);
      }
      return relations;
    }

    /// <summary>
    /// Every Association directly under the CSDL root is indexed by its Name. Then each
    /// AssociationSet inside each EntityContainer becomes one row. The set's End elements name the
    /// two entity sets, which are the tables. The referenced Association's End elements supply the
    /// multiplicities.
    /// </summary>
    protected virtual List<Dictionary<string, string>> RetrieveRelationships(Connection Conn)
    {
      List<Dictionary<string, string>> tables = GetTables(Conn);
      List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();

      XmlDocument csdl = GetCsdlMetadata(Conn);
      var nsMgr = CreateCsdlNamespaceManager(csdl);
      // ToDictionary throws if two top-level Associations share a Name.
      var allAssociations = csdl.DocumentElement.ChildNodes.OfType<XmlElement>().Where(el => el.Name == "Association").ToDictionary(a => a.Attributes["Name"].Value);

      foreach (XmlElement schema in csdl.DocumentElement.ChildNodes)
      {
        if (schema.Name == "EntityContainer")
        {
          string tblContainer = schema.Attributes["Name"].Value;

          foreach (XmlElement child in schema.ChildNodes)
          {
            if (child.Name == "AssociationSet")
            {
              string relationKey = child.Attributes["Name"].Value;

              var ends = child.SelectNodes("./End");
              GetEnds(child, out XmlElement end0, out XmlElement end1);
              string tbl0Name = end0.Attributes["EntitySet"].Value;
              string tbl1Name = end1.Attributes["EntitySet"].Value;

              // A relationship counts as active unless a bi:AssociationSet child carries
              // State="Inactive". A missing child or a missing State attribute both leave it
              // active.
              bool active = ((child.SelectSingleNode("bi:AssociationSet", nsMgr) as XmlElement)?.Attributes["State"]?.Value != "Inactive");

              Dictionary<string, string> tbl0 = tables.Find(t => t["XL3_TABLE_NAME"] == tbl0Name);
              Dictionary<string, string> tbl1 = tables.Find(t => t["XL3_TABLE_NAME"] == tbl1Name);

              var associationName = child.Attributes["Association"].Value;
              // The Association attribute is the container name, one separator character, and then
              // the bare association name. Cutting tblContainer.Length + 1 characters leaves the
              // key used in allAssociations.
              associationName = associationName.Substring(tblContainer.Length + 1);

              var association = allAssociations[associationName];
              GetEnds(association, out XmlElement aend0, out XmlElement aend1);
              XmlElement[] ae = new[] { aend0, aend1 };

              // Association ends are paired with tables by entity type, not by position, because
              // the End order in the Association need not match the End order in the
              // AssociationSet.
              XmlElement ae0 = ae.First(a => a.Attributes["Type"].Value == tbl0["XL3_ENTITY_TYPE"]);
              XmlElement ae1 = ae.First(a => a.Attributes["Type"].Value == tbl1["XL3_ENTITY_TYPE"]);

              Dictionary<string, string> tblForeign, tblPrimary;

              // The end with multiplicity "*" is the many side, which becomes the FK table; the
              // other side becomes the PK table. For example, Sales(*) with Date(1) gives FK Sales
              // and PK Date. When tbl0's end is not "*", tbl1 is taken as the FK side.
              if (ae0.Attributes["Multiplicity"].Value == "*")
              {
                tblForeign = tbl0;
                tblPrimary = tbl1;
              }
              else
              {
                tblForeign = tbl1;
                tblPrimary = tbl0;
              }

              // A relationship is one-to-one only when neither end has multiplicity "*". In that
              // case the FK/PK assignment above puts tbl1 on the FK side.
              bool is1to1 = ae0.Attributes["Multiplicity"].Value != "*" && ae1.Attributes["Multiplicity"].Value != "*";

              var dic = CreateMetadataDictionary();

              dic["XL3_RELATIONSHIP_KEY"] = relationKey;
              dic["XL3_PK_TABLE"] = tblPrimary["XL3_TABLE_NAME"];
              dic["XL3_FK_TABLE"] = tblForeign["XL3_TABLE_NAME"];
              dic["XL3_IS_ACTIVE"] = AccessorBase.BoolToSchemaString(active);
              dic["XL3_IS_1-1"] = AccessorBase.BoolToSchemaString(is1to1);

              result.Add(dic);
            }
          }
        }
      }
      return result;
    }

    /// <summary>
    /// The first two End children are taken in document order. Any further End elements are
    /// ignored, and an end that is not found stays null.
    /// </summary>
    private void GetEnds(XmlElement el, out XmlElement end0, out XmlElement end1)
    {
      end0 = end1 = null;
      foreach (XmlElement child in el.ChildNodes)
      {
        if (child.Name == "End")
        {
          if (end0 == null)
            end0 = child;
          else if (end1 == null)
            end1 = child;
        }
      }
    }

    /// <summary>
    /// tblName becomes the table's XL3_TABLE_NAME when it equals either query-name form, ignoring
    /// case; otherwise it is left as it was. The value is copied into tName because a ref parameter
    /// cannot be captured by a lambda.
    /// </summary>
    protected static void MapQueryNamesToNames(List<Dictionary<string, string>> tables, ref string tblName)
    {
      var tName = tblName;
      var match = tables.FirstOrDefault(t =>
          String.Equals(t["XL3_TABLE_QUERY_NAME"], tName, StringComparison.OrdinalIgnoreCase) ||
          String.Equals(t["XL3_TABLE_QUERY_NAME_UD"], tName, StringComparison.OrdinalIgnoreCase));
      if (match != null)
      {
        tblName = match["XL3_TABLE_NAME"];
      }
    }
    /// <summary>
    /// The table is mapped first. The column is then matched only among columns whose
    /// XL3_TABLE_NAME equals the mapped table name exactly, comparing either query-name form and
    /// ignoring case. colName is left unchanged when nothing matches.
    /// </summary>
    protected static void MapQueryNamesToNames(List<Dictionary<string, string>> tables, List<Dictionary<string, string>> columns, ref string tblName, ref string colName)
    {
      MapQueryNamesToNames(tables, ref tblName);

      string tName = tblName;
      string cName = colName;
      var match = columns.FirstOrDefault(c =>
          c["XL3_TABLE_NAME"] == tName &&
          ( String.Equals(c["XL3_COLUMN_QUERY_NAME"], cName, StringComparison.OrdinalIgnoreCase) ||
            String.Equals(c["XL3_COLUMN_QUERY_NAME_UD"], cName, StringComparison.OrdinalIgnoreCase) )
        );
      if (match != null)
      {
        colName = match["XL3_COLUMN_NAME"];
      }
    }

    //checks if tables[i] has a table which is a superset of all of the other tables.
    public List<Dictionary<string, string>> GetRelatedTables(Connection Conn, string[] Tables, Relationship.RelationshipCardinality direction)
    {
      //There are no other tables, why are we calling this function?
      if (Tables.Length == 0)
      {
        // With no tables to constrain the choice, every table is returned.
        return GetTables(Conn);
      }
      else
      {
        var relations = GetRelationships(Conn);
        //There are no related tables
        if (relations.Count == 0)
        {
          // With no relationships, nothing can narrow the result, so every table is returned.
          return GetTables(Conn);
        }
        else
        {
          // Each input table is expanded into the set of tables reachable from it in the requested
          // direction, and that set includes the table itself.
          Dictionary<string, List<string>> tableRelations = new Dictionary<string, List<string>>();
          foreach (var t in Tables)
          {
            tableRelations[t] = GetRelatedTables(relations, Conn, t, direction);

          }
          // This counts how many reachable sets each table appears in. For example, for inputs
          // {Sales, Returns} with sets {Sales, Date, Product} and {Returns, Date}, Date has count
          // 2 = Tables.Length and is the only table returned.
          var summary = new Dictionary<string, int>();
          foreach (var tblRelSet in tableRelations.Values)
            foreach (var tblRel in tblRelSet)
              if (summary.ContainsKey(tblRel))
                summary[tblRel]++;
              else
                summary[tblRel] = 1;

          return summary.Where(tblPair => tblPair.Value == Tables.Length).
                          Select(tblPair => GetTable(Conn, tblPair.Key)).ToList();

        }

      }
    }

    /// <summary>
    /// ManyToOne adds, transitively, the FK tables of relationships where this table is the PK
    /// side. OneToMany then adds, transitively, the PK tables of every table collected so far. With
    /// both flags set, the second step starts from everything the first step found.
    /// </summary>
    protected List<string> GetRelatedTables(List<Dictionary<string, string>> relations, Connection Conn, string Table, Relationship.RelationshipCardinality direction)
    {
      HashSet<string> tables = new HashSet<string>();
      tables.Add(Table);
      if (direction.HasFlag(Relationship.RelationshipCardinality.ManyToOne))
      {
        AddForeignTables(relations, tables, Table);
      }
      if (direction.HasFlag(Relationship.RelationshipCardinality.OneToMany))
      {
        // The set is copied to an array because AddPrimaryTables adds to it during the loop.
        // Enumerating a HashSet while it changes throws InvalidOperationException.
        foreach (string t in tables.ToArray())// Issue [151323]
        {
          AddPrimaryTables(relations, tables, t);
        }
      }
      return tables.ToList();
    }

    /// <summary>
    /// M:1 relationships are represented in the data with FK=the many side, PK=the 1 side.
    /// Scan the table relations to determine their type (from the POV of 'table')
    /// Add in N:1 tables.
    /// </summary>
    protected void AddForeignTables(List<Dictionary<string, string>> relations, HashSet<string> tables, string table)
    {
      // This follows relations whose XL3_PK_TABLE equals table and adds their XL3_FK_TABLE,
      // repeating from each newly added table.
      AddRelatedTables(relations, tables, table, "XL3_PK_TABLE", "XL3_FK_TABLE");
    }


    /// <summary>
    /// 1:M relationships are represented in the data with FK=the many side, PK=the 1 side.
    /// Scan the table relations to determine their type (from the POV of 'table')
    /// Add in 1:N tables
    /// </summary>
    protected void AddPrimaryTables(List<Dictionary<string, string>> relations, HashSet<string> tables, string table)
    {
      // This follows relations whose XL3_FK_TABLE equals table and adds their XL3_PK_TABLE,
      // repeating from each newly added table.
      AddRelatedTables(relations, tables, table, "XL3_FK_TABLE", "XL3_PK_TABLE");
    }

    //FK means this is the FK table, PK means this is the PK side of the FK=PK relation
    protected void AddRelatedTables(List<Dictionary<string, string>> relations, HashSet<string> tables, string table, string tableEnd, string relationEnd)
    {
      // This is a depth-first walk that recurses only into tables not yet in the set, so cycles
      // end. For example, with Date(PK)->Sales(FK) and Sales(PK)->Lines(FK), starting at Date on
      // the PK end adds Sales and then Lines.
      foreach (var relation in relations)
      {
        if (relation[tableEnd] == table)
        {
          if (!tables.Contains(relation[relationEnd]))
          {
            var otherTable = relation[relationEnd];
            tables.Add(otherTable);
            AddRelatedTables(relations, tables, otherTable, tableEnd, relationEnd);
          }
        }
      }
    }

    public bool IsFactTable(Connection Conn, string TableName)
    {
      // A table is a fact table when no relationship names it as the PK side. A table with no
      // relationships at all therefore counts as a fact table.
      return !GetRelationships(Conn).Any(rel => rel["XL3_PK_TABLE"] == TableName);
    }

    public List<Dictionary<string, string>> GetFactTables(Connection Conn)
    {
      // IsFactTable is called once per table, and each call reads the relationships through
      // GetRelationships.
      return GetTables(Conn).Where(tbl => IsFactTable(Conn, tbl["XL3_TABLE_NAME"])).ToList();
    }

    public List<Dictionary<string, string>> GetRelatedFactTables(Connection Conn, string TableName)
    {
      var result = new List<Dictionary<string, string>>();
      // Is a fact table
      if (IsFactTable(Conn, TableName))
      {
        result.Add(GetTable(Conn, TableName));
      }
      else
      {
        // Find all connected tables using the relationships
        List<string> tables = new List<string>(); // Fact tables can have common dimensions, and we need just one copy of the dimension
        tables.Add(TableName); // Starting point! - we always want to include the table they selected.

        // Repeat searching for new tables until no more tables are found
        List<Dictionary<string, string>> relations = GetRelationships(Conn);
        // This loop runs until no new tables appear. Each pass adds the FK tables of relationships
        // whose PK table is already collected. Starting lastTableCount at -1 forces at least one
        // pass, and the loop stops after a pass adds nothing.
        int lastTableCount = -1;
        while (tables.Count != lastTableCount)
        {
          lastTableCount = tables.Count;
          var newTables =
            relations.Where(rel => tables.Contains(rel["XL3_PK_TABLE"]) && !tables.Contains(rel["XL3_FK_TABLE"])).Select(rel => rel["XL3_FK_TABLE"]);
          tables.AddRange(newTables);
        }

        // Found all the connected fact tables
        var factTables = tables.Where(tbl => IsFactTable(Conn, tbl)).Select(tbl => GetTable(Conn, tbl));
        result.AddRange(factTables);
      }

      return result;
    }

    public int GetTableRowCount(Connection Conn, string Table)
    {
      var tblInfo = GetTable(Conn, Table);
      // A summarize with no group-by columns yields a single row holding the count. For a query
      // name T the text is evaluate(summarize(T, "__xl3measure__", countrows(T))), and the count
      // is read from Rows[0][0].
      string dax = "evaluate(summarize(" + tblInfo["XL3_TABLE_QUERY_NAME"] + ", \"__xl3measure__\", countrows(" + tblInfo["XL3_TABLE_QUERY_NAME"] + ")))";

      TableReader reader = new TableReader();
      ExecuteQueryReader(Conn, dax.ToString(), reader);
      return Convert.ToInt32(reader.Rows[0][0], CultureInfo.InvariantCulture);
    }
    public Dictionary<string, int> GetColumnMemberCounts(Connection Conn, string Table)
    {
      var tblInfo = GetTable(Conn, Table);
      // Only Standard columns are counted; the false argument is passed through unchanged.
      var columns = GetTableColumns(Conn, Table, false, TableColumnTypes.Standard);
      StringBuilder dax = new StringBuilder("evaluate(summarize(" + tblInfo["XL3_TABLE_QUERY_NAME"]);
      foreach (var c in columns)
      {
        // Each column adds one distinctcount expression named after the column, so the query's
        // result columns follow the list order.
        dax.Append(", \"" + c["XL3_COLUMN_NAME"] + "\", distinctcount(" + c["XL3_TABLE_AND_COLUMN_QUERY_NAME"] + ")");
      }
      dax.Append("))");

      TableReader reader = new TableReader();
      ExecuteQueryReader(Conn, dax.ToString(), reader);
      var ret = new Dictionary<string, int>();
      for (int i = 0; i < columns.Count; i++)
      {
        // Result column i holds the distinctcount for columns[i] because the expressions were
        // appended in that same order.
        ret[columns[i]["XL3_COLUMN_NAME"]] = Convert.ToInt32(reader.Rows[0][i], CultureInfo.InvariantCulture);
      }

      return ret;
    }

    public virtual List<object> GetColumnMembers(Connection Conn, string TableName, string ColumnName, Dictionary<String, Object> Restrictions, int Start, int Count)
    {
      // Summarize(Table, ColumnQueryName, TableHierLvlOrderByColumnQueryName) is the correct thing to do,
      // but what if the proposed ORDER BY column is a calc column - then Summarize is not allowed
      string TableQueryName = GetTableProp(Conn, TableName, "XL3_TABLE_QUERY_NAME");
      // The column is looked up with the exact-name overload, so ColumnName must be the column's
      // XL3_COLUMN_NAME.
      var dbColumn = GetTableColumn(Conn, TableName, ColumnName);
      string ColumnQueryName = dbColumn["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
      var OrderByColumn = dbColumn["XL3_ORDER_BY_COLUMN"];

      // Summarize is used when there is a sort-by column to carry along or restrictions to filter
      // by. Otherwise Values over the column alone is enough.
      bool hasFilter = !string.IsNullOrEmpty(OrderByColumn) || 
        (Restrictions != null && Restrictions.Count > 0);

      string daxQuery;
      string daxColOrder = ColumnQueryName;
      string daxTopNOrder = ColumnQueryName;
      if (hasFilter)
      {
        string orderByColumnDax = null;
        if (!string.IsNullOrEmpty(OrderByColumn))
        {
          orderByColumnDax = GetTableColumnProp(Conn, TableName, OrderByColumn, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
          // With a sort-by column, the final Order By sorts by it first and then by the column
          // itself, and TopN ranks by the sort-by column alone.
          daxColOrder = orderByColumnDax + ", " + ColumnQueryName;
          daxTopNOrder = orderByColumnDax;
        }

        string tableExpr;
        if (Restrictions == null || Restrictions.Count == 0)
        {
          tableExpr = TableQueryName;
        }
        else
        {
          var filter = this.GenerateDaxFilter(Conn, TableName, Restrictions);
          // The restrictions are turned into a DAX boolean expression and applied with Filter over
          // the table before summarizing.
          tableExpr = "Filter(" + TableQueryName + "," + filter + ")";
        }
        daxQuery = "Summarize(" + tableExpr + ", " + ColumnQueryName;
        if (orderByColumnDax != null)
        {
          daxQuery += ", " + orderByColumnDax;
        }
        daxQuery += ")";
      }
      else
      {
        daxQuery = "Values(" + ColumnQueryName + ")";
      }

      // Paging applies only when Start is positive or Count is not -1. With Start = 0 and Count =
      // -1 the query is left unpaged.
      if (Start > 0 || Count != -1)
      {
        if (Count == -1)
        {
          // All rows after Start: keep the last (row count - Start) rows in descending order.
          daxQuery = "TopN(CountRows(" + daxQuery + ") - " + Start.ToString() + ", " + daxQuery + ", " + daxTopNOrder + ", 0)";
        }
        else
        {
        // In DAX TOPN, order 1 is ascending and 0 is descending. For Start=10 and Count=5, the
        // inner TopN keeps the 15 lowest rows and the outer TopN keeps the 5 highest of those,
        // which are rows 11 to 15. With Start=0 the inner TopN alone returns the first Count rows.
        int sum = (Start == 0 ? Count : Start + Count);
        daxQuery = "TopN(" + sum.ToString() + ", " + daxQuery + ", " + daxTopNOrder + ", 1)";
        if (Start > 0)
        {
          daxQuery = "TopN(" + Count.ToString() + ", " + daxQuery + ", " + daxTopNOrder + ", 0)";
        }
        }
      }


      // TopN does not fix the output order, so the final Order By restores ascending order for the
      // page.
      string query = "Evaluate " + daxQuery + " Order By " + daxColOrder;

      TableReader reader = new TableReader();
      ExecuteQueryReader(Conn, query, reader);

      // Only the first field of each row is returned, which is the column's value, even when the
      // sort-by column was also selected.
      return reader.Rows.Select(row => row[0]).ToList();
    }

    public string GenerateDaxFilter(Connection Conn, string Table, Dictionary<string, object> Restrictions)
    {
      // Building the filter text is handed to DaxGenerator, which receives this accessor so it can
      // look up metadata.
      return DaxGenerator.GenerateDaxFilter(this, Conn, Table, Restrictions);
    }

    public bool TryParseDaxFilter(Connection Conn, string Filter, out Dictionary<string, object> Restrictions)
    {
      // Returns whether DaxGenerator could turn the filter text back into a restrictions
      // dictionary.
      return DaxGenerator.TryParseDaxFilter(this, Conn, Filter, out Restrictions);
    }


    public IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchTableMembers(Connection Conn, string TableName, string Value, SearchStringTypes SearchType, bool IgnoreCase)
    {
      // A Count of -1 adds no ranking, so every match is returned.
      return SearchTableMembers(Conn, TableName, Value, SearchType, IgnoreCase, -1);
    }

    public IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchTableMembers(Connection Conn, string TableName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count)
    {
      var cols = GetTableColumns(Conn, TableName, false);
      foreach (var col in cols)
      {
        string colName = col["XL3_COLUMN_NAME"];
        // Because this method is an iterator, each column's search query runs only when
        // enumeration reaches that column.
        yield return new KeyValuePair<string, IEnumerable<object>>(colName, SearchColumnMembers(Conn, TableName, colName, Value, SearchType, IgnoreCase, Count));
      }
    }

    public IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value, SearchStringTypes SearchType, bool IgnoreCase)
    {
      return SearchHierarchyMembers(Conn, TableName, HierarchyName, Value, SearchType, IgnoreCase, -1);
    }

    public IEnumerable<KeyValuePair<string, IEnumerable<object>>> SearchHierarchyMembers(Connection Conn, string TableName, string HierarchyName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count)
    {
      // Each hierarchy level is searched through the column it maps to, and the results are keyed
      // by the level name.
      var levels = GetTableHierarchyLevels(Conn, TableName, HierarchyName);
      foreach (var level in levels)
      {
        string levelName = level["XL3_TABLEHIERLVL_NAME"];
        string levelColumn = level["XL3_TABLEHIERLVL_COLUMN"];
        yield return new KeyValuePair<string, IEnumerable<object>>(levelName, SearchColumnMembers(Conn, TableName, levelColumn, Value, SearchType, IgnoreCase, Count));
      }
    }

    public IEnumerable<object> SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value, SearchStringTypes SearchType, bool IgnoreCase)
    {
      return SearchColumnMembers(Conn, TableName, ColumnName, Value, SearchType, IgnoreCase, -1);
    }

    /// <summary>
    /// Builds a one-column TabularReport whose column carries a string filter for Value. When Count
    /// &gt; 0, a TableRanking with IsTop false limits the result to Count members, ordered by the
    /// column's sort-by column or, if there is none, by the column itself.
    /// </summary>
    public IEnumerable<object> SearchColumnMembers(Connection Conn, string TableName, string ColumnName, string Value, SearchStringTypes SearchType, bool IgnoreCase, int Count)
    {
      TabularReport tr = new TabularReport();
      tr.Connection = Conn;
      var column = InitTableColumn(Conn, TableName, ColumnName);
      StringFilterItem searchValue = new StringFilterItem();
      searchValue.Value = new StringVariable(Value);
      searchValue.SearchType = SearchType;
      TableFilter filter = new TableFilter();
      filter.Filter = searchValue;
      column.Function = filter;

      if (Count > 0)
      {
        string orderByColName = GetTableColumnProp(Conn, TableName, ColumnName, "XL3_ORDER_BY_COLUMN");
        TabularDefinition.Column orderByCol;
        if (string.IsNullOrEmpty(orderByColName))
        {
          orderByCol = column;
        }
        else
        {
          orderByCol = InitTableColumn(Conn, TableName, orderByColName);
        }

        TableRanking tableRanking = new TableRanking();
        tableRanking.Count = new IntVariable(Count);
        tableRanking.IsTop = new BoolVariable(false);
        tableRanking.OrderByColumn = orderByCol;
        filter.Function = tableRanking;
      }

      tr.SelectColumns.Add(column);
      TableReader reader = new TableReader();
      // The query runs here, before returning. Only the projection to each row's first field is
      // deferred.
      ExecuteQueryReader(tr, reader);
      return reader.Rows.Select(row => row[0]);
    }

    // Generate The DAX string for the Tabular Query
    public virtual string GetCommandText(TabularDefinition.TabularReport Report)
    {
      // GenerateDax takes the handler by ref. Here it starts as null and whatever GenerateDax puts
      // there is discarded, since only the text is wanted.
      RowsetReaderHandler h = null;
      return DaxGenerator.GenerateDax(this, Report, ref h);
    }

    //
    // Perform the MDX query and connect the QueryReader up to the Tabular query reader
    //
    public virtual void ExecuteQueryReader(TabularDefinition.TabularReport Report, RowsetReaderHandler Handler)
    {
      // GenerateDax may replace Handler through the ref parameter, and the replaced handler is the
      // one that reads the results.
      string dax = DaxGenerator.GenerateDax(this, Report, ref Handler);
      ExecuteQueryReader(Report.Connection, dax, Handler);
    }

    protected virtual bool CanCombineQueries(MultitpleResultsetQuery multiQuery)
    {
      // Only queries using the same connection and created from TabularReport can be combined
      var defaultConn = multiQuery.DefaultQuery.Connection;
      // Queries can be combined only if every one is a TabularReport and uses the same connection
      // as the default query.
      return multiQuery.Queries.All(q => q is TabularReport && q.Connection == defaultConn);
    }
  }
}
