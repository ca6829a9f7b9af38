/*
 * Turns the text values of a Britevio query result into typed values, and holds the accessor and
 * connection for derived readers. Each converter first checks IsNull, so null, empty or the "--"
 * marker yields null without parsing. Other text is parsed with the invariant culture, and
 * malformed input throws, either from Parse or, for dates, from ConvertDateTime.
 */
using System.Globalization;
using System;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Britevio
{
	abstract class QueryDataReader
    {
		private const string NullString = "--";
		protected BritevioDataAccessor _accessor;
        protected Connection _conn;

        protected static bool IsNull(string str)
        {
            return str.IsNullOrEmpty() || str == QueryDataReader.NullString;
        }

        public QueryDataReader(BritevioDataAccessor accessor, Connection conn)
        {
            _accessor = accessor;
            _conn = conn;
        }


        /// <summary>
        /// Picks a converter by Britevio type name, with "timestamp" and "date" sharing one; any
        /// other type returns s unchanged. For example, ("double", "2.5") gives 2.5, ("integer",
        /// "--") gives null and ("text", "x") gives "x".
        /// </summary>
        internal static object ConvertObject(String britevioDataType, string s)
        {
            switch (britevioDataType)
            {
                case "integer":
                    return ConvertInt(s);
                case "long":
                    return ConvertLong(s);
                case "double":
                    return ConvertDouble(s);
                case "timestamp":
				case "date":
                    return ConvertDateTime(s);
            }

            return s;
        }

        internal static double? ConvertDouble(string s)
        {
            if (!IsNull(s))
            {
                return double.Parse(s, CultureInfo.InvariantCulture);
            }
            else
            {
                return null;
            }
        }

        internal static double? ConvertInt(string s)
        {
            if (!IsNull(s))
            {
                return Int32.Parse(s, CultureInfo.InvariantCulture);
            }
            else
            {
                return null;
            }
        }

        internal static double? ConvertLong(string s)
        {
            if (!IsNull(s))
            {
                return Int64.Parse(s, CultureInfo.InvariantCulture);
            }
            else
            {
                return null;
            }
        }

        internal static DateTime? ConvertDateTime(string s)
        {
            if (IsNull(s))
            {
                return null;
            }
            DateTime datetime;
			
            // Both the date-only and the date-time member formats are accepted, so a value
            // matching either one parses; a non-null value matching neither reaches the throw
            // below.
            string memNameFormatStringWithoutTime = BritevioDataAccessor.GetMemberNameFormatString("date");
            string memNameFormatStringWithTime = BritevioDataAccessor.GetMemberNameFormatString("timestamp");
            if (DateTime.TryParseExact(s, new[] { memNameFormatStringWithoutTime, memNameFormatStringWithTime }, CultureInfo.InvariantCulture, DateTimeStyles.None, out datetime))
            {
                return datetime;
            }

            throw new ArgumentException("Could not convert " + s+" to a DateTime");

        }
    }
}
