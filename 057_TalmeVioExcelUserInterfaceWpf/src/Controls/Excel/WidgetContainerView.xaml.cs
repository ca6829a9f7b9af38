/*
 * Binds a WidgetContainer model to a resizable Excel control. Setting WidgetContainer replaces
 * DataContext with a new WidgetContainerViewModel, and Guid and FloatingObject read through that
 * view model. Deleting asks for confirmation, clears the workbook's widget refresh formula and
 * removes the container from every worksheet that lists it.
 */
using System.Windows.Controls;
using TalmeVio.Model;
using TalmeVio.Model.Widgets;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public partial class WidgetContainerView : ExcelResizeableControl, IWidgetContainer
    {
        ApplicationContext _ctx;
        public WidgetContainerView(ApplicationContext ctx)
        {
            this.InitializeComponent();
            this._ctx = ctx;
        }

        /// <summary>
        /// Only this parameterless constructor registers the view with DashboardItemView; the
        /// overload taking ctx does not.
        /// </summary>
        public WidgetContainerView()
            : this(ServiceProvider.Current.GetInstance<ApplicationContext>())
        {
            DashboardItemView.OnNewDashboardControl(this);
        }

        public WidgetContainerViewModel ViewModel => this.DataContext as WidgetContainerViewModel;

        public WidgetContainer WidgetContainer
        {
            // Throws a NullReferenceException while DataContext is not a WidgetContainerViewModel,
            // for example before the setter has run.
            get { return this.ViewModel.WidgetContainer; }
            set
            {
                DataContext = new WidgetContainerViewModel(_ctx, value);
            }
        }

        public override System.Guid Guid => WidgetContainer.Guid;

        public override TalmeVio.Model.IFloatingObject FloatingObject => WidgetContainer;

        public override bool DoDelete()
        {
            // Returns false and changes nothing unless the user answers Yes.
            if (System.Windows.MessageBox.Show(TalmeVio.Resources.TextResources.GetString("deleteWidgetCheck"), TalmeVio.Resources.TextResources.AddinName, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return false;

            var wk = this._ctx.Workbook;
            var ws = wk.Worksheets;
            wk.ClearRefreshFormula("widget", this.WidgetContainer);

            foreach (var i in ws)
            {
                if (i.WidgetContainers.Contains(WidgetContainer))
                    i.WidgetContainers.Remove(WidgetContainer);
            }
            return true;
        }
    }
}
