/*
 * Adapts the tabular-report lookup for Qlik. Measures defined by with-members become calculated
 * measures, and member captions are parsed with the invariant culture before falling back to the
 * base conversion.
 */
namespace TalmeVio.SpreadsheetFunctions.TupleSetQueries.Qlik.QueryExecutors
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using TalmeVio.Data;
    using TalmeVio.Data.TabularDefinition;
    using TalmeVio.SpreadsheetFunctions.Queries;
    using TalmeVio.SpreadsheetFunctions.TupleSetQueries.Common.QueryExecutors;

    internal class LookupQueryExecutor : LookupQueryExecutorByTabularReport
    {
        public LookupQueryExecutor(LookupQuery query)
            : base(query)
        { }

        protected override MeasureColumn CreateMeasureColumn(DataEngine dataEngine, Connection conn, Dictionary<string, string>[] measCols, string measure, List<WithMember> measWithMems)
        {
            // A with-member is used only when its unique name equals the measure and it carries
            // MDX; otherwise the base class builds the column.
            var withMem = measWithMems?.FirstOrDefault(m => m.UniqueName == measure) ?? default(WithMember);
            if (withMem.Mdx != null)
            {
                return new CalculatedMeasure(null, withMem.Mdx, withMem.Caption);
            }
            return base.CreateMeasureColumn(dataEngine, conn, measCols, measure, measWithMems);
        }
        protected override object MemberCaptionToObject(string memName, DataTypes dt)
        {
            switch (dt)
            {
                // TalmeVio.Data.DataTypes
                case DataTypes.Numeric: if (double.TryParse(memName, NumberStyles.Any, CultureInfo.InvariantCulture, out var numRes)) return numRes; break;
                case DataTypes.DateTime: if (DateTime.TryParse(memName, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dtRes)) return dtRes; break;
            }
            return base.MemberCaptionToObject(memName, dt);
        }
    }
}
