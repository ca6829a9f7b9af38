/*
 * Shows the credits window; SetContext assigns a new CreditsViewModel straight to DataContext
 * rather than going through the WindowBase helper, and ViewModel reads it back.
 */
using System.Windows;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using static TalmeVio.Excel.UserInterface.Wpf.WindowBase;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
  /// <summary>
  /// Interaction logic for CreditsView.xaml
  /// </summary>
  public partial class CreditsView : Window, ICredits
	{
		public CreditsView()
		{
			InitializeComponent();
            this.InitialiseWindow();
        }
        public void SetContext()
        {
            DataContext = new CreditsViewModel();
        }

        public CreditsViewModel ViewModel => DataContext as CreditsViewModel;
    }
}
