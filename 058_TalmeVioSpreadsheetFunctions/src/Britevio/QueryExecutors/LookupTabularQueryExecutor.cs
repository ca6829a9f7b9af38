/*
 * Resolves Britevio lookup columns and measures before the shared tabular lookup logic runs.
 * Colon-defined measures, table measures and columns become calculated measures, calculated
 * columns become calculated members, and column metadata comes from the two-pass optimiser. To
 * decide which lookup columns are common, it starts from the base result and clears the flag for
 * any column that a colon measure's toDate call refers to. It also never returns an array in which
 * every flag is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions.Queries;
using Column = TalmeVio.Data.TabularDefinition.Column;

namespace TalmeVio.SpreadsheetFunctions.Britevio.QueryExecutors
{
    /// <summary>
    /// Britevio form of the tabular lookup. Calculated columns and colon-defined measures are
    /// resolved here before the base query logic runs.
    /// </summary>
    internal class LookupTabularQueryExecutor : SpreadsheetFunctions.Common.QueryExecutors.LookupTabularQueryExecutor
    {
        internal LookupTabularQueryExecutor(LookupTabularQuery lq) : base(lq) { }

        protected override bool[] IdentifyCommonMembers(DataEngine de, Connection conn)
        {
            // Starts from the base decision; the flags line up by index with
            // LookupTabularQuery.ColumnNames, which MakeFormulaeNonCommon relies on when it clears
            // entries.
            var commonMems = base.IdentifyCommonMembers(de, conn);

            MakeFormulaeNonCommon(de, conn, commonMems);

            // When every column is common, the first flag is cleared so at least one column stays
            // non-common, e.g. [true, true] becomes [false, true]. An empty array is returned as
            // it is.
            if (commonMems.Length > 0 && commonMems.All(b => b))
            {
                commonMems[0] = false;
            }

            return commonMems;
        }

        /// <summary>
        /// Flags are only ever cleared here, never set, so this step can only shrink the set of
        /// common columns chosen by the base.
        /// </summary>
        private void MakeFormulaeNonCommon(DataEngine de, Connection conn, bool[] commonMems)
        {
            foreach (var measure in _measures)
            {
                string calcName, expr;

                // Only colon-defined measures are inspected; any other measure leaves the flags
                // untouched.
                if (de.IsDaxColonMeasure(conn, measure, out calcName, out expr))
                {
                    var referencedFields = GetReferencedFields(expr);

                    if (referencedFields.Count > 0)
                    {
                        for (var i = 0; i < LookupTabularQuery.ColumnNames.Length;i++)
                        {
                            var colName = LookupTabularQuery.ColumnNames[i];

                            Dictionary<string, string> columnOut;
                            // A calculated column is compared through its summary expression and
                            // any other column through its own name, so a calculated column built
                            // on a field also matches that field.
                            var colExpr = TwoPassQueryOptimiser.TryGetCalulatedColumnFromName(de, conn, colName, out columnOut)
                                ? columnOut["XL3_COLUMN_SUMMARY"]
                                : colName;

                            // Matching is a case-insensitive substring test, so a field [Date]
                            // matches any column text that contains [Date].
                            if (referencedFields.Any(field => colExpr.Contains(field, StringComparison.OrdinalIgnoreCase)))
                            {
                                commonMems[i] = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Functions for which the fields need to remain on the rows to work properly
        /// </summary>
        private IEnumerable<string> FunctionsRequiringFieldOnRows
        {
            get
            {
                yield return "toDate";
            }
        }

        /// <summary>
        /// Collects the arguments of every toDate call in the expression that look like field
        /// references. If a call's arguments come back as [Date] and 1, the 1 is dropped as a
        /// number and [Date] is kept; an expression with no such call gives an empty set.
        /// </summary>
        private HashSet<string> GetReferencedFields(string expr)
        {
            var ssc = new SpreadsheetCommon(CultureInfo.InvariantCulture);

            //Hash set of names, de-duplicates and permits fast check for membership
            var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var func in FunctionsRequiringFieldOnRows)
            {
                // The pattern runs from the function name to the first closing parenthesis after
                // it, ignoring case.
                var matches = Regex.Matches(expr, $"{func}\\([^\\)]*\\)", RegexOptions.IgnoreCase);

                fields.AddRange(
                    matches.Cast<Match>() // Select all expressions where func is called
                        .Select((match) => match.Value.Trim())
                        .SelectMany((funcCall) => ssc.ParseFormulaArguments(funcCall, func)) // Extract the arguments to the functions
                        .Select((arg) => arg.Trim())
                        .Where((arg) => IsField(arg)) // Ignore empty arguments, strings and numbers
                );
            }

            return fields;
        }

        private bool IsField(string arg)
        {
            // The order of the tests matters: the empty test runs first and short-circuits, so
            // IsString never indexes into an empty argument.
            return !IsEmpty(arg) && !IsString(arg) && !IsNumber(arg);
        }

        private bool IsEmpty(string arg)
        {
            return arg.IsNullOrEmpty();
        }

        private bool IsString(string arg)
        {
            // Strings are surrounded with double quotes
            return arg[0] == '"' && arg[arg.Length - 1] == '"';
        }

        private bool IsNumber(string arg)
        {
            double unusedValue;
            // The text is parsed with the invariant culture and float style, so 1.5 and 1e3 count
            // as numbers in any locale; the parsed value itself is discarded.
            return Double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out unusedValue);
        }

        protected override Column CreateMemberColumn(DataEngine de, Connection conn, string colName)
        {
            Dictionary<string, string> outColumn;
            // Calculated columns are built from their summary expression and caption instead of
            // going through the base column creation.
            if (TwoPassQueryOptimiser.TryGetCalulatedColumnFromName(de, conn, colName, out outColumn))
            {
                return new CalculatedMember(outColumn["XL3_COLUMN_SUMMARY"], outColumn["XL3_COLUMN_CAPTION"]);
            }

            return base.CreateMemberColumn(de, conn, colName);
        }

        protected override Dictionary<string, string> GetColumnFromName(DataEngine de, Connection conn, string colName)
        {
            return TwoPassQueryOptimiser.GetColumnFromName(de, conn, colName);
        }

        protected override MeasureColumn GetMeasureColumn(DataEngine de, Connection conn, string colName)
        {
            string calcName, expression;

            // The lookup order is colon measure, then table measure, then column, and the first
            // match wins. A name that matches none of them raises a MetadataException.
            if (de.IsDaxColonMeasure(conn, colName, out calcName, out expression))
            {
                return new CalculatedMeasure(null, expression, calcName);
            }

            Dictionary<string, string> outTableMeasure;

            if(de.TryGetOnlyTableMeasureCalled(conn, colName, out outTableMeasure))
            {
                string tableQueryableColName = outTableMeasure["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
                string colCaption = outTableMeasure["XL3_COLUMN_CAPTION"];

                // Table measures and plain columns are both wrapped as calculated measures over
                // their table-qualified query name, with the caption as the display name.
                return new CalculatedMeasure(null, tableQueryableColName, colCaption);
            }

            Dictionary<string, string> outColumn;

            if (de.TryGetOnlyColumnCalled(conn, colName, out outColumn))
            {
                string tableQueryableColName = outColumn["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
                string colCaption = outColumn["XL3_COLUMN_CAPTION"];

                return new CalculatedMeasure(null, tableQueryableColName, colCaption);
            }

            throw new Data.Access.MetadataException($"Could not find measure {colName}");
        }
    }
}
