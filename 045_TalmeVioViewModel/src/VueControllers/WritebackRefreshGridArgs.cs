/*
 * Event arguments that carry one Grid, set by the constructor and only readable by handlers.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.VueControllers
{
    public class WritebackRefreshGridArgs : System.EventArgs
    {
        public TalmeVio.Model.Grid Grid { get; private set; }

        public WritebackRefreshGridArgs(TalmeVio.Model.Grid grid)
        {
            Grid = grid;
        }
    }
}
