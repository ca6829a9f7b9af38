/*
 * Describes a tabular query as three column sets (select, where and unused), a select filter, a
 * set of where filters, connection details and DAX generation options, and saves it as a
 * "tabularreport" XML element. FindColumn and the GetColumnPosition helpers locate columns by
 * table and name, scanning the sets in enumeration order. The Add, Insert and Move calls first
 * remove any matching column from every set and then place the column in the target set, so an
 * existing column is moved rather than duplicated. Column aggregations and calculated measures are
 * the exception and are always added. Non-empty DaxOverride text makes both ITableQuery counts
 * zero.
 */
using System;
using System.Xml;
using System.Globalization;
using TalmeVio.Xml.Serialization;
using TalmeVio.Extensions;

namespace TalmeVio.Data.TabularDefinition
{
    public class TabularReport : SerialisableObject, ITableQuery
    {
        /// <summary>
        /// This enum and the two below are written to XML as their integer values and cast back on
        /// read, so their numbers must not change.
        /// </summary>
        public enum SelectTypes
        {
            Crossjoin = 0,
            Summarize = 1,
            NoAggregation = 2,
            Distinct = 3,
        }

        public enum DaxOptimisationTypes
        {
            None = 0,
            CalculateAndSummarizeSingleTable = 1,
        }

        public enum DaxCompatibilities
        {
            AutoDetect = 0,
            LTE2014 = 1,
            GTE2016 = 2,
            GTE2017 = 3,
        }
        public Connection Connection { get; set; }
        public RelationalConnection RelationalConnection { get; set; }
        public IVariable<string> View { get; set; }

        /// <summary>
        /// Non-empty text here makes WhereClauseCount and MemberColumnCount return zero. It is set
        /// through SetCustomQueryText and saved in a daxoveride element.
        /// </summary>
        public string DaxOverride { get; set; }
        public bool NonBlank { get; set; }
        public bool RemoveZeros { get; set; }
        public SelectTypes SelectType { get; set; }
        public DaxOptimisationTypes DaxOptimisationType { get; set; }
        public bool SummarizeColumnsUseTableFilters { get; set; }
        public bool SummarizeColumnsUseTreatAs { get; set; }
        public bool UseInInsteadOfOr { get; set; }
        public bool UseVariables { get; set; }
        public bool UseSelectColumnsAsOrderBy { get; set; }
        public bool UseDynamicMeasureFormats { get; set; }
        public DaxCompatibilities DaxCompatibility { get; set; }
        /// <summary>
        /// Written and parsed with the invariant culture, so the saved number does not depend on
        /// locale; it is 0 unless set.
        /// </summary>
        public int MaxRows { get; set; }

        public PushDownOperations PushDownOperations { get; set; }

        public ColumnCollectionSet ColumnSets { get; private set; }
        public string Comment { get; set; }
        #region Constructor
        /// <summary>
        /// These defaults also matter when reading. ReadXml does not reset option properties, so
        /// any attribute missing from the XML leaves the value set here, or whatever value was set
        /// since.
        /// </summary>
        public TabularReport()
        {
            ColumnSets = new ColumnCollectionSet();
            WhereFilters = new TableFunctionCollection();
            NonBlank = true;
            RemoveZeros = false;
            UseSelectColumnsAsOrderBy = true;
        }
        #endregion Constructor
        #region Clear Report
        /// <summary>
        /// Empties only the column sets and the where filters. SelectFilter, the connections, View,
        /// DaxOverride and every option keep their values.
        /// </summary>
        public void Clear()
        {
            ColumnSets.Clear();
            WhereFilters.Clear();
        }
        #endregion Clear Report


        #region ICubedQuery

        /// <summary>
        /// Counts every where column, whatever its kind, unless DaxOverride holds text.
        /// </summary>
        int ITableQuery.WhereClauseCount
        {
            get
            {
                if (!String.IsNullOrEmpty(DaxOverride))
                    return 0;

                return WhereColumns.Count;
            }
        }

