/*
 * Site versions of the hierarchy editor controllers. The base controller gets a child controller
 * for advanced member selections, linked to the hierarchy picker. The search type defaults to the
 * application setting, and named sets are shown in the hierarchy editor. The slicer subclass only
 * keeps a slicer collection.
 */
using TalmeVio.Extensions;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Controller;

namespace TalmeVio.Web.Site.ViewModel
{
    public class HierarchyVueController : TalmeVio.ViewModel.VueControllers.HierarchyVueController
    {
        public HierarchyVueController(ApplicationContext ctx, IVueController ctrl, TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchyViewModel hier, ConnectionVueController connectionCtrl, HierarchyPickerVueController hierPickerCtrl)
            : base(ctx, ctrl, hier, connectionCtrl)
        {
            // The child controller receives this controller and the hierarchy picker. It is given
            // the hierarchy's advanced selections only when a hierarchy is supplied.
            _advancedSelections = new AdvancedSelectionsVueController(ctx, ctrl, this, hierPickerCtrl);
            if (hier != null)
            {
                _advancedSelections.SetContext(hier.AdvancedMemberSelections);
            }

            // Registered as a child controller of this one.
            Controllers.Add(_advancedSelections);
            _defaultSearchType = AppSettings.SearchDefaultType;
            dhl.Settings.ShowNamedSetsInHierarchyEditor = true;
        }
    }

    /// <summary>
    /// The hierarchy controller of the multi-sheet slicer dialog. It keeps the slicer instances that
    /// the multi-print controller rebuilds, so member requests act on those and not on stale copies.
    /// </summary>
    public class SlicerHierarchyVueController : HierarchyVueController
    {
        /// <summary>
        /// Null until SetSlicers is called.
        /// </summary>
        private TalmeVio.Web.Mvc.Model.DimensionSlicerCollection _slicers;

        public SlicerHierarchyVueController(ApplicationContext ctx, IVueController ctrl, TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchyViewModel hier, ConnectionVueController connectionCtrl, HierarchyPickerVueController hierPickerCtrl)
            : base(ctx, ctrl, hier, connectionCtrl, hierPickerCtrl)
        {
        }

        public void SetSlicers(TalmeVio.Web.Mvc.Model.DimensionSlicerCollection slicers)
        {
            // Replaces any slicer collection set earlier.
            _slicers = slicers;
        }
    }
}
