/*
 * Resolves column and measure names for Qlik tabular lookups using the name search of the Qlik
 * optimiser. When no stored measure matches, it falls back to a DAX-style calculated measure.
 */
using System.Collections.Generic;

using Data = TalmeVio.Data;
using XLC_SF_C = TalmeVio.SpreadsheetFunctions;
using XLC_SF_C_QE = TalmeVio.SpreadsheetFunctions.Common.QueryExecutors;
using XLC_SF_Q = TalmeVio.SpreadsheetFunctions.Queries;

namespace TalmeVio.SpreadsheetFunctions.Qlik.QueryExecutors
{
	class LookupTabularQueryExecutor : XLC_SF_C_QE.LookupTabularQueryExecutor
	{
		internal LookupTabularQueryExecutor(XLC_SF_Q.LookupTabularQuery lq) : base(lq)
		{ }

		protected override Dictionary<string, string> GetColumnFromName(Data.DataEngine de, Data.Connection conn, string colName)
		{
			return TwoPassQueryOptimiser.GetColumnFromName(de, conn, colName);
		}

		protected override Data.TabularDefinition.MeasureColumn GetMeasureColumn(Data.DataEngine de, Data.Connection conn, string colName)
		{
			try
			{
				var measure = TwoPassQueryOptimiser.GetMeasureFromName(de, conn, colName);

				// The table and column names from the matched metadata row form a plain measure
				// reference.
				return new TalmeVio.Data.TabularDefinition.Measure(measure["XL3_TABLE_NAME"], measure["XL3_COLUMN_NAME"]);
			}
			catch(Data.Access.MetadataException)
			{
				// Only a MetadataException from the name lookup leads here. IsDaxColonMeasure
				// decides whether colName can be read as a table name plus a DAX expression.
				if (de.IsDaxColonMeasure(conn, colName, out string tableName, out string daxExpression))
				{
					// When the expression names no table, a fixed table name is supplied so the
					// calculated measure always has one.
					tableName = tableName ?? "__xl3measure__";
					return new Data.TabularDefinition.CalculatedMeasure(null, daxExpression, tableName);
				}

				// Any other name is not a measure, so the original exception is rethrown with its
				// stack trace kept.
				throw;
			}
		}
	}
}
