/*
 * Hosts a WPF task pane control inside a Windows Forms user control so Excel can show it as a
 * COM-visible custom task pane. InitHost places the control in the ElementHost and keeps it as
 * HostedControl. RefreshTaskPane, Clear and FindChildControl all forward to that control, so
 * InitHost must run before them. Dock position changes arrive through DockPositionStateChanged,
 * which recomputes whether the pane is horizontal and refreshes the hosted control.
 */
using System;
using System.Windows.Forms.Integration;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using TalmeVio.Excel.UserInterface.Interop;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Excel.Model;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
    [ComVisible(true)]
    [Guid("45671025-5B08-40B6-90AC-968FD3F3886F")]
    [ProgId("TalmeVio.Excel.UserInterface.WPFTaskPane")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IWPFTaskPane))]
    public partial class WPFTaskPane : CustomTaskPaneBase, IWPFTaskPane
    {
        WorkbookSet _wbs;

        ITaskPaneControl _control;

        /// <summary>
        /// The hosted control if there is one.
        /// </summary>
        public ITaskPaneControl HostedControl => _control;

        public WPFTaskPane()
        {
            // Builds the ElementHost in the constructor, so the host exists before InitHost
            // assigns its child.
            InitializeComponent();
            _wbs = ServiceProvider.Current.GetInstance<WorkbookSet>();
        }
        public void RefreshTaskPane(Workbook book)
        {
            _control.Refresh(book);
        }
        #region Excel Callback Functions

        [ComRegisterFunction]
        static void ComRegister(Type t)
        {
            Com.Register(t);
        }

        [ComUnregisterFunction]
        static void ComUnregister(Type t)
        {
            Com.Unregister(t);
        }

        public bool DesignOptionsVisible { get; set; }
        #endregion

        public void InitHost(ITaskPaneControl control)
        {
            // A control that is not a UIElement leaves the host empty but is still kept as the
            // hosted control.
            _host.Child = control as System.Windows.UIElement;
            _control = control;
            _control.IsHorizontal = IsHorizontal;
        }

        #region CustomTaskPaneBase Overrides

        public override void Clear()
        {
            HostedControl.Clear();
        }

        /// <summary>
        /// Left and right docking count as vertical, top and bottom as horizontal. A floating pane
        /// is horizontal when it is wider than tall, so 400 by 300 gives true and 300 by 400 gives
        /// false. Any other position throws.
        /// </summary>
        bool IsHorizontal =>
            DockPosition switch
            {
                ExcelDna.Integration.CustomUI.MsoCTPDockPosition.msoCTPDockPositionLeft => false,
                ExcelDna.Integration.CustomUI.MsoCTPDockPosition.msoCTPDockPositionRight => false,
                ExcelDna.Integration.CustomUI.MsoCTPDockPosition.msoCTPDockPositionBottom => true,
                ExcelDna.Integration.CustomUI.MsoCTPDockPosition.msoCTPDockPositionTop => true,
                ExcelDna.Integration.CustomUI.MsoCTPDockPosition.msoCTPDockPositionFloating => Width > Height,
                _ => throw new NotImplementedException()
            };

        public override void DockPositionStateChanged(int dockPosition)
        {
            base.DockPositionStateChanged(dockPosition);

            // Before InitHost there is no control to update, so only the position is stored.
            // Refresh is passed null rather than a workbook.
            if (_control != null)
            {
                _control.IsHorizontal = IsHorizontal;
                _control.Refresh(null);
            }
        }
        #endregion

        public T FindChildControl<T>(Predicate<T> match) where T : IDataContainer
            => _control.FindChildControl(match);  
        
        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // The hosted control is disposed on every Dispose call, whether or not disposing is
            // true; the null check covers a pane whose InitHost never ran.
            HostedControl?.Dispose();
            base.Dispose(disposing);
        }

        #endregion
    }
}
