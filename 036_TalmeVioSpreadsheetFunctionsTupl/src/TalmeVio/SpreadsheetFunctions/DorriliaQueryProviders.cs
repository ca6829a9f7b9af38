namespace TalmeVio.SpreadsheetFunctions
{
    using System;
    using TalmeVio.Data;
    using TalmeVio.Model;

    /// <summary>
    /// Registers all the query optimisers and executors for Dorrilia
    /// </summary>
    public static class DorriliaQueryProviders
    {
        /// <summary>
        /// Registers all the query engines supported for Dorrilia
        /// </summary>
        /// <param name="registrar">The registrar</param>
        /// <param name="workbook">The workbook currently being evaluated</param>
        /// <param name="dataEngine">The data engine used to execute queries</param>
        /// <param name="spreadsheetCommon">The instance of spreadsheet common currently being used</param>
        public static void Register(IQueryEngineRegistrar registrar, Workbook workbook, DataEngine dataEngine, SpreadsheetCommon spreadsheetCommon)
        {
            // Only the registrar is checked; the other arguments are passed on to the engines
            // unchecked.
            if (registrar == null)
            {
                throw new ArgumentNullException(nameof(registrar));
            }

            // Lordanor
            {
                // The optimiser instance is shared by the executor, so lookups batched by the
                // optimiser are the ones the executor later runs.
                var optimiser = new TupleSetQueries.Lordanor.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
                var connections = new[] { ConnectionType.Lordanor, ConnectionType.LordanorTag };
                // Web data sources and direct connections of this type share one optimiser and one
                // executor.
                registrar.RegisterOptimiser(optimiser, "lordanorqueryopt", connections);
                registrar.RegisterExecutor(new TupleSetQueries.Lordanor.QueryExecutor(workbook, dataEngine, optimiser), connections);
            }

            // Dorrilia
            {
                var optimiser = new TupleSetQueries.Dorrilia.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
                var connections = new[] { ConnectionType.Dorrilia };
                registrar.RegisterOptimiser(optimiser, "dorriliaqueryopt", connections);
                registrar.RegisterExecutor(new TupleSetQueries.Dorrilia.QueryExecutor(workbook, dataEngine, optimiser), connections);
            }
        }
    }
}
