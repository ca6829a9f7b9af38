using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using ExcelDna.Integration.CustomUI;
using TalmeVio.Extensions;
using TalmeVio.Resources;
using System.ComponentModel;
using System.Windows.Forms;


namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    /// <summary>
    /// Base taskpane class
    /// </summary>
    public class CustomTaskPaneBase : UserControl
    {
        protected TalmeVioLogger _logger;

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        public CustomTaskPaneBase()
        {
            // Resolved in the constructor so the logger is usable before Initialise.
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
        }
        /// <summary>
        /// Initialize the taskpane.
        /// </summary>
        /// <param name="dockPosition">The dock position</param>
        public virtual void Initialise(int dockPosition)
        {
            // Dispatches virtually, so derived overrides run here. This is why derived Initialise
            // overrides call base first to set DockPosition.
            DockPositionStateChanged(dockPosition);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the dock position of the task pane
        /// </summary>
        public MsoCTPDockPosition DockPosition { get; private set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// Notifies the control that its dock position has changed
        /// </summary>
        /// <param name="dockPosition">The dock position</param>
        public virtual void DockPositionStateChanged(int dockPosition)
        {
            // The enum cast does not validate, so values outside MsoCTPDockPosition are stored as
            // given.
            DockPosition = (MsoCTPDockPosition)dockPosition;
        }
        /// <summary>
        /// Clear the Taskpane of any COM object references
        /// </summary>
        public virtual void Clear()
        {
        }
        #endregion

        #region UpdateRequested Event
        /// <summary>
        /// Occurs when the task pane has requested that the workbook be updated
        /// </summary>
        public event EventHandler UpdateRequested;

        /// <summary>
        /// Raises the <see cref="UpdateRequested"/> event
        /// </summary>
        /// <param name="e">The EventArgs for the event</param>
        protected virtual void OnUpdateRequested(EventArgs e)
        {
            // Does nothing when there are no subscribers. Handlers run synchronously on the
            // caller's thread.
            UpdateRequested?.Invoke(this, e);
        }
        #endregion

        #region RedrawRequested Event
        /// <summary>
        /// Occurs when tasks that have been executed has requested that the Task Pane is updated
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs> RedrawRequested;

        /// <summary>
        /// Raises the <see cref="RedrawRequested"/> event
        /// </summary>
        /// <param name="e">The EventArgs for the event</param>
        protected virtual void OnRedrawRequested(PropertyChangedEventArgs e)
        {
            // Does nothing when no handler is attached.
            RedrawRequested?.Invoke(this, e);
        }
        #endregion
    }
}
