/*
 * WPF dialog asking the user for a text value. It forwards the prompt, the value and whether the
 * web option was clicked to and from a view model built from the application context.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms
{
    /// <summary>
    /// Interaction logic for PromptTextWithWebOption.xaml
    /// </summary>
    public partial class PromptTextWithWebOption : Window, IPromptTextWithWebOption
    {
        public PromptTextWithWebOption(ApplicationContext ctx) : base()
        {
            InitializeComponent();
            // InitialiseWindow installs the new view model as DataContext, so ViewModel and the
            // properties below work only after this call.
            WindowBase.InitialiseWindow(this, new PromptTextWithWebOptionViewModel(ctx));
        }

        public PromptTextWithWebOptionViewModel ViewModel => DataContext as PromptTextWithWebOptionViewModel;

        public string Prompt { set => ViewModel.Prompt = value; }
        public string Value { get => ViewModel.Value; set => ViewModel.Value = value; }

        public bool WebClicked => ViewModel.WebClicked;
    }
}
