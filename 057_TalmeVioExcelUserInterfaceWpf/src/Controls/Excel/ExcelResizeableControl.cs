/*
 * Hosts a workbook floating object as a WPF control and passes its view model's requests and its
 * own move, size, copy and delete actions to outside listeners through events. The constructor
 * takes the workbook set and logger from the service provider. It also hooks data-context and
 * unload handling, so each new ResizeableControlViewModel gets delete, copy and property-change
 * handlers and the previous one loses them. Subclasses supply the floating object, its Guid and
 * the delete step, and virtual hooks let them add view-model handlers, react to zoom and draw when
 * printed. Rendering scales the control by the active Excel window's zoom.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public abstract partial class ExcelResizeableControl : UserControl, IDataContainer, IFloatingUserControl
    {
        /// <summary>
        /// Resolved in the constructor; OnRenderSizeChanged reads the active window's zoom through
        /// it.
        /// </summary>
        protected TalmeVio.Excel.Model.WorkbookSet _wbs;
        protected TalmeVioLogger _logger = null;

        #region polymorphic abstract functions

        public abstract bool DoDelete();
        public abstract IFloatingObject FloatingObject { get; }
        public abstract Guid Guid { get; }

        #endregion

        public ExcelResizeableControl() : base()
        {
            _wbs = ServiceProvider.Current.GetInstance<TalmeVio.Excel.Model.WorkbookSet>();
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            // These handlers pair with ClearOldVM, which detaches the view-model subscriptions on
            // unload or when the data context is replaced.
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(ExcelResizeableControl_DataContextChanged);
            this.Unloaded += new RoutedEventHandler(ExcelResizeableControl_Unloaded);
        }

        public virtual void AfterPrintUserControl(Graphics g, bool fromResize)
        {
        }

        public virtual bool PrintUserControl(Graphics g)
        {
            return false;
        }

        protected virtual bool SupportZoom
        {
            get { return true; }
        }

        /// <summary>
        /// Last zoom percentage read; it starts at 0, so the first positive reading counts as a
        /// change and applies a transform.
        /// </summary>
        protected double _lastZoom;
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            if (SupportZoom)
            {
                double zoom = _lastZoom;   // in case assignment fails
                // Any failure while reading the zoom or inside a ZoomChanged handler is swallowed.
                // The finally block still stores zoom, which keeps the old value if the read
                // itself failed. A non-positive reading is stored too, so the next positive one
                // counts as a change.
                try
                {
                    // Excel zoom is a percentage, so 150 gives a ScaleTransform of 1.5 on both
                    // axes; an unchanged or non-positive value leaves the current transform alone.
                    zoom = (double)_wbs.Application.ActiveWindow.Zoom;
                    if (zoom != _lastZoom && zoom > 0)
                    {
                        this.LayoutTransform = new ScaleTransform(zoom / 100, zoom / 100);
                        OnZoomChanged();
                    }
                }
                catch { } // No need to be worried about zoom control exceptions
                finally { _lastZoom = zoom; }
            }
            base.OnRenderSizeChanged(sizeInfo);
        }

        public event EventHandler ZoomChanged;
        protected virtual void OnZoomChanged()
        {
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unloading detaches from the remembered view model, so its events stop holding references
        /// to this control.
        /// </summary>
        private void ExcelResizeableControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearOldVM(_oldVm);
            _oldVm = null;
        }

        private ResizeableControlViewModel _oldVm = null;
        /// <summary>
        /// Detaches the handlers from the view model held in _oldVm, lets the subclass remove its
        /// own through UnhookViewModelEvents, then forgets it; does nothing when none is held.
        /// </summary>
        private void ClearOldVM(ResizeableControlViewModel oldvm)
        {
            if (_oldVm != null)
            {
                _oldVm.DeleteRequested -= Vm_DeleteRequested;
                _oldVm.CopyRequested -= Vm_CopyRequested;
                _oldVm.PropertyChanged -= Vm_PropertyChanged;
                UnhookViewModelEvents(_oldVm);
                _oldVm = null;
            }
        }

        public virtual void UnhookViewModelEvents(ResizeableControlViewModel oldvm)
        {
        }

        public virtual void HookViewModelEvents(ResizeableControlViewModel newvm)
        {
        }

        /// <summary>
        /// The previous view model's handlers are removed before the new one is hooked; a data
        /// context that is not a ResizeableControlViewModel leaves none hooked.
        /// </summary>
        private void ExcelResizeableControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ClearOldVM(e.OldValue as ResizeableControlViewModel);

            ResizeableControlViewModel val = e.NewValue as ResizeableControlViewModel;
            if (val != null)
            {
                // Remembered so ClearOldVM can later detach these exact handlers.
                _oldVm = val;
                val.DeleteRequested += new EventHandler(Vm_DeleteRequested);
                val.CopyRequested += new EventHandler(Vm_CopyRequested);
                val.PropertyChanged += Vm_PropertyChanged;
                HookViewModelEvents(val);
            }
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MoveSizeEnabled")
                OnMoveSizeToggled();
            // An empty or null property name means every property changed, so it also counts as a
            // PrintObject change.
            if ((e.PropertyName == "PrintObject") || string.IsNullOrEmpty(e.PropertyName))
                OnPrintObjectChanged();
        }

        private void OnUpdateSize()
        {
            UpdateSize?.Invoke(this, new EventArgs());
        }

        protected virtual void OnCopy()
        {
            if (Copy != null)
                Copy(this, new EventArgs<Guid>(this.Guid));
        }

        private void Vm_CopyRequested(object sender, EventArgs e)
        {
            // UpdateSize listeners run before Copy listeners, who then receive this control's
            // Guid.
            OnUpdateSize();
            OnCopy();
        }

        private void Vm_DeleteRequested(object sender, EventArgs e)
        {
            // Deleted is raised only when the subclass's DoDelete reports success.
            if (DoDelete())
                OnDeleted();
        }

        /// <summary>
        /// Same steps as a delete request from the view model, but it tells the caller whether
        /// anything was deleted.
        /// </summary>
        public bool Delete()
        {
            if (!DoDelete())
                return false;
            OnDeleted();
            return true;
        }

        public event EventHandler Deleted;
        protected void OnDeleted()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler DataChanged;
        public event EventHandler MoveSizeToggled;

        private void OnMoveSizeToggled()
        {
            if (MoveSizeToggled != null)
                MoveSizeToggled(this, EventArgs.Empty);

        }
        internal void OnDataChanged()
        {
            if (DataChanged != null)
                DataChanged(this, EventArgs.Empty);
        }

        internal void OnLinkActivateRequired(TalmeVio.Model.Range rng)
        {
            if (LinkActivateRequired != null)
                LinkActivateRequired(this, new LinkActivateRequiredEventArgs(rng, null));
        }

        public event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;

        public event EventHandler<EventArgs<Guid>> Copy;

        /// <summary>
        /// Read straight from the floating object; changes are announced through PrintObjectChanged
        /// when the view model reports them.
        /// </summary>
        public bool PrintObject => FloatingObject.PrintObject;

        public event EventHandler PrintObjectChanged;

        private void OnPrintObjectChanged()
        {
            if (PrintObjectChanged != null)
                PrintObjectChanged(this, new EventArgs());
        }

        public event EventHandler UpdateSize;

        public event EventHandler<EventArgs<SizeF>> IncreaseShapeSize;
        internal void OnShapeIncreaseSize(SizeF newSize)
        {
            if (this.IncreaseShapeSize != null)
                IncreaseShapeSize(this, new EventArgs<SizeF>(newSize));
        }

        public event EventHandler UpdatePlacement;
        /// <summary>
        /// Listeners answer by setting the argument's Value; see OnGetTopLeftCell.
        /// </summary>
        public event EventHandler<EventArgsWithReturnValue<TalmeVio.Model.Range>> GetTopLeftCell;
        /// <summary>
        /// Updates the Excel object's placement
        /// </summary>
        public void OnUpdatePlacement()
        {
            UpdatePlacement?.Invoke(this, new EventArgs());
        }

        #region IFloatingUserControl

        public void OnMove(PointF pos)
        {
            // Without a floating object from the subclass the move is ignored.
            if (FloatingObject != null)
            {
                FloatingObject.Left = pos.X;
                FloatingObject.Top = pos.Y;
            }
        }

        public virtual void OnResize(SizeF size)
        {
            if (FloatingObject != null)
            {
                    FloatingObject.Width = size.Width;
                    FloatingObject.Height = size.Height;
            }
        }
        #endregion

        /// <summary>
        /// Indicates if this control is hosted inside or outside of an excel sheet
        /// </summary>
        public bool IsEmbeddedInSheet { get; set; }

        #region Properties
        ResizeableControlViewModel ViewModel
        {
            get { return this.DataContext as ResizeableControlViewModel; }
        }

        /// <summary>
        /// The setter does nothing when the data context is not a ResizeableControlViewModel.
        /// </summary>
        public bool IsMoveSizeEnabled
        {
            get { return ViewModel.MoveSizeEnabled; }
            set
            {
                if (ViewModel != null)
                    ViewModel.MoveSizeEnabled = value;
            }
        }

        public virtual bool FillWindow
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Functions
        /// <summary>
        /// Only this control itself can match; the book argument is not consulted here.
        /// </summary>
        public virtual IDataContainer GetControl(Workbook book, Guid guid)
        {
            if (this.Guid == guid)
                return this;
            return null;
        }

        /// <summary>
        /// Returns whatever Value holds after all GetTopLeftCell handlers have run, or the
        /// argument's initial Value when none is attached.
        /// </summary>
        internal TalmeVio.Model.Range OnGetTopLeftCell()
        {
            var evArgs = new EventArgsWithReturnValue<TalmeVio.Model.Range>();
            GetTopLeftCell?.Invoke(this, evArgs);
            return evArgs.Value;
        }

        public virtual void OnParentNotify(System.IntPtr hWnd, int msg, System.IntPtr lParam, System.IntPtr wParam)
        {
        }

        public TalmeVio.Model.Range TopLeftCell => OnGetTopLeftCell();

        /// <summary>
        /// Derived from the device transform: a scale of 1.25 gives 120 DPI on that axis. Without a
        /// PresentationSource it falls back to 96.
        /// </summary>
        protected PointF GetDpi()
        {
            PresentationSource presSrc = PresentationSource.FromVisual(this); // Warning: Can be null result with MS Edge on web mode
            if (presSrc == null) // On MS Edge browser not work
                return new PointF(96.0f, 96.0f); 

            return new PointF((float)(96.0 * presSrc.CompositionTarget.TransformToDevice.M11),
                              (float)(96.0 * presSrc.CompositionTarget.TransformToDevice.M22));
        }

        protected PointF GetBrowserDpi()
        {
            // Always the standard 96 DPI, whatever the actual display.
            return new PointF(96.0f, 96.0f);
        }

        #endregion
    }
}
