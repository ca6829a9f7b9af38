/*
 * Dialog model for a text prompt and an entered value, with an extra Web command. Running Web sets
 * WebClicked and closes the view with a true result.
 */
using System.Windows.Input;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class PromptTextWithWebOptionViewModel : ViewModelBase
    {
        public PromptTextWithWebOptionViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            Web = new RelayCommand((_) => OnWeb());
        }

        private void OnWeb()
        {
            // Set before closing so that, after a true dialog result, the caller can tell a Web
            // click from a normal confirm.
            WebClicked = true;
            CloseView(true);
        }

        public bool WebClicked { get; set; } = false;

        public ICommand Web { get; set; }

        private string? _prompt, _value;
        public string? Prompt { get => _prompt; set { if (_prompt != value) { _prompt = value; OnPropertyChanged("Prompt"); } } }
        public string? Value { get => _value; set { if (_value != value) { _value = value; OnPropertyChanged("Value"); } } }
    }
}
