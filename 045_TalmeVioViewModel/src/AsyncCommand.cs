/*
 * Wraps an async delegate as a command, either ignoring the command parameter or receiving it.
 * CanExecute is governed by an optional predicate. Each constructor sets exactly one of the two
 * delegates, and ExecuteAsync checks the parameterless one first.
 */
using System;
using System.Threading.Tasks;

namespace TalmeVio.ViewModel
{
    public class AsyncCommand : AsyncCommandBase
    {
        private readonly Func<Task> _commandAction;
        private readonly Func<object, Task> _commandFunc;
        private Predicate<object> _canExecute;

        public AsyncCommand(Func<Task> command, Predicate<object> canExecute = null)
        {
            this._commandAction = command;
            this._commandFunc = null;
            this._canExecute = canExecute;
        }

        public AsyncCommand(Func<object, Task> command, Predicate<object> canExecute = null)
        {
            this._commandAction = null;
            this._commandFunc = command;
            this._canExecute = canExecute;
        }

        /// <summary>
        /// Raises no change notification itself; the new predicate is consulted when the
        /// CommandManager next requeries, because the base class wires CanExecuteChanged to
        /// RequerySuggested.
        /// </summary>
        public void SetCanExecute(Predicate<object> canExecute)
        {
            this._canExecute = canExecute;
        }

        public override bool CanExecute(object parameter)
        {
            // A null predicate makes the command always executable.
            return this._canExecute == null || this._canExecute(parameter);
        }

        public override Task ExecuteAsync(object parameter)
        {
            if (this._commandAction != null)
                return this._commandAction();

            if (this._commandFunc != null)
                return this._commandFunc(parameter);

            // Reached only when the delegate passed to the constructor was null, so the caller
            // receives null instead of a Task.
            return null;
        }
    }
}
