/*
 * Holds a blank-replacement text constant and a test for which slicers need null unique names
 * replaced.
 */
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.View.DimensionSlicers {
    public static class HtmlViewExtensions {
        public const string BlankReplacementText = "__XL3_BLANK__";

        /// <summary>
        /// True only when the slicer's data source is a table query and its query is a SQL query or
        /// a tabular report.
        /// </summary>
        public static bool RequiresNullUniqueNameReplacement(DimensionSlicer slicer) {
            return slicer.DataSourceType == DataSourceTypes.TableQuery
                    && (slicer.Query is TalmeVio.Data.Relational.SqlQuery
                        || slicer.Query is TalmeVio.Data.TabularDefinition.TabularReport);
        }
    }
}