        int ITableQuery.MemberColumnCount
        {
            get
            {
                if (!String.IsNullOrEmpty(DaxOverride))
                    return 0;

                // For select columns ordered member, member, measure, member, the result is 2; the
                // member after the measure is not counted.
                int cnt = 0;
                // Only included MemberColumns, and stop/break at first non-member before a agg/kpi/calc is found.

                foreach( var c in SelectColumns)
                {
                    if (!(c is MemberColumn))
                        break;
                    cnt++;
                }
                return cnt;
            }
        }

        bool ITableQuery.SupportsCustomQueryText => true;

        void ITableQuery.SetCustomQueryText(string query)
        {
            DaxOverride = query;
        }

        #endregion

        #region Report Columns
        // Select columns are used in selects and in where clauses
        public ColumnCollection SelectColumns { get { return ColumnSets[ColumnPositions.Select]; } }
        // Where columns are only used in where clauses. eg filtering with a hierarchy level
        public ColumnCollection WhereColumns { get { return ColumnSets[ColumnPositions.Where]; } }
        // Unsused, but still acesssible columns eg default unassigned member lists.
        public ColumnCollection UnusedColumns { get { return ColumnSets[ColumnPositions.Unused]; } }
        #endregion Report Columns

        #region Filters
        
        /// <summary>
        /// Optional. When null, no selectfilter element is written. Reading replaces it with
        /// whatever TableFunction.ReadNew builds.
        /// </summary>
        public TableFunction SelectFilter { get; set; }

        // Where filters are seperate filters that appear as where clauses
        public TableFunctionCollection WhereFilters { get; private set; }

        #endregion Filters

        #region Find
        // Helper methods for analysing the tabular report

        #region TableColumns
        public TableColumn FindTableColumn(string table, string column)
        {
            // Names are compared with string ==, so matching is exact and case-sensitive, and a
            // null argument matches only a null name.
            return FindColumn((TableColumn c) => { return ((c.TableName == table) && (c.ColumnName == column)); });
        }
        #endregion TableColumns

        #region HierarchyColumns
        public HierarchyColumn FindHierarchy(string table, string hierarchy)
        {
            return FindColumn((HierarchyColumn c) => { return ((c.TableName == table) && (c.HierarchyName == hierarchy)); });
        }
        #endregion HierarchyColumns

        #region LevelColumns
        public LevelColumn FindLevel(string table, string hierarchy, string level)
        {
            return FindColumn((LevelColumn c) => { return ((c.TableName == table) && (c.HierarchyName == hierarchy) && (c.LevelName == level)); });
        }
        #endregion LevelColumns

        #region Measures
        public Measure FindMeasure(string table, string measure)
        {
            return FindColumn((Measure c) => { return ((c.TableName == table) && (c.ColumnName == measure)); });
        }

        #endregion Measures

        #region Measurekpis
        public KpiPart FindKpiPart(string table, string column)
        {
            return FindColumn((KpiPart c) => { return ((c.TableName == table) && (c.ColumnName == column)); });
        }

        #endregion Measurekpis

        #region ColumnAggregation
        public ColumnAggregation FindColumnAggregation(string table, string column, TabularAggregateTypes agg)
        {
            return FindColumn( (ColumnAggregation c) => { return ((c.TableName == table) && (c.ColumnName == column)&&(c.Aggregate == agg)); });
        }


        #endregion ColumnAggregation

        /// <summary>
        /// Visits each set in ColumnSets' enumeration order and each set front to back. The first
        /// column that is a TColumn and passes the predicate is returned. When nothing matches, the
        /// result is null, the default for this reference type, so callers such as the Move methods
        /// must handle null.
        /// </summary>
        public TColumn FindColumn<TColumn>(Predicate<TColumn> predicate) where TColumn : Column
        {
            foreach (var cc in ColumnSets)
            {
                foreach (var c in cc)
                {
                    var col = c as TColumn;
                    if ((col != null) && (predicate(col)))
                        return col;

                }
            }
            return default(TColumn);
        }


