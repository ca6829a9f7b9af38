namespace TalmeVio.SpreadsheetFunctions
{
    using System;
    using TalmeVio.Data;
    using TalmeVio.Model;

    /// <summary>
    /// Registers all the query optimisers and executors for OLE DB providers supporting PivotTable MDX queries
    /// </summary>
    /// <remarks>
    /// This will exclude Dorrilia which requires custom engines.
    /// </remarks>
    public static class StandardQueryProviders
    {
        /// <summary>
        /// Registers all the query engines supported for OLE DB
        /// </summary>
        /// <param name="registrar">The registrar</param>
        /// <param name="workbook">The workbook currently being evaluated</param>
        /// <param name="dataEngine">The data engine used to execute queries</param>
        /// <param name="spreadsheetCommon">The instance of spreadsheet common currently being used</param>
        public static void Register(IQueryEngineRegistrar registrar, Workbook workbook, DataEngine dataEngine, SpreadsheetCommon spreadsheetCommon)
        {
            // Only the registrar is checked; workbook, data engine and spreadsheet common go to
            // each engine as given.
            if (registrar == null)
            {
                throw new ArgumentNullException(nameof(registrar));
            }

            // PivotTable
            {
                // The same optimiser is passed to the executor, which takes it as its hierarchy
                // name fixer for ranking queries.
                var optimiser = new TupleSetQueries.PivotTable.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
                var connections = new[] { ConnectionType.PivotTable, ConnectionType.RelationalInMemory };
                registrar.RegisterOptimiser(optimiser, "ptqueryopt", connections);
                registrar.RegisterExecutor(new TupleSetQueries.PivotTable.QueryExecutor(workbook, dataEngine, optimiser), connections);
            }

            // Qlik
            {
                // Unlike the PivotTable executor, the Qlik and Britevio executors are built without
                // the optimiser.
                var optimiser = new TupleSetQueries.Qlik.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
                var connections = new[] { ConnectionType.QlikSense, ConnectionType.QlikSensePersonal };
                registrar.RegisterOptimiser(optimiser, "qlikqueryopt", connections);
                registrar.RegisterExecutor(new TupleSetQueries.Qlik.QueryExecutor(workbook, dataEngine), connections);
            }

            // Britevio
            {
                var optimiser = new TupleSetQueries.Britevio.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
                var connections = new[] { ConnectionType.Britevio };
                registrar.RegisterOptimiser(optimiser, "britevioqueryopt", connections);
                registrar.RegisterExecutor(new TupleSetQueries.Britevio.QueryExecutor(workbook, dataEngine), connections);
            }
        }
    }
}
