/*
 * Builds the text of a spreadsheet lookup formula: the connection id first, then a quoted property
 * name and a formula argument for each selection in the slice. The function name depends on
 * writeability and slice size. For example, a read-only slice of two entries gives
 * =XL3Lookup(id,name1,value1,name2,value2), with each name and value in the form the helpers
 * produce.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.View.Formulae
{
    public static class LookupSerialiser
    {
        /// <summary>
        /// A read-only slice with more entries than this uses the legacy function name. The test is
        /// strictly greater, so exactly 20 entries still uses the standard name.
        /// </summary>
        public const int MaxStandardLookupSliceSize = 20;

        public static string GenerateLookup(DataEngine de, Connection connection, Dictionary<string, SelectionItem> slice, bool isWriteable)
        {
            StringBuilder formula = new StringBuilder();
            formula.Append("=" + GetLookupFormulaName(isWriteable, slice.Count));
            formula.Append('(');
            formula.Append(connection.Id);  // first argument is always the connection (even for RW formula)

            foreach (KeyValuePair<string, SelectionItem> kvp in slice)
            {
                formula.Append(',');
                formula.Append(SpreadsheetCommon.MakeStringForFormula(kvp.Key));  // property name
                formula.Append(',');
                // The true flag is passed for every property value. The argument text comes
                // entirely from the selection item.
                formula.Append(kvp.Value.GenerateArgumentForFormula(de, connection, true)); // property value
            }

            formula.Append(')');

            return formula.ToString();
        }

        public static string GetLookupFormulaName(bool isWriteable, int sliceCount)
        {
            // Writeability is checked first, so a writeable slice keeps the RW name at any size. A
            // read-only slice of 25 entries falls through to the legacy name.
            if (isWriteable)
            {
                return "XL3LookupRW";
            }
            else if (sliceCount > MaxStandardLookupSliceSize)
            {
                return "XL3LookupLegacy";
            }
            else
            {
                return "XL3Lookup";
            }
        }
    }
}
