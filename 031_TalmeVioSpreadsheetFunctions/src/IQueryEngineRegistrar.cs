using System.Collections.Generic;
using TalmeVio.Data;

namespace TalmeVio.SpreadsheetFunctions
{
	/// <summary>
	/// Service that allows providers to add OLAP vendor "products" to the calculation engine.
	/// </summary>
	public interface IQueryEngineRegistrar
	{
		/// <summary>
		/// Registers components to support the OLAP functions in the spreadsheet.
		/// </summary>
		/// <param name="optimiser">OLAP driver component for OLAP cell formulas.</param>
		/// <param name="xmlElementName">Tag name for XML tag that stores connection info for the driver. NOT the connection type.</param>
		/// <param name="keys">The ConnectionType values supported by this driver.</param>
		/// <remarks>
		/// This method should not be called within the constructor of provider components as the object is not ready to 
		/// be used as normal yet. It should be called from a post-construction message handler.
		/// </remarks>
		void RegisterOptimiser(IQueryOptimiser optimiser, string xmlElementName, IReadOnlyList<ConnectionType> keys);
		/// <summary>
		/// Keys are the connection types whose queries this executor runs.
		/// </summary>
		void RegisterExecutor(IQueryExecutor executor, IReadOnlyList<ConnectionType> keys);
		/// <summary>
		/// Takes no keys, unlike the other registrations.
		/// </summary>
		void RegisterCalcFunctions(ICalcFunctionsOptimiser optimiser);
	}
}
