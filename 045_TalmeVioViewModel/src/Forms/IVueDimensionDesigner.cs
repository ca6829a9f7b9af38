/*
 * Declares an IVueForm dimension designer whose Init overloads take either a connection and report
 * or a grid, and in both cases a dimension.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface IVueDimensionDesigner : IVueForm
	{      
        /// <summary>
        /// The nullable tab flags default to null, which is distinct from an explicit false;
        /// showRefreshCheckbox defaults to false.
        /// </summary>
        void Init(Connection connection, Report report, Dimension dim, bool? showPropertiesTab = null, bool? showAdvancedTab = null, string openTreeToMember = null, string displayProperty = null, bool showRefreshCheckbox = false);
        void Init(Grid grid, Dimension dim, bool? showPropertiesTab = null, bool? showAdvancedTab = null, string openTreeToMember = null);
    }
}
