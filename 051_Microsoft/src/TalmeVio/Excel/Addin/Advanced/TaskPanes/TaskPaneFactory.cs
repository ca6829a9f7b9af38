using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Microsoft.Office.Core;

using TalmeVio.Collections;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls.TaskPanes;
using TalmeVio.Excel.Model.Settings;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.ViewModel;

using ICTPFactory = Microsoft.Office.Core.ICTPFactory;
using Window = Microsoft.Office.Interop.Excel.Window;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.Addin.Advanced.TaskPanes
{   
    public partial class TaskPane<T> where T : UserControl
    {
        /// <summary>
        /// Class that wraps the CustomTaskPane and adds logic for the Visible 
        /// state and persisting the size of the pane.
        /// </summary>
        private partial class CustomTaskPaneWrapper
        {
            /// <summary>
            /// Handle to Excel window that pane was created in
            /// </summary>
            public int WindowHandle { get; private set; }

            /// <summary>
            /// The custom task pane
            /// </summary>
            public CustomTaskPane CustomTaskPane { get; private set; }

            /// <summary>
            /// Wraps the pane created for the window and follows its dock, visibility and size changes.
            /// </summary>
            public CustomTaskPaneWrapper(int windowHandle, CustomTaskPane ctp)
            {
                WindowHandle = windowHandle;
                CustomTaskPane = ctp;
                ctp.DockPositionStateChange += ctp_DockPositionStateChange;
                ctp.VisibleStateChange += ctp_VisibleStateChange;
                if (ctp.ContentControl is Control content)
                    content.Resize += tp_Resize;
            }

            /// <summary>
            /// Whether or not the pane is visible.
            /// </summary>
            public bool Visible
            {
                get
                {
                    // A wrapper with no pane reports hidden rather than throwing.
                    return CustomTaskPane != null && CustomTaskPane.Visible;
                }
            }

            /// <summary>
            /// Passes the new dock position to the content and stores it in the user settings, so
            /// later panes open docked the same way.
            /// </summary>
            void ctp_DockPositionStateChange(CustomTaskPane ctp)
            {
                // The control needs to be told as it may need to change its layout,
                // e.g. the slicer values become horizontal 
                if (ctp.ContentControl is CustomTaskPaneBase content)
                {
                    content.DockPositionStateChanged((int)ctp.DockPosition);
                    TaskPaneInfo info = TaskPaneInfo;
                    if (info != null) 
                    {
                        info.DockPosition = (DockPositions)ctp.DockPosition;
                    }
                }
            }

            /// <summary>
            /// Called when the visibility state of the CustomTaskPane changes.
            /// </summary>
            /// <param name="ctp">The pane</param>
            void ctp_VisibleStateChange(CustomTaskPane ctp)
            {
                // The factory event is raised before the setting is written, so handlers see the
                // pane but not yet the stored value.
                TaskPaneFactory.OnTaskPaneVisibilityChanged(ctp);

                TaskPaneInfo info = TaskPaneInfo;
                if (info != null)
                {
                    info.Visible = ctp.Visible;
                }
            }

            /// <summary>
            /// Called when the frame resizes to persist new size.
            /// </summary>
            void tp_Resize(object sender, EventArgs e)
            {
                // Whenever the element resizes, it fires the event, whether visible or not.
                // We can only save the size when visible.
                if (CustomTaskPane.Visible)
                {
                    // Only the size of a visible pane is stored, so a hidden pane's resize cannot
                    // overwrite the saved size.
                    TaskPaneInfo info = TaskPaneInfo;
                    if (info != null)
                    {
                        info.Size = new Size(CustomTaskPane.Width, CustomTaskPane.Height);
                    }
                }
            }

            /// <summary>
            /// Finds the settings entry for this pane type and adds a new one when none exists. It
            /// returns null when the content is not a CustomTaskPaneBase.
            /// </summary>
            private TaskPaneInfo TaskPaneInfo
            {
                get
                {
                    if (CustomTaskPane.ContentControl is CustomTaskPaneBase content)
                    {
                        string key = GetTaskPaneInfoKey(content);

                        // The indexer is expected to return null for a missing key, because that
                        // is the only case that creates a new entry.
                        TaskPaneInfo info = TaskPaneFactory.UserSettings.TaskPaneInfos[key];
                        if (info == null) 
                        {
                            info = new TaskPaneInfo
                            {
                                Type = key
                            };
                            ((OverridableList<TaskPaneInfo>)TaskPaneFactory.UserSettings.TaskPaneInfos).Add(info);
                        }
                        return info;
                    }
                    return null;
                }
            }
        }
        
        /// <summary>
        /// The custom task pane wrapper
        /// Quite often, the active window won't be the window that owns the pane.  For example
        /// if a new window is opened, the pane will initially be shown on the parent, until
        /// the user goes to the new window.
        /// 
        /// </summary>
        Dictionary<int, CustomTaskPaneWrapper> _customTaskPanes = new Dictionary<int, CustomTaskPaneWrapper>();

        /// <summary>
        /// Method called once the task pane has been created to perform set-up.
        /// </summary>
        Action<CustomTaskPaneBase> _configureAction;
        /// <summary>
        /// When set, this title replaces the type's DescriptionAttribute as the pane caption.
        /// </summary>
        string _title;


        /// <summary>
        /// Offset from the top left of the control that the sheet content is displayed in
        /// </summary>
        const int TASK_PANE_PADDING = 8;

        internal TaskPane(Action<CustomTaskPaneBase> configureAction, string title)
            : this()
        {
            _configureAction = configureAction;
            _title = title;
        }

        internal TaskPane()
        {

        }

        /// <summary>
        /// Initialises the task pane for the supplied Excel Window, but doesn't make it visible.
        /// </summary>
        /// <param name="activeWindow">The Excel window</param>
        public void Initialise(Window activeWindow)
        {
            InitialiseInternal(activeWindow);
        }

        /// <summary>
        /// Panes are cached per window handle, so each window gets at most one pane of this type.
        /// Later calls return the existing wrapper.
        /// </summary>
        CustomTaskPaneWrapper InitialiseInternal(Window activeWindow)
        {
            if (TaskPaneFactory.CustomTaskPaneFactory == null)
            {
                // Panes cannot be created until CreateTaskPanes has supplied the Office factory.
                throw new ArgumentNullException("CustomTaskPaneFactory");
            }

            int windowHandle = GetWindowHwnd(activeWindow);
            if (!_customTaskPanes.TryGetValue(windowHandle, out CustomTaskPaneWrapper customTaskPane))
            {
                // Need to create the task pane for this window, and initialise it.
                // First - get the ProgId and title from the attributes
                Type paneType = typeof(T);

                // The content type must carry a ProgIdAttribute, because the pane's content
                // control is created from that ProgID.
                object[] progIdAttributes = paneType.GetCustomAttributes(typeof(ProgIdAttribute), true);
                if (progIdAttributes.Length == 0)
                {
                    throw new Exception("ProgID not found on " + paneType.FullName);
                }

                object[] descriptionAttributes = paneType.GetCustomAttributes(typeof(DescriptionAttribute), true);
                string description = descriptionAttributes.Length > 0 ? ((DescriptionAttribute)descriptionAttributes[0]).Description : TextResources.GetString("TalmeVio");

                if (!String.IsNullOrEmpty(_title))
                {
                    description = _title;
                }

                // Now create
                ICTPFactory factory = TaskPaneFactory.CustomTaskPaneFactory;
                string progID = ((ProgIdAttribute)progIdAttributes[0]).Value;

                // The description is passed to TextResources again, so both the attribute value
                // and _title are treated as resource keys.
                CustomTaskPane ctp = factory.CreateCTP(progID, TextResources.GetString(description), Type.Missing);
                customTaskPane = new CustomTaskPaneWrapper(windowHandle, ctp);

                if (customTaskPane != null)
                {
                    // Initialize the CTP (must be done right after it is created)
                    CustomTaskPaneBase content = (CustomTaskPaneBase)customTaskPane.CustomTaskPane.ContentControl;

                    // Now let the user do their own configuration
                    if (_configureAction != null)
                    {
                        _configureAction(content);
                    }

                    // Then read from the configuration file
                    SetupTaskPane(customTaskPane, content, out TaskPaneInfo info);

                    // Content is initialised after the saved dock position is applied, so it
                    // starts with the layout it will show.
                    content.Initialise((int)customTaskPane.CustomTaskPane.DockPosition);

                    // The wrapper is registered before GetControl runs, because GetControl looks
                    // the pane up in this dictionary.
                    _customTaskPanes[windowHandle] = customTaskPane;

                    T control = GetControl(activeWindow);
                    // Color.Empty means no background colour has been saved, so the control keeps
                    // its default.
                    if (control != null && info != null && info.BackColor != Color.Empty)
                    {
                        control.BackColor = info.BackColor;
                    }
                }
            }
            return customTaskPane;
        }


        /// <summary>
        /// Get a key that's unique to the type of task pane
        /// </summary>
        static string GetTaskPaneInfoKey(CustomTaskPaneBase content)
        {
            // All WPF panes share one host type, so the key comes from the hosted control's type
            // instead, giving each its own settings.
            if (content is WPFTaskPane wpf)
            {
                // For WPF, we can host either a control or a UserControl
                return wpf.HostedControl.GetType().Name;
            }
            return content.GetType().Name;
        }

        /// <summary>
        /// Setup the custom task pane
        /// </summary>
        static void SetupTaskPane(CustomTaskPaneWrapper customTaskPane, CustomTaskPaneBase content, out TaskPaneInfo info)
        {
            string key = GetTaskPaneInfoKey(content);
            info = TaskPaneFactory.UserSettings.TaskPaneInfos[key];
            if (info != null)
            {
                customTaskPane.CustomTaskPane.DockPosition = (MsoCTPDockPosition)info.DockPosition;

                // Only the size that the dock position allows to change is restored: height for
                // top and bottom, width for left and right, both when floating.
                switch (customTaskPane.CustomTaskPane.DockPosition)
                {
                    default:
                        break;
                    case MsoCTPDockPosition.msoCTPDockPositionTop:
                    case MsoCTPDockPosition.msoCTPDockPositionBottom:
                        customTaskPane.CustomTaskPane.Height = info.Size.Height;
                        break;
                    case MsoCTPDockPosition.msoCTPDockPositionLeft:
                    case MsoCTPDockPosition.msoCTPDockPositionRight:
                        customTaskPane.CustomTaskPane.Width = info.Size.Width;
                        break;
                    case MsoCTPDockPosition.msoCTPDockPositionFloating:
                        customTaskPane.CustomTaskPane.Width = info.Size.Width;
                        customTaskPane.CustomTaskPane.Height = info.Size.Height;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the window handle for a given window
        /// </summary>
        /// <param name="window">The window</param>
        /// <returns>An integer representing the window</returns>
        static int GetWindowHwnd(Window window)
        {
            // -1 is used when no handle can be read. All such windows then share one pane under
            // that key.
            int hWnd = -1;

            // Excel 15 and above have the HWND property that determins the window uniquely.
            if (WorkbookSet.ExcelVersion >= 15 && window != null)
            {
                // The Hwnd property is read through dynamic so the code still works against
                // interop types that do not declare it.
                dynamic dynWindow = window;

                try
                {
                    hWnd = dynWindow.Hwnd;
                }
                catch
                {
                    // If we can't get it(e.g. for some fake test implementatino), default to 
                    // no handle and hence merged panes.
                }
            }

            return hWnd;
        }

        /// <summary>
        /// Get the control for the given window
        /// </summary>
        public T GetControl(Window activeWindow)
        {
            CustomTaskPaneWrapper ctpWrapper = GetCustomTaskPaneWrapper(activeWindow);
            if (ctpWrapper == null)
            {
                return null;
            }
            // The returned value is typed as T, the pane's content type.
            return (T)ctpWrapper.CustomTaskPane.ContentControl;

        }

        /// <summary>
        /// Get the CustomTaskPane for a window
        /// </summary>
        CustomTaskPaneWrapper GetCustomTaskPaneWrapper(Window window)
        {
            int windowHandle = GetWindowHwnd(window);
            CustomTaskPaneWrapper ctp;
            if (_customTaskPanes.TryGetValue(windowHandle, out ctp))
            {
                return ctp;
            }

            return null;
        }

        /// <summary>
        /// Is the task pane visible for a given window
        /// </summary>
        public bool GetVisibility(Window activeWindow)
        {
            CustomTaskPaneWrapper customTaskPane = GetCustomTaskPaneWrapper(activeWindow);
            if (customTaskPane == null)
            {
                return false;
            }
            return customTaskPane.Visible;
        }

        /// <summary>
        /// Make a task pane visible, for a given window
        /// </summary>
        /// <param name="visible">The visibility argument</param>
        /// <param name="activeWindow">The window under which the task pane will be created</param>
        /// <param name="adjustSize">Should the pane be resized if it is too small.</param>
        public void MakeVisible(bool visible, Window activeWindow, bool adjustSize = true)
        {
            SetVisibility(visible, activeWindow, adjustSize);
        }

        /// <summary>
        /// Makes a task pane visible, for a given window
        /// </summary>
        /// <param name="visible">The visibility argument</param>
        /// <param name="activeWindow">The window under which the task pane will be created</param>
        /// <param name="adjustSize">Should the pane be resized if too small</param>
        void SetVisibility(bool visible, Window activeWindow, bool adjustSize)
        {
            CustomTaskPaneWrapper ctp = GetCustomTaskPaneWrapper(activeWindow);

            if (visible && ctp == null)
            {
                // Need to create the pane.
                ctp = InitialiseInternal(activeWindow);
            }

            if (ctp != null)
            {
                if (visible && adjustSize)
                {
                    // Then we want to ensure the task pane is wide enough to be visible.
                    Size minimumSize;
                    // Side-docked panes use the tall minimum. Top, bottom and floating panes use
                    // the wide, short one.
                    if (ctp.CustomTaskPane.DockPosition == MsoCTPDockPosition.msoCTPDockPositionRight
                        || ctp.CustomTaskPane.DockPosition == MsoCTPDockPosition.msoCTPDockPositionLeft)
                    {
                        minimumSize = MinimumVertialSize;
                    }
                    else
                    {
                        minimumSize = MinimumHorizontalSize;
                    }


                    // The padding is added to the minimum. For example, a right-docked pane
                    // narrower than 356 + 8 = 364 is widened to 364.
                    if (WidthIsAdjustable(ctp) && ctp.CustomTaskPane.Width < minimumSize.Width + TASK_PANE_PADDING)
                    {
                        ctp.CustomTaskPane.Width = minimumSize.Width + TASK_PANE_PADDING;
                    }
                    if (HeightIsAdjustable(ctp) && ctp.CustomTaskPane.Height < minimumSize.Height + TASK_PANE_PADDING)
                    {
                        ctp.CustomTaskPane.Height = minimumSize.Height + TASK_PANE_PADDING;
                    }
                }

                // It should always be safe to say that the control should be visible when it is.
                ctp.CustomTaskPane.Visible = visible;
            }
        }


        /// <summary>
        /// Minimum size of the teask pane when positioned vertically.
        /// </summary>
        public Size MinimumVertialSize
        {
            get
            {
                return new Size(356, 515);
            }
        }

        /// <summary>
        /// Minimum size of the teask pane when positioned horizontally.
        /// </summary>
        public Size MinimumHorizontalSize
        {
            get
            {
                return new Size(515, 100);
            }
        }

        /// <summary>
        /// Get the dock position of the task pane for a given window.
        /// </summary>
        /// <param name="activeWindow">Excel window for which to get position</param>
        public DockPositions GetDockPosition(Window activeWindow)
        {
            // Throws if no pane exists yet for this window, because the wrapper lookup can return
            // null.
            return (DockPositions)GetCustomTaskPaneWrapper(activeWindow).CustomTaskPane.DockPosition;
        }


        /// <summary>
        /// Set the dock position of the task pane for a given window.
        /// </summary>
        /// <param name="activeWindow">Excel window for which to set the position</param>
        /// <param name="pos">The position to set</param>
        public void SetDockPosition(Window activeWindow, DockPositions pos)
        {
            // Throws if no pane exists yet for this window. The change also raises the dock event,
            // which saves the position.
            GetCustomTaskPaneWrapper(activeWindow).CustomTaskPane.DockPosition = (MsoCTPDockPosition)pos;
        }

        /// <summary>
        /// Get the size of the task pane for a given window
        /// </summary>
        /// <param name="activeWindow">Excel window for which to get the size</param>
        /// <returns>The size</returns>
        public Size GetSize(Window activeWindow)
        {
            // Throws if no pane exists yet for this window.
            CustomTaskPane ctp = GetCustomTaskPaneWrapper(activeWindow).CustomTaskPane;
            return new Size(ctp.Width, ctp.Height);
        }

        /// <summary>
        /// Set the size of the task pane for a given window
        /// </summary>
        /// <param name="activeWindow">Excel window for which to set the size</param>
        /// <param name="size">The size to set</param>
        public void SetSize(Window activeWindow, Size size)
        {
            // Does nothing when the window has no pane, and only sets the sides the current dock
            // position allows to change.
            CustomTaskPaneWrapper ctp = GetCustomTaskPaneWrapper(activeWindow);
            if (ctp != null)
            {
                CustomTaskPane cp = ctp.CustomTaskPane;

                if (WidthIsAdjustable(ctp))
                {
                    cp.Width = size.Width;
                }

                if (HeightIsAdjustable(ctp))
                {
                    cp.Height = size.Height;
                }
            }
        }

        /// <summary>
        /// Left, right and floating panes allow width changes. Top and bottom panes do not.
        /// </summary>
        bool WidthIsAdjustable(CustomTaskPaneWrapper ctp)
        {
            switch (ctp.CustomTaskPane.DockPosition)
            {
                case MsoCTPDockPosition.msoCTPDockPositionTop:
                case MsoCTPDockPosition.msoCTPDockPositionBottom:
                    // Width not changeable for top and bottom task panes
                    return false;
                case MsoCTPDockPosition.msoCTPDockPositionLeft:
                case MsoCTPDockPosition.msoCTPDockPositionRight:
                    return true;
                case MsoCTPDockPosition.msoCTPDockPositionFloating:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Top, bottom and floating panes allow height changes. Left and right panes do not.
        /// </summary>
        bool HeightIsAdjustable(CustomTaskPaneWrapper ctp)
        {
            switch (ctp.CustomTaskPane.DockPosition)
            {
                case MsoCTPDockPosition.msoCTPDockPositionTop:
                case MsoCTPDockPosition.msoCTPDockPositionBottom:
                    return true;
                case MsoCTPDockPosition.msoCTPDockPositionLeft:
                case MsoCTPDockPosition.msoCTPDockPositionRight:
                    return false;
                case MsoCTPDockPosition.msoCTPDockPositionFloating:
                    return true;
            }
            return false;
        }
    }


    /// <summary>
    /// The task pane factory, with all required task panes.
    /// </summary>
    public static class TaskPaneFactory
    {
        /// <summary>
        /// Only the wrappers are built here. Real panes are created per window on first use, once
        /// CreateTaskPanes has run.
        /// </summary>
        static TaskPaneFactory()
        {
            ContainerPane = new TaskPane<ContainerPane>();
            
            // Shares the ContainerPane type and so also shares its saved settings entry, because
            // the key comes from the content type name.
            CommentsPane = new TaskPane<ContainerPane>();
            
            DimensionSlicerPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IWorkbookSlicers>()); },
                TextResources.GetString("TalmeVio Workbook Slicers"));
            
            DashboardPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IDashboardManager>()); },
                TextResources.AddinName + " Dashboard");

            NewDashboardPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.INewDashboardManager>()); },
                TextResources.AddinName + " Dashboard");

            VueDashboardPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IVueDashboardManager>()); },
                TextResources.AddinName + " Dashboard");

            SMCFormattingPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.ISmallMultipleFormattingPane>()); },
                TextResources.AddinName + " Formatting");

            WritebackPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IWritebackPane>()); },
                TextResources.GetString("Writeback"));

            FormulaDrilldownPane = new TaskPane<WPFTaskPane>(
                p => { ((WPFTaskPane)p).InitHost(ServiceProvider.Current.GetInstance<ViewModel.Interfaces.IFormulaDrilldownPane>()); },
                TextResources.GetString("FormulaDrilldown"));
        }

        /// <summary>
        /// Get/Sets the CTPFactory to use when task panes are created
        /// </summary>
        internal static ICTPFactory CustomTaskPaneFactory { get; set; }

        /// <summary>
        /// The container pane that can contain user controls.
        /// </summary>
        public static TaskPane<ContainerPane> ContainerPane { get; private set; }
        
        /// <summary>
        /// The comments pane.
        /// </summary>
        public static TaskPane<ContainerPane> CommentsPane { get; private set; }

        /// <summary>
        /// The dimension slicer task pane.
        /// </summary>
        public static TaskPane<WPFTaskPane> DimensionSlicerPane { get; private set; }

        /// <summary>
        /// The dashboard pane.
        /// </summary>
        public static TaskPane<WPFTaskPane> DashboardPane { get; private set; }

        /// <summary>
        /// The new dashboard pane.
        /// </summary>
        public static TaskPane<WPFTaskPane> NewDashboardPane { get; private set; }

        /// <summary>
        /// The Vue dashboard pane.
        /// </summary>
        public static TaskPane<WPFTaskPane> VueDashboardPane { get; private set; }
        
        /// <summary>
        /// The SMC formatting pane.
        /// </summary>
        public static TaskPane<WPFTaskPane> SMCFormattingPane { get; private set; }
 
        /// <summary>
        /// The Writeback Task Pane
        /// </summary>
        public static TaskPane<WPFTaskPane> WritebackPane { get; private set; }

        /// <summary>
        /// The Formula Drilldown Task Pane
        /// </summary>
        public static TaskPane<WPFTaskPane> FormulaDrilldownPane { get; set; }

        /// <summary>
        /// The user settings holding the persisted task pane state.
        /// </summary>
        public static UserSettings UserSettings { get; set; }

        /// <summary>
        /// The task pane visibility changed event.
        /// </summary>
        public static event EventHandler TaskPaneVisibilityChanged;

        /// <summary>
        /// Called during addin creation phase in order to create the controls.
        /// </summary>
        /// <param name="customTaskPaneFactory">The factory used to create the custom task panes</param>
        public static void CreateTaskPanes(object customTaskPaneFactory)
        {
            // Must be called before any pane is shown, or InitialiseInternal throws.
            CustomTaskPaneFactory = (ICTPFactory)customTaskPaneFactory;
        }

        internal static void OnTaskPaneVisibilityChanged(CustomTaskPane ctp)
        {
            // The handler field is copied only by this check, so a handler removed between the
            // check and the call is not covered.
            if (TaskPaneVisibilityChanged != null)
            {
                TaskPaneVisibilityChanged(ctp, EventArgs.Empty);
            }
        }
    }
}
