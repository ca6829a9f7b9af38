using System;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.QueryExecutors;

namespace TalmeVio.SpreadsheetFunctions
{
    public static class AnalysisServicesQueryProviders
    {
        private static readonly ConnectionType[] _analysisServicesTypes = new[]
        {
            ConnectionType.AnalysisServices,
            ConnectionType.AnalysisServicesTabularVertipaq,
            #if !XL_Essbase
            ConnectionType.Essbase,
            #endif
        };

        public static void Register(IQueryEngineRegistrar registrar, Workbook workbook, DataEngine dataEngine, SpreadsheetCommon spreadsheetCommon)
        {
            if (registrar == null)
            {
                throw new ArgumentNullException(nameof(registrar));
            }

            var asQueryOptimiser = new AnalysisServices.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon);
            var asQueryExecutor = new QueryExecutor(workbook, dataEngine, asQueryOptimiser);

            registrar.RegisterOptimiser(asQueryOptimiser, "asqueryopt", _analysisServicesTypes);
            registrar.RegisterExecutor(asQueryExecutor, _analysisServicesTypes.Append(ConnectionType.Essbase).ToArray());
            registrar.RegisterCalcFunctions(asQueryOptimiser);

            registrar.RegisterOptimiser(new AnalysisServices.Essbase.Rest.TwoPassQueryOptimiser(workbook, dataEngine, spreadsheetCommon), "essrestqueryopt", new []{ConnectionType.Essbase});
        }
    }
}
