/*
 * Adapts the dynamic chart controller to a web workbook: the constructor turns on
 * TaskPaneAutoApply and subscribes to ChartChanged, and each change hands the edited chart to the
 * book's SmallMultipleChartChanged.
 */
using System;
using TalmeVio.Controller;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.ViewModel
{
    public class DynamicChartVueController : TalmeVio.ViewModel.VueControllers.DynamicChartVueController
    {
        private WebBook _book;

        public DynamicChartVueController(ApplicationContext ctx, VueController ctrl, ConnectionVueController connCtrl,
                                         HierarchyVueController hierCtrl, SmallMultipleChartController controller, WebBook book)
            : base(ctx, ctrl, connCtrl, hierCtrl, controller, true)
        {
            dhl.Settings.TaskPaneAutoApply = true;
            _book = book;
            ChartChanged += DynamicChartVueController_ChartChanged;
        }

        private void DynamicChartVueController_ChartChanged(object sender, EventArgs e)
        {
            // The cast throws if the editor holds a chart that is not a SmallMultipleChart.
            var smc = (SmallMultipleChart) Editor.Chart;
            _book.SmallMultipleChartChanged(smc);
        }
    }
}
