/*
 * Base user control for floating Power BI views placed on a sheet. When the DataContext changes it
 * moves its event subscriptions from the old view model to the new one. Refresh requests go to the
 * overridable RefreshView. MoveSizeEnabled and whole-object property notifications become its own
 * MoveSizeToggled and DataChanged events, and copy requests become a Copy event carrying the
 * floating object's Guid. Position, size, Guid and filters all depend on FloatingObject and
 * WebBrowser, which this class returns as null and derived views override.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.PowerBI;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI;
using Newtonsoft.Json;
using TalmeVio.View;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.Excel
{
    public class PowerBIViewBase : UserControl, IDataContainer, IFloatingUserControl, IUserControl, IGuidObject
    {
        private string _accessToken;
        public PowerBIViewBase()
        {
            // The handler is attached before any derived constructor runs, so a DataContext
            // assigned there is already wired.
            DataContextChanged += PowerBIView_DataContextChanged;
        }

        public DisplayObjectViewModel ViewModel => DataContext as DisplayObjectViewModel;

        #region IFloating implementation

        public virtual IFloatingObject FloatingObject => null;

        public void AfterPrintUserControl(System.Drawing.Graphics g, bool fromResize)
        {
            
        }

        public bool PrintUserControl(Graphics g)
        {
            return false;
        }

        /// <summary>
        /// Unsubscribing from the old view model first stops a replaced view model from still
        /// driving this control. It also keeps handlers from being attached twice if the same view
        /// model is set again.
        /// </summary>
        void PowerBIView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is DisplayObjectViewModel)
            {
                var oldViewModel = (DisplayObjectViewModel)e.OldValue;
                oldViewModel.PropertyChanged -= Vm_PropertyChanged;
                oldViewModel.DeleteRequested -= ViewModel_DeleteRequested;
                oldViewModel.CopyRequested -= ViewModel_CopyRequested;
                oldViewModel.RefreshRequested -= ViewModel_RefreshRequested;
            }

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += Vm_PropertyChanged;
                ViewModel.DeleteRequested += ViewModel_DeleteRequested;
                ViewModel.CopyRequested += ViewModel_CopyRequested;
                ViewModel.RefreshRequested += ViewModel_RefreshRequested;
            }
        }       

        void ViewModel_RefreshRequested(object sender, EventArgs e)
        {
            RefreshView();
        }

        protected virtual void RefreshView()
        {
            //Inherited class should override and do a refresh here like ReportView as this
            //is only designed as a base class
        }

        #region PrintObject

        public bool PrintObject
        {
            get { return true; }
        }

        public event EventHandler PrintObjectChanged;

        void OnPrintObjectChanged()
        {
            PrintObjectChanged?.Invoke(this, new EventArgs());
        }
        #endregion

        /// <value>
        /// The access token passed to the embedded report
        /// </value>
        public string AccessToken
        {
            get { return _accessToken; }
            set
            {
                // Reassigning the same token does nothing. Any real change, including back to
                // null, calls RefreshView, which derived views use to reload the report.
                if(AccessToken != value)
                {
                    _accessToken = value;
                    RefreshView();
                }
            }
        }

        public bool IsMoveSizeEnabled
        {
            get
            {
                return ViewModel.MoveSizeEnabled;
            }
            set
            {
                if(ViewModel != null)
                {
                    ViewModel.MoveSizeEnabled = value;
                }
            }
        }

        public bool IsEmbeddedInSheet { get; set; }


        public bool FillWindow => false;
        #endregion

        #region IGuid

        public Guid Guid
        {
            get
            {
                // A derived FloatingObject must also implement IGuidObject, because the cast
                // throws otherwise. Without a floating object, Guid.Empty is returned, which is
                // always the case in this base class.
                if(FloatingObject != null)
                    return ((IGuidObject)FloatingObject).Guid;
                else
                    return Guid.Empty;
            }
        }
        #endregion

        #region IDataContainer

        public event EventHandler<EventArgsWithReturnValue<TalmeVio.Model.Range>> GetTopLeftCell;
        /// <summary>
        /// The top-left cell is obtained by raising an event and reading back the Value a handler
        /// stores in the args. With no subscriber the result is null. The delegate is copied to a
        /// local first so the null check and the call use the same handler list.
        /// </summary>
        TalmeVio.Model.Range OnGetTopLeftCell()
        {
            var ev = GetTopLeftCell;
            if (ev != null)
            {
                var args = new EventArgsWithReturnValue<TalmeVio.Model.Range>();
                ev(this, args);
                return args.Value;
            }
            return null;
        }

        /// <summary>
        /// Each read raises GetTopLeftCell again; the result is not cached.
        /// </summary>
        public TalmeVio.Model.Range TopLeftCell => OnGetTopLeftCell();

        public event EventHandler<LinkActivateRequiredEventArgs> LinkActivateRequired;
        void OnLinkActivateRequired(TalmeVio.Model.Range rng)
        {
            LinkActivateRequired?.Invoke(this, new LinkActivateRequiredEventArgs(rng, default(int?)));
        }

        public event EventHandler DataChanged;

        public event EventHandler Deleted;

        public event EventHandler<EventArgs<Guid>> Copy;

        public event EventHandler MoveSizeToggled;
        #endregion

        #region IFloatingUserControl

        public event EventHandler UpdateSize;
        public event EventHandler<EventArgs<SizeF>> IncreaseShapeSize;

        public event EventHandler UpdatePlacement;
        #endregion

        #region Events and methods

        void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // those are the properties that we want to catch, ignore the others
            if (e.PropertyName == nameof(ResizeableControlViewModel.MoveSizeEnabled))
            {
                OnMoveSizeToggled();
            }

            // A null property name, the INotifyPropertyChanged signal that every property may have
            // changed, is what raises DataChanged. Changes to single named properties other than
            // MoveSizeEnabled do not.
            if(e.PropertyName == null)
            {
                OnDataChanged();
            }
        }

        void OnDataChanged()
        {
            DataChanged?.Invoke(this, EventArgs.Empty);
        }
        void OnMoveSizeToggled()
        {
            MoveSizeToggled?.Invoke(this, EventArgs.Empty);
        }
        void ViewModel_CopyRequested(object sender, EventArgs e)
        {
            OnCopy();
        }

        void OnCopy()
        {
            // The Guid sent is Guid.Empty whenever there is no floating object.
            Copy?.Invoke(this, new EventArgs<Guid>(Guid));
        }

        public bool Delete()
        {
            return false;
        }

        void ViewModel_DeleteRequested(object sender, EventArgs e)
        {
            Delete();
        }

        void OnDelete()
        {
            Deleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The new position is written straight into the floating object, and nothing happens when
        /// there is none. OnResize does the same for width and height.
        /// </summary>
        public void OnMove(PointF pos)
        {
            if (FloatingObject != null)
            {
                FloatingObject.Left = pos.X;
                FloatingObject.Top = pos.Y;
            }
        }

        public void OnResize(SizeF size)
        {
            if (FloatingObject != null)
            {
                FloatingObject.Width = size.Width;
                FloatingObject.Height = size.Height;
            }
        }

        #endregion

        #region IDataContainer

        public IDataContainer GetControl(Workbook book, Guid guid)
        {
            // The workbook and Guid arguments are ignored, and this control is always returned.
            return this;
        }

        #endregion

        #region PowerBI

        protected virtual WebBrowser WebBrowser
        {
            // Returning null here makes ApplyFilters send nothing unless a derived view supplies
            // its browser.
            get { return null; }
        }

        /// <summary>
        /// Apply the Report's filters (DisplayObject.Filters)
        /// </summary>
        public void ApplyFilters()
        {
            // The filters are built by PowerBIBuilder from the floating object cast to
            // DisplayObject, then serialized to JSON and passed to the page's applyFilters script.
            // If the floating object is not a DisplayObject, the cast throws.
            var filters = JsonConvert.SerializeObject(new PowerBIBuilder((DisplayObject)FloatingObject).GetFilters());
            WebBrowser?.InvokeScript("applyFilters", filters);
        }

        public void OnParentNotify(System.IntPtr hWnd, int msg, System.IntPtr lParam, System.IntPtr wParam)
        {
        }
        #endregion
    }
}
