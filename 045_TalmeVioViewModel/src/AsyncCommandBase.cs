/*
 * Adapts an async command to ICommand. Execute awaits ExecuteAsync, and CanExecuteChanged is
 * forwarded to WPF's CommandManager, so CanExecute is re-read on each global requery.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
    public abstract class AsyncCommandBase : IAsyncCommand, ICommand
    {
        public abstract bool CanExecute(object parameter);

        public abstract Task ExecuteAsync(object parameter);

        /// <summary>
        /// Being async void, Execute returns to its caller at the first incomplete await, and
        /// exceptions from the task are raised on the captured synchronization context.
        /// </summary>
        public async void Execute(object parameter)
        {
            await this.ExecuteAsync(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Requests a requery of every command bound through the CommandManager, not only this one.
        /// </summary>
        protected void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
