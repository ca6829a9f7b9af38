using System;

namespace TalmeVio.View.Tabular
{
    /// <summary>
    /// Args to events that concern a control
    /// </summary>
    public class ControlEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps the control that the event concerns; the control is fixed once the args are
        /// created.
        /// </summary>
        public ControlEventArgs(IControl ctrl)
        {
            Control = ctrl;
        }

        public IControl Control { get; private set; }
    }
}
