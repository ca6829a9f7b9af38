/*
 * A WPF window for business rules, built around a BusinessRulesViewModel that is created from the
 * application context and handed to InitialiseWindow; the class adds nothing beyond that setup.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
	/// <summary>
	/// Interaction logic for BusinessRuleInserter.xaml
	/// </summary>
	public partial class BusinessRuleInserter : Window, IBusinessRuleInserter
    {
        public BusinessRuleInserter(ApplicationContext ctx)
        {
            InitializeComponent();

            this.InitialiseWindow(new BusinessRulesViewModel(ctx));
        }

        private BusinessRulesViewModel ViewModel
        {
            get { return DataContext as BusinessRulesViewModel; }
        }
	}
}
