using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.Britevio
{
    abstract class QueryGenerator
    {
        public const int AbsMaxRows = int.MaxValue - 1;
        public const int DefaultMaxRows = 10000;
        protected BritevioDataAccessor _accessor;
        protected Connection _conn;
        protected TalmeVio.Data.Relational.SqlGenerator _sqlGen;

        protected QueryGenerator(BritevioDataAccessor accessor)
        {
            _accessor = accessor;
            _sqlGen = new SqlGenerator(accessor.CurrentCulture);
        }

        public QueryRequest GenerateRequest(Connection conn, Query query)
        {
            var version = _accessor.GetApiVersion(conn);
	
            QueryRequest qryReq = new QueryRequest()
            {
                query = query,
                stringify = version == 1
			};
#if !NOEFFECTIVEUSER
			if (_conn.Properties.TryGetValue("EffectiveUserName", out string username))
			{
				bool usernameAlreadyEncoded = _conn.Properties.TryGetValue("INC_USERNAME_ENCODED", out string usernameEncoded) && AccessorBase.SchemaStringToBool(usernameEncoded);
				if (!usernameAlreadyEncoded)
					username = Convert.ToBase64String(Encoding.UTF8.GetBytes(username));
				qryReq.username = username;
			}
#endif
			return qryReq;
        }

        protected Query CreateBlankQuery()
        {
            return new Query()
            {

                ensureParentSubtotal = false, // The two subtotal properties are mutually exclusive
                isSampled = false,
                maxRowsLimit = QueryGenerator.DefaultMaxRows, // We can not do top-n in Britevio, only having a max rows which we'll set to 10k
                startRow = 0,
                pageSize = QueryGenerator.DefaultMaxRows,

                queryType = "analyse",

                rowSubTotal = false, // Row and column total do not work on the Result and Trend apis
                rowTotal = false,

                showDetails = false,
                showHeader = true,
                sortWithinGroups = true, // If false, the SQL generated causes a "Column to resolve does not exist in assigned dataset" error
                version = 1
            };
        }

        protected internal static string GetAggregation(TabularAggregateTypes aggType)
        {
            switch (aggType)
            {
                default:
                    throw new NotImplementedException();
                case TabularAggregateTypes.CountA:
                    return "count";
                case TabularAggregateTypes.Sum:
                    return "sum";
                case TabularAggregateTypes.Average:
                    return "average";
                case TabularAggregateTypes.Minimum:
                    return "min";
                case TabularAggregateTypes.Maximum:
                    return "max";
                case TabularAggregateTypes.DistinctCount:
                    return "distinct";
            }
        }

        protected static TabularAggregateTypes GetDefaultAggregationType(string dataType)
        {
            return (Properties.Column.GetDataType(dataType) != DataTypes.Numeric) ? TabularAggregateTypes.CountA : TabularAggregateTypes.Sum;
        }

        protected static string GetFilterOp(ComparisonOperators type)
        {
            switch (type)
            {
                default:
                    break;
                case ComparisonOperators.EqualTo:
                    return "=";
                case ComparisonOperators.LessThan:
                    return "<";
                case ComparisonOperators.GreaterThan:
                    return ">";
                case ComparisonOperators.LessThanOrEqualTo:
                    return "<=";
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return ">=";
                case ComparisonOperators.NotEqualTo:
                    return "!=";
            }

            throw new NotImplementedException("Can not use operator " + type);
        }

        protected static string GetFilterOp(SearchStringTypes type)
        {
            switch (type)
            {
                default:
                    break;
                case SearchStringTypes.Exact:
                case SearchStringTypes.Unknown:
                    return "=";
                case SearchStringTypes.StartsWith:
                    return "STARTS_WITH";
                case SearchStringTypes.Contains:
                    return "CONTAINS";
                case SearchStringTypes.EndsWith:
                    return "ENDS_WITH";
                case SearchStringTypes.NotExact:
                    return "!=";
                case SearchStringTypes.NotStartsWith:
                    return "NOT_STARTS_WITH";
                case SearchStringTypes.NotContains:
                    return "NOT_CONTAINS";
                case SearchStringTypes.NotEndsWith:
                    return "NOT_ENDS_WITH";
            }

            throw new NotImplementedException("Can not use operator " + type);
        }

        protected static string GetSortDirText(SortingDirection dir)
        {
            return dir != SortingDirection.Ascending ? "desc" : "asc";
        }

        protected void CleanupFilter(Filter filter)
        {
            // See https://stackoverflow.com/questions/2865666/select-where-in-particular-format-
            // But we need null to get into the results
            if (filter.type == "fieldKey" && filter.value.op == "IN_LIST" && filter.value.values.Length > 1 && filter.value.values.Contains(null))
            {
                if (!_accessor.TryGetOnlyColumnCalled(_conn, filter.fieldKey, out Dictionary<string, string> col))
                {
                    throw new MetadataException ("Could not find colummn " + filter.fieldKey);
                }
                var dt = Properties.Column.GetDataType (col);
				var incDt = col["INC_DATATYPE"];
                string extraCond = "isNull(" + filter.fieldKey + ")";
                string innerCond = "in(" + filter.fieldKey + ", " + (from v in filter.value.values where v != null select EscapeTypedValue(v, dt, incDt)).Join (", ") + ")";
                string cond = "or(" + extraCond + ", " + innerCond + ")";
                filter.type = "formulaKey";
                filter.formulaKey = cond;
                filter.value.op = "IS_TRUE";
                filter.value.values = null;
                filter.fieldKey = null;
            }
            else if (filter.value.op == "IN_LIST" && filter.value.values.Length == 1)
            {
                filter.value.op = GetFilterOp(ComparisonOperators.EqualTo);
            }
            if (filter.value.op == GetFilterOp(ComparisonOperators.EqualTo) && filter.value.values.Length == 1
                && filter.value.values[0] == null)
            {
                filter.value.op = "IS_NULL";
                filter.value.values = null;
            }
        }

        protected static (string agg, string measure) ParseSqlColonMeasure(string sqlColon)
        {
            sqlColon = sqlColon.Trim();

            // Look for method (params); SQL: measure can be count, sum, average, min, max, distinct
            int iP1 = sqlColon.IndexOf('(');
            if (iP1 == -1)
            {
                return ("sum", sqlColon); // method defaults to sum
            }

            string method = sqlColon.Substring(0, iP1).Trim();
            if (!(new[] { "count", "sum", "average", "min", "max", "distinct" }).Contains(method, StringComparer.OrdinalIgnoreCase))
            {
                method = "sum"; // Treat everything else as sum
            }

            // Return the original text, since that contains what the user entered, from him to us (from us to the server could be done by the accessor)
            string measure = sqlColon;
            return (method, measure);
        }

        protected static string ConvertObjectToString(string britevioDataType, object value)
        {
            return BritevioDataAccessor.ConvertObjectToQuery(britevioDataType, value);
        }

        protected static void ValidateQuery(Query query)
        {
            query.pageSize = Math.Min (query.pageSize, QueryGenerator.AbsMaxRows - query.startRow);
        }

        protected string EscapeTypedValue(string val, DataTypes dt, string incDt)
        {
            if (dt == DataTypes.Other)
            {
                return _sqlGen.EscapeValue(val);
            }
            object obj = QueryDataReader.ConvertObject(incDt, val);

            return _sqlGen.EscapeValue(obj);
        }
    }
}