        /// <summary>
        /// Runs the same scan as FindColumn but returns the set position and the index inside that
        /// set, for example (Where, 2) for the third where column. It returns null when nothing
        /// matches.
        /// </summary>
        private Tuple<ColumnPositions, int> GetColumnPosition<TColumn>(Predicate<TColumn> predicate) where TColumn : Column
        {
            foreach (var cc in ColumnSets.GetEnumeratorWithPosition())
            {
                for (int i = 0; i < cc.Item2.Count; i++)
                {
                    var col = cc.Item2[i] as TColumn;
                    if ((col != null) && (predicate(col)))
                        return new Tuple<ColumnPositions, int>(cc.Item1, i);

                }
            }
            return null;
        }
        /// <summary>
        /// Matches a column of any kind by table and column name, so the first hit can be a measure
        /// as well as a member column.
        /// </summary>
        public Tuple<ColumnPositions, int> GetColumnPosition(string table, string column)
        {
            return GetColumnPosition<Column>(c => { return (c.TableName == table) && (c.ColumnName == column); });
        }
        public Tuple<ColumnPositions, int> GetColumnPosition<TColumn>(string table, string column) where TColumn : Column
        {
            return GetColumnPosition<TColumn>(c => { return (c.TableName == table) && (c.ColumnName == column); }); 
        }
        public Tuple<ColumnPositions, int> GetHierarchyPosition(string table, string hierarchy)
        {
            return GetColumnPosition<HierarchyColumn>(c => { return (c.TableName == table) && (c.HierarchyName == hierarchy); });
        }
        public Tuple<ColumnPositions, int> GetLevelPosition(string table, string hierarchy, string level)
        {
            return GetColumnPosition<LevelColumn>(c => { return (c.TableName == table) && (c.HierarchyName == hierarchy) && (c.LevelName == level);});
        }
        public Tuple<ColumnPositions, int> GetColumnAggregationPosition(string table, string column, TabularAggregateTypes agg)
        {
            return GetColumnPosition<ColumnAggregation>(c => { return (c.TableName == table) && (c.ColumnName == column) && (c.Aggregate == agg); });
        }

        public Tuple<ColumnPositions, int> GetColumnPosition(Column column)
        {
            // Casting both sides to object forces a reference comparison, so only this exact
            // instance is found, even if Column defines its own ==.
            return GetColumnPosition<Column>(c => { return (object)c == (object)column; });
        }

        #endregion Find

        #region Move Columns

        #region Table Columns

        /// <summary>
        /// Finds the column by name and re-adds it at pos. Returns the found column, or null when
        /// there is none, in which case nothing changes.
        /// </summary>
        public TableColumn MoveColumn(string table, string column, ColumnPositions pos)
        {
            TableColumn col = FindTableColumn(table, column);
            MoveColumn(col, pos);
            return col;
        }

        public void MoveColumn(TableColumn c, ColumnPositions pos)
        {
            // The move is carried out by AddColumn, which appends the column to the end of pos
            // after removing matching entries.
            if (c != null ) 
                AddColumn(c, pos);
        }
        #endregion Table Columns

        #region HierarchyColumn
        /// <summary>
        /// Follows the same find-then-add pattern as MoveColumn, keyed by table and hierarchy name.
        /// </summary>
        public HierarchyColumn MoveHierarchy(string table, string hierarchy, ColumnPositions pos)
        {
            HierarchyColumn h= FindHierarchy(table, hierarchy);
            MoveHierarchy(h, pos);
            return h;
        }

        public void MoveHierarchy(HierarchyColumn c, ColumnPositions pos)
        {
            if (c != null)
                AddHierarchy(c, pos);
        }


