/*
 * Adjusts the relational SQL generator for Britevio: limits go in a trailing Limit clause, strings
 * are double-quoted with escapes, and dates become date(...) calls.
 */
using System;
using System.Globalization;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Britevio
{
    class SqlGenerator : TalmeVio.Data.Relational.SqlGenerator
    {

        public SqlGenerator(CultureInfo currentCulture) : base(currentCulture)
        {
        }

        protected override string GetSelectLimitCommand(int? limit)
        {
            return null;
        }

        protected override string GetLimitCommand(int? limit)
        {
            if (limit.HasValue)
                return "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture);
            return null;
        }


        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a"b becomes "a\"b" and the added
        /// backslash is not doubled again.
        /// </summary>
        public override string EscapeValue(string str)
        {
            return "\"" + str.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public override string EscapeValue(DateTime dt)
        {
            return "date(\"" + dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\")";
        }
    }
}
