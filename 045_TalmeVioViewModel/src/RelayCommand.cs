/*
 * An ICommand that runs a delegate and asks an optional predicate whether it may run; with no
 * predicate, the command is always enabled.
 */
using System;
using System.Windows.Input;
using TalmeVio.Controller;

#nullable enable
namespace TalmeVio.ViewModel
{
  public class RelayCommand : ICommand
  {
    private readonly Action<object?> _execute;
    private Predicate<object?>? _canExecute;

    public void SetCanExecute(Predicate<object?> canExecute) => _canExecute = canExecute;

    public RelayCommand(Action<object?> execute)
      : this(execute, (Predicate<object?>?) null) {
    }

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute) {
      this._execute = execute != null ? execute : throw new ArgumentNullException(nameof (execute));
      this._canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) {
      try {
        // A throwing predicate is logged and treated as disabled instead of breaking the caller.
        return this._canExecute == null || this._canExecute(parameter);
      } catch (Exception ex) {
        ServiceProvider.Current.GetInstance<TalmeVioLogger>().Error(ex, "Error in CanExecute");
        return false;
      }
    }

    public event EventHandler? CanExecuteChanged {
      // Handlers hook into the WPF CommandManager, so CanExecute is queried again whenever WPF
      // suggests a requery, not on a signal from this command.
      add => CommandManager.RequerySuggested += value;
      remove => CommandManager.RequerySuggested -= value;
    }

    public void Execute(object? parameter) {
      this._execute(parameter);
    }
  }
}