        #endregion HierarchyColumn
        #region LevelColumn

        public LevelColumn MoveLevel(string table, string hierarchy, string level, ColumnPositions pos)
        {
            LevelColumn col =FindLevel(table, hierarchy, level);
            MoveLevel(col, pos);
            return col;
        }
        public void MoveLevel(LevelColumn c, ColumnPositions pos)
        {
            if (c != null)
                AddLevel(c, pos);
        }
        #endregion LevelColumn
        #region Measures
        public Measure MoveMeasure(string table, string measure, ColumnPositions pos)
        {
            Measure col = FindMeasure(table, measure);
            MoveMeasure(col, pos);
            return col;
        }

        public void MoveMeasure(Measure m, ColumnPositions pos)
        {
            // AddMeasure removes every Measure with the same table and column name from all sets,
            // m included, and then appends m to pos. A measure that is already in pos therefore
            // ends up last there.
            if (m != null)
                AddMeasure(m, pos);
        }

        #endregion Measures
        #region MeasureKpi
        public KpiPart MoveKpiPart(string table, string column, ColumnPositions pos)
        {
            KpiPart col = FindKpiPart(table, column);
            MoveKpiPart(col, pos);
            return col;
        }

        public void MoveKpiPart(KpiPart k, ColumnPositions pos)
        {
            if (k != null)
                AddKpiPart(k, pos);
        }

        #endregion MeasureKpi

        #region ColumnAggregation
        public ColumnAggregation MoveColumnAggregation(string table, string column, TabularAggregateTypes agg, ColumnPositions pos)
        {
            ColumnAggregation col = FindColumnAggregation(table, column, agg);
            MoveColumnAggregation(col, pos);
            return col;
        }

        public void MoveColumnAggregation(ColumnAggregation a, ColumnPositions pos)
        {
            if( a != null )
                AddColumnAggregation(a, pos);
        }

        #endregion ColumnAggregation


