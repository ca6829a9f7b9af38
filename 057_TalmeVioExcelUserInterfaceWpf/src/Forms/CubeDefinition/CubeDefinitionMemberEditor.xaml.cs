/*
 * Backs a window for editing a cube member: the constructor keeps the application context and
 * workbook set, then one of two setup methods builds a fresh MemberViewModel over the given
 * connection. That view model is set up to create a member relative to a given one, or to move a
 * named member, and is then handed to WindowBase. The constructor passes no view model, so one of
 * these methods has to be called.
 */
using TalmeVio.ViewModel.Forms;
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.CubeDefintion;
using MemberViewModel = TalmeVio.ViewModel.CubeDefintion.MemberViewModel;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.CubeDefinition
{
    /// <summary>
    /// Interaction logic for CubeDefinitionMemberEditor.xaml
    /// </summary>
    public partial class CubeDefinitionMemberEditor : Window, ICubeDefinitionMemberEditor
    {
        private TalmeVio.Excel.Model.WorkbookSet _wbs;
        ApplicationContext _ctx;
        public CubeDefinitionMemberEditor(ApplicationContext ctx, Excel.Model.WorkbookSet wbs)
        {
            _ctx = ctx;
            _wbs = wbs;
            InitializeComponent();
            WindowBase.InitialiseWindow(this, null);
        }

        public void SetOlapContextAndCreate(Data.Connection conn, string memberRelativeTo)
        {
            // A new view model is built on each call, so a second call replaces whatever the
            // window was showing.
            var newMemberVM = new MemberViewModel(_ctx, conn);
            newMemberVM.InitForCreate(memberRelativeTo);

            WindowBase.InitialiseViewModel(this, newMemberVM);
        }

        public void SetOlapContextAndMove(Data.Connection conn, string memberUniqueName)
        {
            var newMemberVM = new MemberViewModel(_ctx, conn);
            newMemberVM.InitForMove(memberUniqueName);

            WindowBase.InitialiseViewModel(this, newMemberVM);
        }
    }
}
