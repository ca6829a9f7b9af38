using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Analysis;

namespace TalmeVio.Controller
{
    public class AnalysisController
    {
        // The workbook to manage.
        private Workbook _book = null;

        /// <summary>
        /// Creates a controller object.
        /// </summary>
        /// <param name="book">The workbook the controller should manage.</param>
        public AnalysisController(Workbook book)
        {
            _book = book;
        }

        /// <summary>
        /// Gets the default analysis settings.
        /// </summary>
        /// <returns>The default analysis settings.</returns>
        public AnalysisSettings GetDefaultSettings()
        {
            AnalysisSettings settings = new AnalysisSettings();
            // The tests are added to a new settings object, so every caller gets its own list of
            // tests.
            settings.Tests.AddRange(GetDefaultTests());
            return settings;
        }

        /// <summary>
        /// Gets the default analysis tests.
        /// </summary>
        /// <returns>An enumerator of analysis tests.</returns>
        public IEnumerable<AnalysisTest> GetDefaultTests()
        {
            // This is an iterator, so each call and each enumeration builds fresh test objects;
            // callers never share instances between settings.
            yield return new CorrelationTest() { Type = CorrelationTypes.Pearson };
            yield return new OutlierTest() { AverageType = AverageTypes.SD, DeviationType = DeviationTypes.Symmetrical };
            yield return new HistogramTest();
            yield return new ForecastTest();
        }

        /// <summary>
        /// Gets the  analysis settings for a specific connection.
        /// </summary>
        /// <param name="conn">The connection to get settings for</param>
        /// <returns>A list of analysis settings.</returns>
        public List<AnalysisSettings> GetSettings(Connection conn)
        {
            // Only settings whose ConnectionID equals conn.Id are returned, ordered by Caption
            // using the current culture and ignoring case, so "beta" sorts between "Alpha" and
            // "Gamma". A null conn throws when the filter runs.
            return _book.AnalysisSettingsCollection
                .Where(s => s.ConnectionID == conn.Id)
                .OrderBy(s => s.Caption, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}