        /// <summary>
        /// Stops after the first removal. Sets are visited in enumeration order and each is scanned
        /// from the end, so a column listed more than once loses only its last occurrence in the
        /// first set that holds it. Nothing happens when col is not found.
        /// </summary>
        public void RemoveColumn(Column col)
        {
            foreach (var cc in ColumnSets)
            {
                for (int i = cc.Count - 1; i >= 0; i--)
                {
                    if (col == cc[i])
                    {
                        cc.RemoveAt(i);
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Each Add/Insert pair hands its column to the shared implementation together with the
        /// ColumnComparerForRemove overload the compiler selects for that column type. That
        /// overload decides what counts as an existing copy to remove.
        /// </summary>
        public void AddColumn(TableColumn column, ColumnPositions pos)
        {
            AddColumnImpl<TableColumn>(column, pos, ColumnComparerForRemove);
        }

        public void InsertColumn(TableColumn column, ColumnPositions pos, int index)
        {
            InsertColumnImpl<TableColumn>(column, pos, index, ColumnComparerForRemove);
        }

        public void AddHierarchy(HierarchyColumn column, ColumnPositions pos)
        {
            AddColumnImpl<HierarchyColumn>(column, pos, ColumnComparerForRemove);
        }

        public void InsertHierarchy(HierarchyColumn column, ColumnPositions pos, int index)
        {
            InsertColumnImpl<HierarchyColumn>(column, pos, index, ColumnComparerForRemove);
        }

        public void AddLevel(LevelColumn column, ColumnPositions pos)
        {
            AddColumnImpl<LevelColumn>(column, pos, ColumnComparerForRemove);
        }

        public void InsertLevel(LevelColumn column, ColumnPositions pos, int index)
        {
            InsertColumnImpl<LevelColumn>(column, pos, index, ColumnComparerForRemove);
        }

        public void AddMeasure(Measure measure, ColumnPositions pos)
        {
            AddColumnImpl<Measure>(measure, pos, ColumnComparerForRemove);
        }
   
        public void InsertMeasure(Measure measure, ColumnPositions pos, int index)
        {
            InsertColumnImpl<Measure>(measure, pos, index, ColumnComparerForRemove);
        }

        public void AddKpiPart(KpiPart measure, ColumnPositions pos)
        {
            AddColumnImpl<KpiPart>(measure, pos, ColumnComparerForRemove);
        }

        public void InsertKpiPart(KpiPart measure, ColumnPositions pos, int index)
        {
            InsertColumnImpl<KpiPart>(measure, pos, index, ColumnComparerForRemove);
        }


        public void AddColumnAggregation(ColumnAggregation colagg, ColumnPositions pos)
        {
            AddColumnImpl<ColumnAggregation>(colagg, pos, ColumnComparerForRemove);
        }

        public void InsertColumnAggregation(ColumnAggregation colagg, ColumnPositions pos, int index)
        {
            InsertColumnImpl<ColumnAggregation>(colagg, pos, index, ColumnComparerForRemove);
        }


        public void AddCalculatedMeasure(CalculatedMeasure colagg, ColumnPositions pos)
        {
            AddColumnImpl<CalculatedMeasure>(colagg, pos, ColumnComparerForRemove);
        }

        public void InsertCalculatedMeasure(CalculatedMeasure colagg, ColumnPositions pos, int index)
        {
            InsertColumnImpl<CalculatedMeasure>(colagg, pos, index, ColumnComparerForRemove);
        }

        private void AddColumnImpl<TColumn>(TColumn column, ColumnPositions pos, Func<TColumn, Column, bool> predicate) where TColumn : Column
        {
            // insertIndex is needed only because RemoveExistingColumns takes it by ref. Add always
            // appends, so the adjusted value is not used.
            int insertIndex = 0;
            RemoveExistingColumns<TColumn>(column, pos, ref insertIndex, predicate);
            ColumnSets[pos].Add(column);
        }

        private void InsertColumnImpl<TColumn>(TColumn column, ColumnPositions pos, int index, Func<TColumn, Column, bool> predicate) where TColumn : Column
        {
            // index moves down once for each matching entry removed before it in the same set, so
            // the position still refers to the surviving entries. Example: with the target set
            // holding A, B, C and B' inserted at 2 where B matches, B at 1 is removed, index
            // becomes 1, and B' lands between A and C.
            RemoveExistingColumns<TColumn>(column, pos, ref index, predicate);
            ColumnSets[pos].Insert(index, column);
        }


        /// <summary>
        /// Matches only when the other column is the same kind (tested with as) and has equal table
        /// and column names; a column of another kind never matches.
        /// </summary>
        private bool ColumnComparerForRemove(MemberColumn col, Column other)
        {
            MemberColumn c = other as MemberColumn;
            return (c != null) && (col.TableName == c.TableName) && (col.ColumnName == c.ColumnName);
        }
        /// <summary>
        /// Hierarchies are identified by table and hierarchy name rather than by column name.
        /// </summary>
        private bool ColumnComparerForRemove(HierarchyColumn col, Column other)
        {
            HierarchyColumn c = other as HierarchyColumn;
            return (c != null) && (col.TableName == c.TableName) && (col.HierarchyName == c.HierarchyName);
        }
        
        private bool ColumnComparerForRemove(Measure col, Column other)
        {
            Measure c = other as Measure;
            return (c != null) && (col.TableName == c.TableName) && (col.ColumnName == c.ColumnName);
        }
        private bool ColumnComparerForRemove(KpiPart col, Column other)
        {
            KpiPart c = other as KpiPart;
            return (c != null) && (col.TableName == c.TableName) && (col.ColumnName == c.ColumnName);
        }

        // Column Aggregations are always unique, so remove will never find match.
        private bool ColumnComparerForRemove(ColumnAggregation col, Column other)
        {
            return false;
        }
        // CalculatedMeasures are always unique, so remove will never find match.
        private bool ColumnComparerForRemove(CalculatedMeasure col, Column other)
        {
            return false;
        }


        /// <summary>
        /// Scans every set, not just pos, so adding a column to one set pulls its match out of any
        /// other set. Each set is walked from the end so that RemoveAt does not shift entries still
        /// to be checked. insertIndex drops only for removals from the target set below it;
        /// removals elsewhere or after it leave the index alone.
        /// </summary>
        private void RemoveExistingColumns<TColumn>( TColumn column, ColumnPositions pos, ref int insertIndex, Func<TColumn, Column, bool> predicate) where TColumn:Column
        {
            foreach (var tup in ColumnSets.GetEnumeratorWithPosition())
            {
                var cc = tup.Item2;

                for (int i = cc.Count - 1; i >= 0; i--)
                {
                    var c = cc[i];
                    if (predicate(column, c))
                    {
                        cc.RemoveAt(i);
                        if ((tup.Item1 == pos) && (i < insertIndex))
                        {
                            insertIndex = insertIndex - 1;
                        }
                    }
                }
            }
        }
        #endregion Move Columns

        #region Writing/Reading XML

        /// <summary>
        /// Options are written as attributes, with enums as integers and MaxRows in the invariant
        /// culture; child elements follow only for parts that are set. Every element and attribute
        /// name here must match a case in ReadXml, daxoveride included.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("tabularreport");
            writer.WriteAttributeString("nonblank", BoolToString(NonBlank));
            writer.WriteAttributeString("removezeros", BoolToString(RemoveZeros));
            writer.WriteAttributeString("selecttype", ((int)SelectType).ToString());
            writer.WriteAttributeString("daxoptimisationtype", ((int)DaxOptimisationType).ToString());
            writer.WriteAttributeString("summcolsusetblfilt", BoolToString(SummarizeColumnsUseTableFilters));
            writer.WriteAttributeString("summcolsusetreatas", BoolToString(SummarizeColumnsUseTreatAs));
            writer.WriteAttributeString("useininsteadofor", BoolToString(UseInInsteadOfOr));
            writer.WriteAttributeString("usevariables", BoolToString(UseVariables));
            writer.WriteAttributeString("useSelectColumnsAsOrderBy", BoolToString(UseSelectColumnsAsOrderBy));
            writer.WriteAttributeString("useDynamicMeasureFormats", BoolToString(UseDynamicMeasureFormats));
            writer.WriteAttributeString("daxcompat", ((int)DaxCompatibility).ToString());
            writer.WriteAttributeString("maxrows", MaxRows.ToString(CultureInfo.InvariantCulture));
            // Connection, RelationalConnection and View are written only when present. Clear does
            // not reset them, so on read an absent element leaves any prior value in place.
            if ( Connection != null )
                Connection.WriteXml(writer);
            if (RelationalConnection != null)
                RelationalConnection.WriteXml(writer);
            if (View != null)
                View.WriteXml(writer, "view");

            if (ColumnSets != null)
                ColumnSets.WriteXml(writer);
            // SelectFilter and WhereFilters get wrapper elements, which ReadXml enters and leaves
            // with its extra Read calls.
            if (SelectFilter != null)
            {
                writer.WriteStartElement("selectfilter");
                SelectFilter.WriteXml(writer);
                writer.WriteEndElement();
            }
            // An empty WhereFilters writes nothing; on read the collection simply stays empty
            // after Clear.
            if (WhereFilters.Count > 0)
            {
                writer.WriteStartElement("wherefilters");
                WhereFilters.WriteXml(writer);
                writer.WriteEndElement();
            }

            if (!String.IsNullOrEmpty(DaxOverride))
            {
                writer.WriteElementString("daxoveride", DaxOverride);
            }
            if (PushDownOperations != null)
                PushDownOperations.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader must sit on the tabularreport start element; on return it is on the node
        /// after that element's end.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "tabularreport")
            {
                throw new Exception("Unexpected Node");
            }
            Clear();

            // IsEmptyElement has to be read before moving to the attributes, because on an
            // attribute node it reports false.
            bool empty = reader.IsEmptyElement;
            // Attributes with unknown names are ignored. A non-numeric value in an integer
            // attribute makes Int32.Parse throw. An enum cast accepts any integer without checking
            // that it is defined.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "nonblank":
                        NonBlank = IsTrue(reader.Value);
                        break;
                    case "removezeros":
                        RemoveZeros = IsTrue(reader.Value);
                        break;
                    case "selecttype":
                        SelectType = (SelectTypes)Int32.Parse(reader.Value);
                        break;
                    case "daxoptimisationtype":
                        DaxOptimisationType = (DaxOptimisationTypes)Int32.Parse(reader.Value);
                        break;
                    case "summcolsusetblfilt":
                        SummarizeColumnsUseTableFilters= IsTrue(reader.Value);
                        break;
                    case "summcolsusetreatas":
                        SummarizeColumnsUseTreatAs = IsTrue(reader.Value);
                        break;
                    case "useininsteadofor":
                        UseInInsteadOfOr = IsTrue(reader.Value);
                        break;
                    case "usevariables":
                        UseVariables= IsTrue(reader.Value);
                        break;
                    case "useSelectColumnsAsOrderBy":
                        UseSelectColumnsAsOrderBy = IsTrue(reader.Value);
                        break;
                    case "useDynamicMeasureFormats":
                        UseDynamicMeasureFormats = IsTrue(reader.Value);
                        break;
                    case "daxcompat":
                        DaxCompatibility = (DaxCompatibilities)Int32.Parse(reader.Value);
                        break;
                    case "maxrows":
                        MaxRows = Int32.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }
            if (empty)
            {
                reader.Read();
                return;
            }
            // From the last attribute, Read moves on to the element's first child node.
            reader.Read();
            while (true)
            {
                // The loop ends only at the tabularreport end tag, so every case must advance the
                // reader.
                switch (reader.LocalName)
                {
                    case "tabularreport":
                        reader.Read();
                        return;
                    case "connection":
                        // A new instance replaces any existing Connection, so a second connection
                        // element overwrites the first.
                        Connection = new Connection();
                        Connection.ReadXml(reader);
                        break;
                    case "sqlconnection":
                        RelationalConnection = new RelationalConnection();
                        RelationalConnection.ReadXml(reader);
                        break;
                    case "columncollectionset":
                        // Columns are read into the existing ColumnSets instance, which Clear has
                        // already emptied.
                        ColumnSets.ReadXml(reader);
                        break;
                    case "selectfilter":
                        // The first Read enters the wrapper, ReadNew builds the function from its
                        // child, and the second Read steps over the wrapper's end tag. ReadNew is
                        // therefore expected to finish on that end tag.
                        reader.Read();
                        SelectFilter = TableFunction.ReadNew(reader);
                        reader.Read();
                        break;
                    case "wherefilters":
                        reader.Read();
                        WhereFilters.ReadXml(reader);
                        reader.Read();
                        break;
                    case "daxoveride":
                        DaxOverride = reader.ReadElementContentAsString();
                        break;
                    case "pushdownops":
                        PushDownOperations = new PushDownOperations();
                        PushDownOperations.ReadXml(reader);
                        break;
                    default:
                    {
                        // Elements not handled above go through ReadUnknownElement. Only an
                        // IVariable named view is kept, and that is how the View written above
                        // comes back; any other result is dropped.
                        var v = ReadUnknownElement(reader) as IVariable;
                        if (v != null )
                        {
                            switch (v.Name)
                            {
                                case "view":
                                    View = v as IVariable<string>;
                                    break;
                            }
                        }
                        break;
                    }

                }
            }
        }

        #endregion Writing/Reading XML
    }
}
