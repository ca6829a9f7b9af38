using System;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using TalmeVio.Data.Access;

namespace TalmeVio.Excel.Addin
{
	

	[ExcelFunctionProvider]
	public static partial class Functions
	{



		#region Implementation

		/// <summary>
		/// Core implementation for all KPI_Lookup formulae
		/// </summary>
		/// <param name="connection">The Connection</param>
		/// <param name="kpiname">The name of the KPI</param>
		/// <param name="kpipart">The KPI part name</param>
		/// <param name="hiermems">the dimension member list</param>
		private static object XL3KpiLookup_Impl(int connection, string kpiname, string kpipart, params object[] hiermems)
		{
			// Unlike the property lookup, this also takes the caller's formula text, which is
			// passed to GetCaller for the query.
			ExcelReference caller;
			string bookName;
			string sheetName;
			string formula;
			GetCallerInfo(out caller, out bookName, out sheetName, out formula);

			//Get the Workbook from excel.
			TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
			if (book == null)
			{
				// An unknown workbook is handled by cell position rather than failing, since no
				// connection or query engine exists to use.
				return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
			}

			//See if we are just inserting charts.
			if (book.InCellChartFormulae.InsertionsExecuting)    //Check to see if we are currently inserting charts
			{
				//return back a blank
				return null;
			}

			//check the connection and tuples exist.
			if (book.Connections[connection] == null)
			{
				//return the error value for a broken connection.
				return "#con!";
			}

			//Check the MDX tuple.
			GetSlicerTuple(out string[] hierarchies, out string[] members, hiermems);

			//Call the Query engine for this.
			try
			{
				//Get the value
				double? number;
				string value;
				// KpiLookup fills number and value as out arguments, so they are only valid after
				// the call returns; all three results go to GetLookupReturnValue along with the
				// caller's position.
				return GetLookupReturnValue(book.QueryEngine.KpiLookup(GetCaller(formula, sheetName, caller), connection, kpiname, kpipart, hierarchies, members, out number, out value), number, value, book, sheetName, caller.ColumnFirst, caller.RowFirst);
			}
			catch (MetadataException ex)
			{
				// Only MetadataException is caught here; any other exception from the lookup
				// propagates to the calling function.
				return FormulaExceptionThrown(ex);
			}
		}

		#endregion

		#region Functions

		/// <summary>
		/// Look up the property of a KPI.
		/// </summary>
		/// <param name="connection">Connection to use</param>
		/// <param name="kpi">The name of the KPI to use</param>
		/// <param name="property">The name of the property to return</param>
		/// <param name="convertType">Convert Type</param>
		[ExcelFunction(Category = "DorriliaXL", Description = "Returns a property of the given KPI", IsMacroType = true, IsExceptionSafe = true)]
		public static object XL3KpiPropertyLookup([ExcelArgument(Name = "Connection", Description = "Connection to use")] int connection, [ExcelArgument(Name = "KPI", Description = "The name of the KPI to use")] string kpi, [ExcelArgument(Name = "Property", Description = "The name of the property to return")] string property, [ExcelArgument(Name = "Convert Type", Description = "Convert Type")][Optional] object convertType)
		{
			// Anything thrown while reading caller info or the workbook, not only metadata
			// failures, is reported and returned as an error value instead of escaping to Excel.
			try
			{
				ExcelReference caller;
				string bookName;
				string sheetName;
				GetCallerInfo(out caller, out bookName, out sheetName);

				//Get the Workbook from excel.
				TalmeVio.Excel.Model.Workbook book = GetWorkbook(bookName);
				if (book == null)
				{
					return HandleBookIsUnknown(bookName, sheetName, caller.ColumnFirst, caller.RowFirst);
				}
				if (book.Connections[connection] == null)
				{
					//return the error value for a broken connection.
					return "#con!";
				}

				// Metadata failures are returned as cell errors directly, without going through
				// OnFunctionException as other exceptions do.
				try
				{
					return book.QueryEngine.GetKpiProp(connection, kpi, property);
				}
				catch (MetadataException ex)
				{
					return FormulaExceptionThrown(ex);
				}
			}
			catch (Exception ex)
			{
				OnFunctionException(ex);
				return FormulaExceptionThrown(ex);
			}
		}

		#endregion
	}
}
