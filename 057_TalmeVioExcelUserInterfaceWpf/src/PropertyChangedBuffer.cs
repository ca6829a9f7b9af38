using System;
using System.Windows.Threading;

namespace TalmeVio.Excel.UserInterface.Wpf
{
    /// <summary>
    /// Gathers a burst of property changes into one update: each PropertyChanged restarts the interval, and the
    /// action runs once on the dispatcher's thread when the interval passes with no further change.
    /// </summary>
    public class PropertyChangedBuffer
    {
        private readonly DispatcherTimer _timer;
        private readonly Action _action;

        public PropertyChangedBuffer(Dispatcher dispatcher, Action action, int intervalMilliseconds = 100)
        {
            _action = action;
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(intervalMilliseconds), DispatcherPriority.Background, OnTick, dispatcher);
            _timer.Stop();
        }

        public void PropertyChanged()
        {
            _timer.Stop();
            _timer.Start();
        }

        private void OnTick(object sender, EventArgs e)
        {
            _timer.Stop();
            _action();
        }
    }
}
