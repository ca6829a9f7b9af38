/*
 * Turns a connection's cube definition and the rows of a data reader into an in-memory NReco
 * PivotData, plus metadata for its fields, measures and hierarchies. BuildPivot first runs
 * BuildPivotMetadata, which creates the shared Metadata and chooses the aggregator factories. It
 * then runs BuildPivotSchemaAndData, which gets a reader from GetDataReader subscribers, validates
 * its schema and loads rows through MapValue. GenerateMetadata runs last, because its comparers
 * read the sort maps that MapValue fills while loading. BuildPivot must come first, since it sets
 * _conn and _buildInfo.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using NReco.PivotData;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.Data.PivotTable.Aggregates;
using TalmeVio.Data.PivotTable.Comparers;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using Dimension = TalmeVio.Data.PivotDefinition.Dimension;
using TalmeVio.Resources;
using Tuple = System.Tuple;
namespace TalmeVio.Data.PivotTable
{
    /// <summary>
    /// Both helpers read only the first level, which is the only level of the single-level
    /// hierarchies this builder uses.
    /// </summary>
    static class Ext
    {
        public static string GetField(this TalmeVio.Data.PivotDefinition.Hierarchy h) { return h.Levels[0].Field; }
        public static CalculationTypes GetCalculation(this TalmeVio.Data.PivotDefinition.Hierarchy h) { return h.Levels[0].Calculation; }
    }

    class PivotBuilder
    {
        protected DataAccessor _accessor;

        protected Connection _conn;

        /// <summary>
        /// Created anew on each BuildPivot, returned inside PivotInfo, and partly filled while rows
        /// load.
        /// </summary>
        protected Metadata _buildInfo;

        protected DataExtractHelper _extractHelper;

        internal class Metadata
        {
            /// <summary>
            /// Holds only hierarchies that have a calculation, and stays null when there are none.
            /// </summary>
            internal Dictionary<string, Hierarchy> _hierMapper;
            /// <summary>
            /// Maps hierarchy unique names to their source column and measure fields to themselves.
            /// </summary>
            internal Dictionary<string, string> _fieldMapper;
            /// <summary>
            /// Keyed by hierarchy unique name; each inner map goes from calculated value to sort
            /// key.
            /// </summary>
            internal Dictionary<string, Dictionary<object, object>> _sortMapper;
            internal bool _internStrings;
        }

        /// <summary>
        /// These name-valued calculations are the ones for which a sort key is recorded during
        /// loading. DateName is not among them.
        /// </summary>
        static bool HasSortField(CalculationTypes calcType)
        {
            return calcType == CalculationTypes.WeekdayName || calcType == CalculationTypes.QuarterName ||
                calcType == CalculationTypes.MonthName || calcType == CalculationTypes.QuarterAndYearName || calcType == CalculationTypes.MonthAndYearName;
        }

        /// <summary>
        /// Number calculations map to Int32 and name calculations to string. None and any other
        /// value throw, so only calculated hierarchies may be passed in.
        /// </summary>
        protected virtual Type GetCalcDataType(CalculationTypes calcType)
        {
            switch (calcType)
            {
                case CalculationTypes.DateNumber:
                case CalculationTypes.QuarterAndYearNumber:
                case CalculationTypes.MonthAndYearNumber:
                case CalculationTypes.QuarterNumber:
                case CalculationTypes.MonthNumber:
                case CalculationTypes.WeekdayNumber:
                case CalculationTypes.DayNumber:
                case CalculationTypes.Year:
                        return typeof(Int32);
                case CalculationTypes.DateName:
                case CalculationTypes.QuarterName:
                case CalculationTypes.MonthName:
                case CalculationTypes.MonthAndYearName:
                case CalculationTypes.QuarterAndYearName:
                case CalculationTypes.WeekdayName:
                        return typeof(string);
                default:
                    throw new NotImplementedException();
            }
        }

        internal PivotBuilder(DataAccessor accessor)
        {
            _accessor = accessor;
            _extractHelper = new DataExtractHelper(_accessor.CurrentCulture);
        }

        /// <summary>
        /// BuildPivot's measure indexes and metadata indexes both follow cube measure order, with
        /// session calculations after them.
        /// </summary>
        internal DataAccessor.PivotInfo BuildPivot(Connection conn)
        {
            _conn = conn;

            Database db;
            Cube cub;
            Hierarchy[] hiers;
            string[] dims;
            IAggregatorFactory aggFac;

            BuildPivotMetadata(out db, out cub, out hiers, out dims, out aggFac);

            var ccAggFactory = aggFac as CompositeCalculatedAggregatorFactory;
            if (ccAggFactory != null)
            {
                // Maps measure unique name to position, ignoring case. For example, measures
                // [A],[B] give {[A]:0,[B]:1}. Session calculations are not included.
                var inds = cub.Measures.Select((m, i) => Tuple.Create(i, m.UniqueName)).ToDictionary(t => t.Item2, t => t.Item1, StringComparer.CurrentCultureIgnoreCase);
                ccAggFactory.Initialise(inds);
            }

            IPivotData pd;
            RowsetSchema schema;

            BuildPivotSchemaAndData(db, dims, aggFac, out pd, out schema);

            return new DataAccessor.PivotInfo(GenerateMetadata(hiers, cub.Measures, schema), (PivotData)pd, _buildInfo);
        }

        internal static bool CreateDimension(Dimension d)
        {
            return d.Hierarchies.Any(h => CreateHierarchy(h));
        }

        /// <summary>
        /// Only single-level hierarchies become pivot dimensions; multi-level ones are skipped.
        /// </summary>
        internal static bool CreateHierarchy(Hierarchy h)
        {
            return h.Levels.Count == 1;
        }

        protected virtual void BuildPivotMetadata(out Database db, out Cube cub, out Hierarchy[] hiers, out string[] dims, out IAggregatorFactory aggFac)
        {
            _buildInfo = new Metadata();
            // The connection property overrides this only when it parses as a bool. "false" turns
            // interning off, while "no" leaves it on.
            _buildInfo._internStrings = true; // default

            // see whether the connection has a 'string internement' setting
            string internStrings;
            bool interned;
            if (_conn.Properties.TryGetValue("XL3_INTERN_STRINGS", out internStrings) && bool.TryParse(internStrings, out interned))
            {
                _buildInfo._internStrings = interned;
            }

            db = _accessor.GetDatabase(_conn);

            // get cube definitions
            cub = _accessor.GetCube(_conn);

            // The order of this array fixes the dimension order passed to PivotData.
            hiers = (from d in cub.Dimensions
                     where CreateDimension(d)
                     from h in d.Hierarchies
                     where CreateHierarchy(h)
                     select h).ToArray();

            _buildInfo._fieldMapper = new Dictionary<string, string>();
            _buildInfo._sortMapper = new Dictionary<string, Dictionary<object, object>>();

            var hm = new Dictionary<string, Hierarchy>();

            foreach (var h in hiers)
            {
                // Add throws if two hierarchies share a unique name.
                _buildInfo._fieldMapper.Add(h.UniqueName, h.GetField());

                if (h.GetCalculation() != CalculationTypes.None)
                {
                    hm.Add(h.UniqueName, h);
                }
            }

            if (hm.Count > 0)
            {
                _buildInfo._hierMapper = hm;
            }

            foreach (var m in cub.Measures)
            {
                // A measure field gets an identity mapping unless that key is already present, so
                // a hierarchy name that equals the field keeps its own mapping.
                if (!String.IsNullOrEmpty(m.Field) && !_buildInfo._fieldMapper.ContainsKey(m.Field))
                {
                    _buildInfo._fieldMapper.Add(m.Field, m.Field);
                }
            }

            dims = hiers.Select(h => h.UniqueName).ToArray();

            // Both queries are lazy and run only at the ToArray below.
            var formulae = from m in cub.Measures select CreateAggregateFatory(m);

            var hierName = _accessor.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");

            var sFormulae = from SessionMember m in _accessor.GetSessionCalculations(_conn).OfType<SessionMember>()
                            where m.HierarchyUniqueName == hierName    // measures	
                            select CreateAggregateFatory(m);

            // Cube measures come first, then session calculations on the measures hierarchy;
            // GenerateMetadata numbers them in the same order.
            var aggs = formulae.Concat(sFormulae).ToArray();

            foreach (var h in hiers)
            {
                if (HasSortField(h.GetCalculation()))
                {
                    // These maps start empty and are filled by MapValue as rows are read.
                    _buildInfo._sortMapper[h.UniqueName] = new Dictionary<object, object>();
                }
            }

            // A single aggregator is used directly. Zero or several are wrapped in the composite
            // factory.
            if (aggs.Length != 1)
            {
                aggFac = new CompositeCalculatedAggregatorFactory(aggs);
            }
            else
            {
                aggFac = aggs[0];
            }
        }

        /// <summary>
        /// Everything runs inside the GetDataReader handler. Results go through locals because a
        /// lambda cannot assign out parameters. If the handler never calls the action, both outputs
        /// stay null.
        /// </summary>
        protected virtual void BuildPivotSchemaAndData(Database db, string[] dims, IAggregatorFactory aggFac, out IPivotData pd, out RowsetSchema schema)
        {
            IPivotData pdTemp = null;
            RowsetSchema schemaTemp = null;

            OnGetDataReader(db.PreparedDataSource, reader =>
            {
                var schemaTable = reader.GetSchemaTable();
                schemaTemp = RowsetSchema.FromSchemaTable(schemaTable);

                // The schema is checked before any row is read.
                ValidateDataSchema(db, schemaTemp);

                pdTemp = BuildPivotData(dims, aggFac, reader);
            });

            pd = pdTemp;
            schema = schemaTemp;
        }

        protected PivotData BuildPivotData(string[] dims, IAggregatorFactory aggFac, IDataReader reader)
        {
            return new PivotData(dims, aggFac, GetDataReaderEnumeration(reader, _accessor._settings.DataSourceMaxRowCount), MapValue, true);
        }

        /// <summary>
        /// Missing fields are reported before mistyped ones. Each message is a resource heading
        /// followed by the sorted names, one per line.
        /// </summary>
        protected void ValidateDataSchema(Database db, RowsetSchema schema)
        {
            HashSet<string> missingFields, mistypedFields;
            db.Validate(_accessor.GetCube(_conn), schema, out missingFields, out mistypedFields);

            if(missingFields.Count > 0)
            {
                throw new Exception(String.Format(
                    TextResources.GetString("pvtviewMissingFields") + "\r\n" +
                    missingFields.OrderBy(s => s).Join("\r\n")));
            }

            if (mistypedFields.Count > 0)
            {
                throw new Exception(String.Format(
                    TextResources.GetString("pvtviewMistypedFields") + "\r\n" +
                    mistypedFields.OrderBy(s => s).Join("\r\n")));
            }
        }

        /// <summary>
        /// Subclasses can return false to keep raw column values and skip sort-key capture.
        /// </summary>
        protected virtual bool ApplyCalculations
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// PivotData calls this once per row and dimension or measure field. The name is first
        /// translated to its source column, and unknown names are used as they are.
        /// </summary>
        private object MapValue(object data, string field)
        {
            string mappedField;
            if (!_buildInfo._fieldMapper.TryGetValue(field, out mappedField))
            {
                mappedField = field;
            }

            object val;

            try
            {
                // Lookup errors from the record indexer are rewrapped as DataException naming the
                // column.
                val = GetDataRecordValue(data, mappedField);
            }
            catch (IndexOutOfRangeException ioore)
            {
                throw new TalmeVio.Data.Access.DataException("Could not field the field: " + mappedField, ioore);
            }
            catch (KeyNotFoundException knfe)
            {
                throw new TalmeVio.Data.Access.DataException("Could not field the field: " + mappedField, knfe);
            }
            catch (ArgumentOutOfRangeException aoore)
            {
                throw new TalmeVio.Data.Access.DataException("Could not field the field: " + mappedField, aoore);
            }

            if (val == null)
            {
                // Null and DBNull both become DBNull, so absent values share one key.
                val = DBNull.Value;
            }

            Hierarchy h;
            if (ApplyCalculations && _buildInfo._hierMapper != null && _buildInfo._hierMapper.TryGetValue(field, out h) && h.GetCalculation() != CalculationTypes.None)
            {
                object sortField;
                // For MonthName, for example, a date turns into its month name, and the returned
                // sort key is stored for that name.
                val = _extractHelper.GetCalculationPart(h.GetCalculation(), val, out sortField);
                if (sortField != null)
                {
                    // Keyed by the calculated value, so each distinct value keeps the sort key
                    // from the last row that produced it.
                    _buildInfo._sortMapper[field][val] = sortField;
                }
            }

            if (_buildInfo._internStrings)
            {
                var s = val as string;   // null if val isnt a string, so no interning occurs
                if (s != null)
                {
                    // Repeated strings then share one instance across rows.
                    val = String.Intern(s);
                }
            }

            return val;
        }

        #region Metadata Generation

        /// <summary>
        /// Returns null when the calculation has no sort key. Otherwise it wraps the map filled
        /// during loading, which is why metadata is built after the data.
        /// </summary>
        private IComparer<object> CreateComparer(Hierarchy hier)
        {
            if (!HasSortField(hier.GetCalculation()))
            {
                return null;
            }

            return new MappedDataComparer(_buildInfo._sortMapper[hier.UniqueName]);
        }

        /// <summary>
        /// Field metadata comes from the reader schema. Measures get positions n in the same order
        /// as the aggregators, and session calculations follow under their cubeless unique names
        /// with no field.
        /// </summary>
        private DataAccessor.PivotMetadata GenerateMetadata(IList<Hierarchy> hiers, IList<Measure> measures, RowsetSchema schema)
        {
            var md = new DataAccessor.PivotMetadata();

            foreach (var c in schema)
            {
                md.FieldMetadata[c.FieldName] = new DataAccessor.FieldMetadata(c.FieldName, c.Type);
            }

            int n = 0;
            foreach (var m in measures)
            {
                // The dictionary indexer requires the measure's field to appear in the schema.
                var f = String.IsNullOrEmpty(m.Field) ? null : md.FieldMetadata[m.Field];

                md.MeasureMetadata[m.UniqueName] = new DataAccessor.MeasureMetadata(m.UniqueName, m.Caption, n, f);
                n++;
            }

            var hierName = _accessor.GetCubeProp(_conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
            foreach (SessionMember sm in _accessor.GetSessionCalculations(_conn).OfType<SessionMember>().Where(sm => sm.HierarchyUniqueName == hierName))
            {
                var uniqueName = sm.GetCubelessCalculatedUniqueName();
                md.MeasureMetadata[uniqueName] = new DataAccessor.MeasureMetadata(uniqueName, sm.Caption, n, null);
                n++;
            }

            // All measure metadata is also exposed as the "[Measures]" hierarchy.
            md.HierarchyMetadata["[Measures]"] = new DataAccessor.MeasuresHierarchyMetadata(md.MeasureMetadata);

            foreach (var h in hiers)
            {
                var df = md.FieldMetadata[h.GetField()];

                var type = df.DataType;
                // A calculation replaces the column type with the calculated type, and that type
                // picks the stringifiers and parser.
                if (h.GetCalculation() != CalculationTypes.None)
                {
                    type = GetCalcDataType(h.GetCalculation());
                }
                var hmd = new DataAccessor.HierarchyMetadata(h.UniqueName, TalmeVio.Data.PivotDefinition.Metadata.GetAllMemberUniqueName(h.UniqueName),
                    "All", TalmeVio.Data.PivotDefinition.Metadata.GetAllMemberUniqueName(h.UniqueName), TalmeVio.Data.PivotDefinition.Metadata.GetAllLevelUniqueName(h.UniqueName), TalmeVio.Data.PivotDefinition.Metadata.GetMembersLevelUniqueName(h.UniqueName), CreateComparer(h), df, h.GetCalculation(),
                    _accessor.GetMemberUniqueNameStringifier(type),
                    _accessor.GetMemberCaptionStringifier(type),
                    _accessor.GetMemberUniqueNameParser(type));

                // The AllowAnyKey flag is taken from the first level only.
                if (h.Levels.Count > 0 && h.Levels[0].AllowAnyKey)
                {
                    hmd.AllowAnyKey = true;
                }           

                md.HierarchyMetadata[h.UniqueName] = hmd;
            }

            return md;
        }

        #endregion

        #region Aggregate Factory Creation

        protected IAggregatorFactory CreateAggregateFatory(Measure m)
        {
            return CreateAggregateFatory(m, m.Field);
        }

        /// <summary>
        /// Count ignores the field and None maps to NoAggregatorFactory. Any other aggregate type
        /// throws.
        /// </summary>
        protected virtual IAggregatorFactory CreateAggregateFatory(Measure m, string field)
        {
            switch (m.Aggregate)
            {
                case AggregateTypes.Sum:
                    return new SumAggregatorFactory(field);

                case AggregateTypes.Average:
                    return new AverageAggregatorFactory(field);

                case AggregateTypes.Min:
                    return new MinAggregatorFactory(field);

                case AggregateTypes.Max:
                    return new MaxAggregatorFactory(field);

                case AggregateTypes.Count:
                    return new CountAggregatorFactory();

                case AggregateTypes.CountNonNull:
                    return new CountNonNullAggregatorFactory(field);

                case AggregateTypes.CountDistinct:
                    return new CountUniqueAggregatorFactory(field);

                case AggregateTypes.None:
                    return new NoAggregatorFactory(field);

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Session calculations aggregate by evaluating their expression, not a field.
        /// </summary>
        protected IAggregatorFactory CreateAggregateFatory(SessionMember m)
        {
            return new CalculatedAggregatorFactory(m.Expression);
        }

       
        #endregion

        #region Events

        /// Override BuildPivot Functionality
        public event EventHandler<EventArgsWithReturnValue<object, RowsetSchema>> GetSchema;

        /// <summary>
        /// Raises GetSchema and returns whatever the handler stored in args.Value. With no
        /// subscriber, invoking the null event throws.
        /// </summary>
        protected RowsetSchema OnGetSchema(object dataSource)
        {
            var args = new EventArgsWithReturnValue<object, RowsetSchema>(dataSource);
            GetSchema(this, args);

            return args.Value;
        }

        public event EventHandler<EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type>> GetCalculationDataType;

        /// <summary>
        /// Raises GetCalculationDataType with the data source and calculation, and returns the type
        /// the handler stored in args.Value.
        /// </summary>
        protected Type OnGetCalculationDataType(object dataSource, CalculationTypes calcType)
        {
            var args = new EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type>(Tuple.Create(dataSource, calcType));
            GetCalculationDataType(this, args);

            return args.Value;
        }

       
        public event EventHandler<EventArgs<Tuple<object, Action<IDataReader>>>> GetDataReader;

        /// <summary>
        /// The handler is expected to open a reader for dataSource and pass it to action, so all
        /// loading happens inside this call.
        /// </summary>
        protected void OnGetDataReader(object dataSource, Action<IDataReader> action)
        {
            var args = new EventArgs<Tuple<object, Action<IDataReader>>>(Tuple.Create(dataSource, action));
            GetDataReader(this, args);
        }

        #endregion

        /// <summary>
        /// The iterator is lazy and yields the same reader object for every row, so values must be
        /// read before advancing. With maxcount 3, rows 0 to 2 are yielded and a fourth successful
        /// Read throws, which means exactly maxcount rows are allowed.
        /// </summary>
        protected static IEnumerable GetDataReaderEnumeration(IDataReader dataReader, int maxcount)
        {
            int idx;
            for (idx = 0; dataReader.Read(); idx++)
            {
                if (idx == maxcount)
                {
                    throw new Exception(TextResources.GetString("PivotData.TooManyRowsInSource"));
                }

                yield return dataReader;
            }
        }

        /// <summary>
        /// Casts to IDataRecord and reads by column name. Lookup failures surface to MapValue,
        /// which rewraps them.
        /// </summary>
        protected static object GetDataRecordValue(object d, string f)
        {
            return ((IDataRecord)d)[f];
        }
    }
}
