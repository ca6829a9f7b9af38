/*
 * Holds the parameter list shown before a script runs, one ExecuteScriptParameterViewModel per
 * dictionary in the given order, and reports whether the dialog was closed with OK or Cancel.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace TalmeVio.ViewModel.ViewModels
{
    public class ExecuteScriptParametersViewModel : ViewModelBase
    {
        public ExecuteScriptParametersViewModel(ApplicationContext ctx, List<Dictionary<string, string>> parameters) : base(ctx)
        {
            Parameters = new ObservableCollection<ExecuteScriptParameterViewModel>(parameters.Select(p => new ExecuteScriptParameterViewModel(ctx, p)));

            CloseOK = new RelayCommand(_ => OnClosed(true));
            CloseCancel = new RelayCommand(_ => OnClosed(false));
        }
        public ICommand CloseOK { get; private set; }
        public ICommand CloseCancel { get; private set; }

        public event System.EventHandler Closed;
        /// <summary>
        /// ParametersOK is recorded before Closed fires, so a handler can read the outcome during
        /// the event.
        /// </summary>
        protected void OnClosed(bool ok)
        {
            ParametersOK = ok;

            Closed?.Invoke(this, System.EventArgs.Empty);
        }

        internal bool ParametersOK { get; private set; }

        public ObservableCollection<ExecuteScriptParameterViewModel> Parameters { get; private set; }

    }
}
