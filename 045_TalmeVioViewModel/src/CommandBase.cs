/*
 * A synchronous command enabled by a plain flag that starts false; CanExecuteChanged fires only
 * when the flag actually changes. Execute runs the handler and ignores the parameter.
 */
using System;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
    public class CommandBase : ICommand
    {
        protected Action _handler;
        /// <summary>
        /// Defaults to false, so the command stays disabled until IsEnabled is set to true.
        /// </summary>
        protected bool _isEnabled;

        public CommandBase(Action handler)
        {
            this._handler = handler;
        }

        public bool IsEnabled
        {
            get { return this._isEnabled; }
            set
            {
                if (value != this._isEnabled)
                {
                    this._isEnabled = value;
                    if (this.CanExecuteChanged != null)
                    {
                        this.CanExecuteChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            return this.IsEnabled;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Runs whether or not IsEnabled is true; only callers that check CanExecute first
            // respect the flag.
            this._handler();
        }
    }
}
