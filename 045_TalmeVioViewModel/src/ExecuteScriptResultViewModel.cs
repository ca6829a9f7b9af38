/*
 * Carries the outcome of running a script for display: a message, an optional exception and the
 * list of files the run produced. Close does nothing itself; it raises Closed so the owner can
 * dismiss the view.
 */
namespace TalmeVio.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    using TalmeVio.Data.AnalysisServices;

    public class ExecuteScriptResultViewModel : ViewModelBase
    {
        private string _message;
        private Exception _exception;

        public ExecuteScriptResultViewModel()
        {
            this.Close = new RelayCommand((_) => OnClosed());
        }

        /// <summary>
        /// Derived values: HasException is raised by the Exception setter, and HasFiles is computed
        /// from Files each time it is read.
        /// </summary>
        public bool HasException => this.Exception != null;
        public bool HasFiles => this.Files.Any();

        public string Message
        {
            get => _message;
            set => CompareAndUpdate(ref _message, value, nameof(Message));
        }

        public Exception Exception
        {
            get => _exception;
            set
            {
                // HasException is raised only when CompareAndUpdate reports that the stored
                // exception actually changed.
                if (CompareAndUpdate(ref _exception, value, nameof(Exception)))
                {
                    OnPropertyChanged(nameof(HasException));
                }
            }
        }

        /// <summary>
        /// Created with the object and has no public setter, so HasFiles never meets a null
        /// collection.
        /// </summary>
        public ObservableCollection<ExecutableScriptResult.File> Files { get; private set; } = new ObservableCollection<ExecutableScriptResult.File>();

        public ICommand Close { get; private set; }

        public event EventHandler Closed;
        protected void OnClosed()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
