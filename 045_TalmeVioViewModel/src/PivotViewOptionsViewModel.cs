/*
 * Exposes two integer limits for pivot-view editing. The settings object goes to the base
 * constructor, and each property reads and writes through the base's GetValue and SetValue instead
 * of holding a field here.
 */
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.Data;

namespace TalmeVio.ViewModel
{
    public class PivotViewOptionsViewModel : ObjectPropertiesBaseViewModel
    {
        public PivotViewOptionsViewModel(ApplicationContext ctx, IPivotTableSettings pivotSettings) : base(ctx, pivotSettings) { }

        public int DataSourceMaxRowCount
        {
            get { return GetValue<int>(); }
            set { this.SetValue(value); }
        }

        public int ReportMaxCellCount
        {
            get { return GetValue<int>(); }
            set { this.SetValue(value); }
        }

    }

}
