using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.UserInterface.Vue.Controls;
using TalmeVio.Excel.UserInterface.Vue.VueControllers;
using TalmeVio.Excel.UserInterface.Wpf;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    /// <summary>
    /// The web-view slicer member selector (a TM1 SUBNM cell's members): the slicer's hierarchy, limited to the
    /// slicer's members and starting from its selection, is edited on the hierarchy page, as the WPF HierarchyEditor
    /// does it; the chosen members are read back as unique names, named sets as the colon sets they came from.
    /// </summary>
    public class VueSlicerMemberSelector : VueWindow, IVueSlicerMemberSelector
    {
        private readonly ApplicationContext _ctx;
        private readonly VueBrowser _vuecontrol = new VueBrowser();

        public VueSlicerMemberSelector(ApplicationContext ctx)
        {
            _ctx = ctx;
            Content = _vuecontrol;
            WindowBase.InitialiseWindow(this, new HierarchyEditorViewModel());
        }

        private HierarchyViewModel HierarchyView => ((HierarchyEditorViewModel)DataContext).HierarchyView;

        public void SetContext(DimensionSlicer slicer, IEnumerable<OlapNode> members)
        {
            // Only the first dimension on the slicer axis is used; with none, the form stays empty.
            var hier = slicer.Report.Axes[Axes.Filters].Dimensions.FirstOrDefault();
            if (hier == null)
                return;

            var conn = slicer.Report.Connection;
            var dim = _ctx.DataEngine.InitDimension(conn, hier.UniqueName);
            foreach (var selName in slicer.MembersSelected)
            {
                SelectionItem item = _ctx.DataEngine.IsMdxColonSet(conn, selName, out _, out string setName)
                    ? new NamedSet { Caption = setName, UniqueName = $"[{setName}]" }
                    : _ctx.DataEngine.InitMember(conn, selName);
                dim.MemberSelections.Add(new MemberSelection(item, MemberSelectionType.Member, 0));
            }

            ((HierarchyEditorViewModel)DataContext).SetContext(conn, dim, null);
            HierarchyView.SetLimitedMembersForSlicer(slicer, members);
            HierarchyView.ForceSingleMembersOnly = !slicer.MultiSelect;
            HierarchyView.MemberSelectionsOnly = true;
            HierarchyView.ShowAdvancedTab = false;
            HierarchyView.ShowMemberPropertiesTab = false;
            Setup();
        }

        private async void Setup()
        {
            await _vuecontrol.Setup(new HierarchyVueController(_ctx, HierarchyView, new ConnectionVueController(_ctx)));
        }

        public IEnumerable<string> SelectedMembers =>
            HierarchyView.MemberSelections.SelectedMembers.MemberSelections.Select(selection =>
                selection.Item is NamedSet { Caption: var caption }
                    ? _ctx.DataEngine.CreateMdxColonSet(HierarchyView.Report.Connection, $"[{caption}]", caption)
                    : selection.Item.UniqueName);
    }
}
