/*
 * Builds and reads the DAX text for tabular reports. A restriction map of column to value becomes
 * equality tests joined by &&, using column types and query names looked up through the data
 * accessor and connection. TryParseDaxFilter reads such text back without any lookups, so its keys
 * are the qualified names, not bare column names. Report DAX comes either from the report's
 * override or from a Query or QuerySchema. Filters and measures can also be written as "prefix
 * name:=expression" statements, which the helpers here build and recognise.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;

using System;
using System.Linq;
using static TalmeVio.Data.Properties;
using TalmeVio.Data;
using Serilog;
using TalmeVio.Data.TabularDefinition;

namespace TalmeVio.Data.AnalysisServices.Dax
{
	internal static class DaxGenerator
	{
		internal const string IllegalDaxChars=".,;':/\\*|?&%$!+=()[]{}<>";



		/// <summary>
		/// Each restriction becomes "qualified name=literal", formatted by ToDaxString for that
		/// column's data type. Two entries give "A=x &amp;&amp; B=y", where A and B are the
		/// XL3_TABLE_AND_COLUMN_QUERY_NAME values. A null or empty map yields the DAX true literal,
		/// so callers always get a usable boolean expression.
		/// </summary>
		internal static string GenerateDaxFilter(DataAccessorBase de, TalmeVio.Data.Connection Conn, string TableName, Dictionary<string, object> Restrictions)
		{
			string daxFilter = "";
			if (Restrictions != null && Restrictions.Count != 0)
			{
				// Starts empty so the first test has no leading " && ".
				string concatOperator = "";
				foreach (KeyValuePair<string, object> kp in Restrictions)
				{
                    DataTypes DataType = TalmeVio.Data.Properties.Column.GetDataType(de.GetTableColumn(Conn, TableName, kp.Key));
					string FilterTableAndCol = de.GetTableColumnProp(Conn, TableName, kp.Key, "XL3_TABLE_AND_COLUMN_QUERY_NAME");
					daxFilter += concatOperator + FilterTableAndCol + "=" + DataAccessorBase.ToDaxString(kp.Value, DataType);
					concatOperator = " && ";
				}
			}
			else
			{
                daxFilter = DataAccessorBase.ToDaxString(true); //Copes with filters with no restrictions 
			}
			return daxFilter;
		}

        /// <summary>
        /// Reverses GenerateDaxFilter. The text is split on "&amp;&amp;", and each part is split at
        /// its first '=' into a trimmed key and value. Quoted values are unquoted, then
        /// invariant-culture numbers become doubles, and anything else stays as raw text. Returns
        /// false for null or empty text, for any part without '=', or for an exception, which is
        /// logged. After a false return, Restrictions may be null or partly filled.
        /// </summary>
        internal static bool TryParseDaxFilter(DataAccessorBase de, TalmeVio.Data.Connection Conn, string Filter, out Dictionary<string, object> Restrictions)
        {
            Restrictions = null;
            try
            {
                if (Filter.IsNullOrEmpty())
                    return false;

                Restrictions = new Dictionary<string, object>();
                foreach (string TableAndColFilter in Filter.Split("&&", StringSplitOptions.None))
                {
                    // A count of 2 splits only at the first '=', so values that contain '=' stay
                    // whole.
                    var kv = TableAndColFilter.Split(new[] { '=' }, 2);
                    if (kv.Length != 2)
                        return false;
                    string TableAndCol = kv[0].Trim();
                    string FilterValue = kv[1].Trim();
                    object ParsedValue;
                    if (FilterValue.StartsWith("\"") && FilterValue.EndsWith("\""))
                    {
                        // Strips the outer quotes and collapses doubled quotes, so "a""b" in DAX
                        // becomes a"b.
                        ParsedValue = FilterValue.Substring(1, FilterValue.Length - 2).Replace("\"\"", "\"");
                    }
                    else
                    {
                        // NumberStyles.Any accepts thousands separators and exponents, so
                        // "1,234.5" gives 1234.5 and "1e3" gives 1000.
                        if (double.TryParse(FilterValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number))
                        {
                            ParsedValue = number;
                        }
                        else
                        {
                            ParsedValue = FilterValue;
                        }
                    }
                    // The indexer overwrites, so when a key repeats the last value wins and no
                    // exception is raised.
                    Restrictions[TableAndCol] = ParsedValue;
                }

                return true;
            }
            catch (Exception ex)
            {
                ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "Error parsing dax filter {filter}", Filter);
                return false;
            }
        }

        internal static string GenerateDax(DataAccessorBase de, TabularReport rep, ref RowsetReaderHandler originalhandler)
        {
            Query q = new Query(de, rep);
            return GenerateDax(de, rep, q, ref originalhandler);
        }

        internal static string GenerateSchemaDax(DataAccessorBase de, TalmeVio.Data.TabularDefinition.TabularReport rep, ref RowsetReaderHandler originalhandler)
        {
            QuerySchema q = new QuerySchema(de, rep);
            return GenerateDax(de, rep, q, ref originalhandler);
        }
        /// <summary>
        /// A non-empty DaxOverride is returned as is and the handler is not touched. Otherwise the
        /// query builds the DAX and may replace the handler through the ref argument.
        /// </summary>
        static string GenerateDax(DataAccessorBase de, TabularReport rep, Query query, ref RowsetReaderHandler originalhandler)
        {
            if (!string.IsNullOrEmpty(rep.DaxOverride))
            {
                //The user has specified a DAX query override to be used.  We will use that rather than generating our own.
                return rep.DaxOverride;
            }
            else
            {
                string dax;
                dax = query.GetDax(ref originalhandler);
                return dax;
            }
        }

        private const string DaxColonObjectFilterSeperator = ":=";
        /// <summary>
        /// For example, prefix "P", name "Col" and filter "a,b" give "PCol:=a,b".
        /// </summary>
        public static string CreateDaxColonFilter(string tableOrColumn, string filter, string prefix)
        {
            return $"{prefix}{tableOrColumn}" + DaxColonObjectFilterSeperator + filter;
        }

        /// <summary>
        /// Checks if the text matches the following format: ASdscription:=a,other,filter
        /// </summary>
        public static bool IsDaxColonFilter(string text, string prefix, out string tableOrColumn, out string filter)
        {
            return IsDaxColonStatement(text, true, prefix, out tableOrColumn, out filter);
        }

        /// <summary>
        /// The prefix must match case-insensitively and the text must be longer than it. The name
        /// is the text between the prefix and the first ":=", and the filter is everything after
        /// it. If ":=" appears only inside the prefix, the search after the prefix finds nothing
        /// and the method returns false. With no separator, the whole remainder is the filter and
        /// the name is null, but only when no name part is required.
        /// </summary>
        private static bool IsDaxColonStatement(string text, bool requireNamePart, string prefix, out string tableOrColumn, out string filter)
        {
            if (text != null && (text.Length > prefix.Length) && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string searchMatch;
                if (text.Contains(DaxColonObjectFilterSeperator))
                {
                    searchMatch = text.Substring(prefix.Length);
                    int index = searchMatch.IndexOf(DaxColonObjectFilterSeperator, StringComparison.OrdinalIgnoreCase);
                    if (index == -1)
                    {
                        filter = tableOrColumn = default;
                        return false;
                    }
                    tableOrColumn = searchMatch.Substring(0, index);
                    // Adding 2 skips the two-character ":=" separator.
                    filter = searchMatch.Substring(index + 2);
                    return true;
                }
                else if (!requireNamePart)
                {
                    tableOrColumn = default;
                    filter = text.Substring(prefix.Length);
                    return true;
                }
            }
            filter = tableOrColumn = default;
            return false;
        }

        public static string CreateDaxColonMeasure(string caption, string expresssion, string prefix)
        {
            return CreateDaxColonFilter(caption, expresssion, prefix);
        }

        /// <summary>
        /// Unlike filters, a measure needs no name part, so "PSUM(x)" gives a null caption and the
        /// expression "SUM(x)".
        /// </summary>
        public static bool IsDaxColonMeasure(string text, string prefix, out string caption, out string expresssion)
        {
            return IsDaxColonStatement(text, false, prefix, out caption, out expresssion);
        }
    }




}
