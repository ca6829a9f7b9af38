/*
 * Supplies the SAP HANA flavour of the relational SQL generator: a trailing Limit clause,
 * double-quoted identifiers and CALL with parenthesised arguments for procedures. It also builds
 * the PLACEHOLDER argument list that passes variable values into calculation views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TalmeVio.Data.ReportDefinition;
using System.Text;
using System.Linq;

namespace TalmeVio.Data.Sql.SapHana
{
    public class SqlGenerator : Relational.SqlGenerator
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
            {
                return "Limit " + limit.Value.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return null;
            }
        }

        public override string EscapeField(string field)
        {
            return "\"" + field + "\"";
        }
        protected override string ExecuteProcedureKeyword
        {
            get { return "CALL"; }
        }

        protected override bool ExecuteProcedureRequiresParens
        {
            get { return true; }
        }

        /// <summary>
        /// Pairs each supplied value with its catalog row by VARIABLE_NAME and emits one
        /// PLACEHOLDER entry per usable value, separated by commas inside one pair of parentheses.
        /// Returns null when there are no values or none produced an entry, so an empty () is never
        /// returned.
        /// </summary>
        internal string GetPlaceholderClause(List<Dictionary<string, string>> variables, IEnumerable<Variable> variableValues)
        {
            if (!variableValues.Any())
            {
                return null;
            }

            bool hasValues = false;
            StringBuilder sb = new StringBuilder();

            sb.Append("(");
            string delimiter = "";
            foreach (var val in variableValues)
            {
                Dictionary<string,string> varProps = variables.FirstOrDefault(v => v["VARIABLE_NAME"] == val.Name);

                //
                // only SAP HANA scripted calc view variables have SAPHANA placeholders
                //
                if (varProps == null || varProps["SAPHANA_VARTYPE"] != "PARAMETER" || varProps["SAPHANA_PLACEHOLDER"].IsNullOrEmpty())
                {
                    continue;
                }

                var value = val.Value != null ? val.Value.BoxedValue : null;

                //
                // a multi-value variable is passed as a single comma separated list of escaped values
                //
                object placeholderValue = value;
                // An array such as {1, 2} has each element escaped and joined with commas, and
                // that list is escaped again as one value below; an empty array is skipped.
                if (value is Array)
                {
                    //
                    // truely multivalue here
                    //
                    Array arr = (Array)value;

                    if (arr.Length == 0)
                    {
                        placeholderValue = null; // ignore it
                    }
                    else
                    {
                        string mv = "";
                        string mvdelimiter = "";
                        foreach (object o in arr)
                        {
                            mv += mvdelimiter + EscapeValue(o);
                            mvdelimiter = ",";
                        }
                        placeholderValue = mv;
                    }
                   
                }
                else if (value is IFormattable)
                {
                    // Numbers, dates and other formattable values are escaped here and then
                    // escaped once more as the placeholder value; strings and other values are
                    // escaped only once.
                    placeholderValue = EscapeValue(value);
                }

                if (placeholderValue != null)
                {
                    // Each entry reads PLACEHOLDER = (name, value), with the keyword, the
                    // catalog's SAPHANA_PLACEHOLDER name and the value all passed through
                    // EscapeValue.
                    sb.Append(delimiter + EscapeValue("PLACEHOLDER") + " = (" + EscapeValue(varProps["SAPHANA_PLACEHOLDER"]) + "," + EscapeValue(placeholderValue) + ")");
                    delimiter = ", ";
                    
                    hasValues = true;
                }


            }

            sb.Append(")");

            if(!hasValues)
            {
                return null;
            }

            return sb.ToString();
        }
    }
}
