/*
 * Lets callers await any command: an AsyncCommand's task is awaited, and any other command runs
 * through Execute.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace TalmeVio.ViewModel
{
    public static class CommandExtensions
    {
        public static async Task ExecuteCommandAsync(this ICommand command, object parameter = null)
        {
            // Only AsyncCommand is matched here, so another AsyncCommandBase subclass goes through
            // its async-void Execute and the returned task does not wait for its work.
            if (command is AsyncCommand asyncCommand)
            {
                await asyncCommand.ExecuteAsync(parameter);
            }
            else
            {
                command.Execute(parameter);
            }
        }
    }
}
