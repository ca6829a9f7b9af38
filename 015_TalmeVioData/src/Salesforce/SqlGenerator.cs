using System;
using System.Globalization;

namespace TalmeVio.Data.Salesforce
{
    internal class SqlGenerator : Relational.SqlGenerator
    {
        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        { }

        protected override string GenerateTableSql(ITableQuery query)
        {
            // Only relational SQL queries are handled; any other query type throws
            // NotSupportedException.
            if (!(query is Relational.SqlQuery sqlQuery))
                throw new NotSupportedException();

            // The command text is sent as given, with only parameter values filled in; no clauses
            // are added here.
            string command = sqlQuery.CommandTextToRun;

            command = SubstituteParameters(command, sqlQuery.Parameters, sqlQuery.EnclosedParameters);

            return command;
        }

        /// <summary>
        /// Returns the command to put at the end of a SELECT statement in order to limit the
        /// number of rows returned.
        /// </summary>
        protected override string GetSelectLimitCommand(int? limit)
        {
            // A row limit is never added to a SELECT; limiting is left to GetLimitCommand.
            return null;
        }

        /// <summary>
        /// Returns the command to put at the end of a QueryStatement in order 
        /// to limit the number of rows returned. Returns null if the driver does
        /// not support limiting.
        /// </summary>
        protected override string GetLimitCommand(int? limit)
        {
            if (limit.HasValue)
            {
                // For example, a limit of 500 gives "Limit 500", written with invariant digits;
                // with no value, null is returned so nothing is added.
                return "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }
    }
}
