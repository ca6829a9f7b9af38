namespace TalmeVio.SpreadsheetFunctions.Client
{
    using System.Collections.Generic;

    using TalmeVio.Data;

    /// <summary>
    /// Registers query execution components with the query engine based on the connection type each supports.
    /// </summary>
    public interface IQueryEngineRegistrar
    {
        /// <summary>
        /// Registers an optimiser, and the XML element name used to store settings for it, so that queries for each of
        /// the specified connection types are optimised by it.
        /// </summary>
        /// <param name="optimiser">The optimiser to register.</param>
        /// <param name="xmlElementName">The XML element name used when serialising optimiser settings.</param>
        /// <param name="keys">The connection types handled by the optimiser. Each may be registered only once.</param>
        void RegisterOptimiser(IQueryOptimiser optimiser, string xmlElementName, IReadOnlyList<ConnectionType> keys);

        /// <summary>
        /// Registers an executor so that queries optimised for each of the specified connection types are run by it.
        /// </summary>
        /// <param name="executor">The executor to register.</param>
        /// <param name="keys">The connection types handled by the executor. Each may be registered only once.</param>
        void RegisterExecutor(IQueryExecutor executor, IReadOnlyList<ConnectionType> keys);

        /// <summary>
        /// Registers the optimiser that provides the calculation functions.
        /// </summary>
        /// <param name="optimiser">The calculation functions optimiser.</param>
        void RegisterCalcFunctions(ICalcFunctionsOptimiser optimiser);
    }
}
