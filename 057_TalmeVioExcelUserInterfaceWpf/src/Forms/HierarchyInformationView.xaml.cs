/*
 * Shows information about one hierarchy of a connection. The constructor installs no view model.
 * SetContext builds a new HierarchyInformationViewModel from the connection and hierarchy on each
 * call and passes it to WindowBase.InitialiseWindow.
 */
using System.Windows;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for HierarchyInformationView.xaml
    /// </summary>
    public partial class HierarchyInformationView : Window, IHierarchyInformationView
    {
        public HierarchyInformationView()
        {
            InitializeComponent();
        }

        #region IHierarchyInformationView Members

        public void SetContext(Connection connection, Dimension hierarchy)
        {
	        WindowBase.InitialiseWindow(this, new ViewModel.ViewModels.HierarchyInformationViewModel(connection, hierarchy));
        }

        #endregion
    }
}
