/*
 * Extends CubeBuilder so that one database queried with different connection variable values gets
 * a separate DatabaseInfo for each distinct set of values. GetDatabaseInfo reuses an entry whose
 * database and variable values match and otherwise creates and records a new one. TryDeleteFiles
 * then clears the files of every recorded entry for that database. While a cube file is built, the
 * SQL query's parameters are bound to the connection's current variable values and put back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using TalmeVio;
using TalmeVio.Data.AnalysisServices.Xmla;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.AnalysisServices
{
    public class CubeBuilderWithParameters : CubeBuilder
    {
        /// <summary>
        /// Filled by GetDatabaseInfo; entries are not removed in this class.
        /// </summary>
        private List<DatabaseInfoWithParameters> _pivotDatabasesWithParameters;

        private class DatabaseInfoWithParameters : DatabaseInfo
        {
            internal Dictionary<string, object> VariableValues { get; set; }
            public DatabaseInfoWithParameters(PivotDefinition.Database db) : base(db) { }
        }

        public CubeBuilderWithParameters(CultureInfo currentCulture, ITalmeVioLogger logger)
            : base(currentCulture, logger)
        {
            _pivotDatabasesWithParameters = new List<DatabaseInfoWithParameters>();
            _logger.Verbose("CubeBuilderWithParameters created");
        }

        /// <summary>
        /// The base result is used only for its Database. For example, two calls whose variables
        /// are both {Year=2020} return the same object, while a later call with {Year=2021} creates
        /// and stores a second entry.
        /// </summary>
        public override DatabaseInfo GetDatabaseInfo(Data.Connection Conn)
        {
            DatabaseInfo dbi = base.GetDatabaseInfo(Conn);

            foreach (DatabaseInfoWithParameters paramDbi in _pivotDatabasesWithParameters)
            {
                if (paramDbi.Database == dbi.Database && VariablesEqual(paramDbi, Conn))
                    return paramDbi;
            }

            DatabaseInfoWithParameters newDbi = new DatabaseInfoWithParameters(dbi.Database);
            newDbi.VariableValues = GetVariableValues(Conn);
            _pivotDatabasesWithParameters.Add(newDbi);
            return newDbi;
        }

        private static bool VariablesEqual(DatabaseInfoWithParameters dbi, Data.Connection conn)
        {
            // With equal counts, finding every connection variable name in the stored dictionary
            // means both hold exactly the same set of names.
            if (conn.Variables.Count != dbi.VariableValues.Count)
                return false;

            foreach (var v in conn.Variables)
            {
                if (!dbi.VariableValues.TryGetValue(v.Name, out var value))
                    return false;

                if (!VariableValuesEqual(value, v.Value?.BoxedValue))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Arrays are compared element by element, recursing into nested arrays, so two separate
        /// int arrays {1,2} count as equal. Other values use object.Equals, so two nulls are equal.
        /// </summary>
        private static bool VariableValuesEqual(object o1, object o2)
        {
            if (o1 is Array a && o2 is Array b)
            {
                if (a.Length != b.Length)
                    return false;

                return a.Cast<object>().Zip(b.Cast<object>(), VariableValuesEqual).All(equal => equal);
            }
            else
                return object.Equals(o1, o2);
        }

        private static Dictionary<string, object> GetVariableValues(Data.Connection conn)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (var v in conn.Variables)
            {
                // Dictionary.Add throws if two variables share a name. A variable without a value
                // is stored as null.
                values.Add(v.Name, v.Value?.BoxedValue);
            }
            return values;
        }

        /// <summary>
        /// Removes the files of every parameter variant of the same database, then those of the
        /// entry passed in.
        /// </summary>
        public override void TryDeleteFiles(DatabaseInfo dbi)
        {
            foreach (DatabaseInfoWithParameters paramDbi in _pivotDatabasesWithParameters)
            {
                if (paramDbi.Database == dbi.Database)
                    base.TryDeleteFiles(paramDbi);
            }
            base.TryDeleteFiles(dbi);
        }

        /// <summary>
        /// If any variable has no value, only metadata is built
        /// </summary>
        protected override bool MetadataOnly(Data.Connection Conn, DatabaseInfo info)
        {
            if(Conn.Variables.Any(v => v.Value?.BoxedValue == null))
                return true;

            return base.MetadataOnly(Conn, info);
        }

        protected override void BuildCubeFile(Data.Connection Conn, IXmlaConnection XmlaConn, DatabaseInfo info, string path)
        {
            // The using block puts the original parameter variables back even if the build throws.
            using(new VariableValueUpdater(Conn, info))
                base.BuildCubeFile(Conn, XmlaConn, info, path);
        }

        private class VariableValueUpdater : IDisposable
        {
            private Data.Connection _conn;
            private DatabaseInfo _info;
            private Dictionary<string, IVariable> _originalValues;

            internal VariableValueUpdater(Data.Connection conn, DatabaseInfo info)
            {
                _conn = conn;
                _info = info;
                _originalValues = new Dictionary<string, IVariable>();
                SetupVariables();
            }

            /// <summary>
            /// Non-SqlQuery data sources are left as they are. The original variable of every
            /// parameter is saved, but it is replaced only when the connection has a variable of
            /// that name with a value.
            /// </summary>
            private void SetupVariables()
            {
                SqlQuery query = _info.Database.DataSource as SqlQuery;
                if (query == null)
                    return;

                foreach (Parameter parameter in query.Parameters)
                {
                    _originalValues[parameter.Name] = parameter.Variable;
                    var variable = _conn.Variables[parameter.Name];
                    if (variable?.Value != null)
                        parameter.Variable = new ObjectVariable { Name = parameter.Name, Value = variable.Value.BoxedValue };
                }
            }

            public void Dispose()
            {
                SqlQuery query = _info.Database.DataSource as SqlQuery;
                if (query == null)
                    return;

                foreach (Parameter parameter in query.Parameters)
                {
                    // Expects the same parameter names as at setup; a name added since then is
                    // missing from the dictionary, and the indexer throws.
                    parameter.Variable = _originalValues[parameter.Name];
                }
            }
        }
    }
}
