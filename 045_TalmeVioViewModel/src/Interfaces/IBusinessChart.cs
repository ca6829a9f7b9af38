/*
 * Declares a data container whose SetObjects takes an untyped workbook, worksheet and chart, and
 * which exposes Chart and RefreshChart.
 */
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
    public interface IBusinessChart : IDataContainer
    {
        void SetObjects(object workbook, object worksheet, object businesschart);
		BusinessChart Chart { get; }
		void RefreshChart();
    }
}
