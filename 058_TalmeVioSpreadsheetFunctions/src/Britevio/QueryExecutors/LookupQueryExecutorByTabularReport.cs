/*
 * Adapts the shared tabular-report lookup executor to this data source. It overrides how
 * hierarchies are split into common and varying ones, how columns and measures are built from
 * metadata, and how member captions become typed values. Column and measure metadata are read from
 * the data engine as dictionaries keyed by XL3_ property names. Measures defined by matching with
 * members become calculated measures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.SpreadsheetFunctions.Common;
using TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Britevio.QueryExecutors
{
	class LookupQueryExecutorByTabularReport : SpreadsheetFunctions.Common.QueryExecutors.LookupQueryExecutorByTabularReport
    {
        public LookupQueryExecutorByTabularReport ( LookupQuery query ) : base ( query ) { }
        
        protected override bool [] IdentifyCommonMembers ( DataEngine de, Connection conn )
        {
            var CommonMems = base.IdentifyCommonMembers ( de, conn );
            // An empty result is returned untouched.
            if ( CommonMems.Length > 0 )
            {
                // If every hierarchy is common, the first one that is not the measures hierarchy
                // is made non-common, so at least one hierarchy varies per row. For example,
                // [Measures, Date, Product] all true becomes [true, false, true]. A query made
                // only of the measures hierarchy throws.
                if ( CommonMems.All ( b => b ) )
                {
                    // Find measures hierarchy
                    string measHier = de.GetCubeProp ( conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );
                    int hierIx = Array.FindIndex ( query.Hierarchies, h => h != measHier );
                    if ( hierIx == -1 )
                        throw new ArgumentException ( "Could not find non-measures hierarchy." );
                    CommonMems [hierIx] = false;
                }
            }
            return CommonMems;
        }

        protected override Column CreateTableColumn ( DataEngine dataEngine, Connection conn, Dictionary<string, string> col )
        {
            // Any usage value other than 1 becomes a plain table column, and usage 1 is built by
            // the base class. The value must be an integer string, or int.Parse throws.
            if ( int.Parse ( col ["XL3_COLUMN_USAGE"], System.Globalization.CultureInfo.InvariantCulture ) != 1 )
            {
                return new TableColumn ( col ["XL3_TABLE_NAME"], col ["XL3_COLUMN_NAME"] );
            }
            return base.CreateTableColumn(dataEngine, conn, col);
        }
        
        protected override MeasureColumn CreateMeasureColumn ( DataEngine dataEngine,Connection conn, Dictionary<string, string> [] measCols, string measure, List<WithMember> measWithMems )
        {
            // WithMember is a value type here, so a missing match yields a default whose Mdx is
            // null, which falls through to the stored measure columns.
            var w = measWithMems?.FirstOrDefault ( m => m.UniqueName == measure ) ?? default;
            if ( w.Mdx != null)
                return new CalculatedMeasure ( null, w.Mdx, w.Caption );

            var cols = dataEngine.GetMeasureProps (conn, measure);
            return new Measure ( cols ["XL3_TABLE_NAME"], cols ["XL3_COLUMN_NAME"] );
        }

        /// <summary>
        /// Empty captions map to null. Numeric and date captions are parsed with the invariant
        /// culture, so "1,234.5" gives 1234.5 under any user locale. A caption that fails to parse
        /// is left to the base conversion.
        /// </summary>
        protected override object MemberCaptionToObject ( string memName, Data.DataTypes dt )
        {
            if ( memName == "" )
                return null;

            switch (dt)
            {
                case DataTypes.Numeric:
                    //Measure, must have value
                    if (double.TryParse(memName, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d))
                        return d;

                    break;
                case DataTypes.DateTime:
                    // Use invariant culture to ensure it matches date format of MDX query - otherwise would match if same culture
                    if ( DateTime.TryParse ( memName, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt2 ) )
                        return dt2;
                    break;
            }

            return base.MemberCaptionToObject(memName, dt);
        }
    }
}
