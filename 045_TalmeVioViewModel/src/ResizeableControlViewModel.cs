/*
 * Abstract base for resizable sheet controls that turns user actions into commands and events. The
 * constructor taking a context wires Edit to the abstract OnEdit and wires Delete and Copy to the
 * DeleteRequested and CopyRequested events, which code holding the control subscribes to; the
 * parameterless constructor leaves all three commands null. InitControl stores the underlying
 * object and derives the caption through the caption provider service, and UpdateCaption can be
 * called again to refresh it. Whether the context menus show is derived from the license check,
 * HideDesignItems and IsZoomed, and those setters raise change notices for the derived properties.
 */
using System;
using System.Windows.Input;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Common type for CubeTable, Chart and Text
    /// </summary>
    public abstract class ResizeableControlViewModel : ListItemViewModelBase
    {
        IGuidObject _item;

        ICommand _edit;
        bool _moveSizeEnabled;
        bool _hideDesignitems;
        bool _isZoomed;

        // edit menu handler
        internal abstract void OnEdit();

        public ResizeableControlViewModel()
        {
        }

        /// <summary>
        /// Passes an empty name, so until UpdateCaption assigns a caption, Caption falls back to
        /// the name and reads as "".
        /// </summary>
        public ResizeableControlViewModel(ApplicationContext ctx) :
            base(ctx, "", null)
        {
            Edit = new RelayCommand(_ =>
            { OnEdit(); });
            Delete = new RelayCommand(_ =>
            { OnDeleteRequested(); });
            Copy = new RelayCommand(_ =>
            { OnCopyRequested(); });
        }

        internal void InitControl(IGuidObject item)
        {
            this._item = item;

            UpdateCaption();
        }

        internal bool UseViewUI
        {
            get
            {
                // True only while the new grid task pane setting is on and neither Shift key is
                // held at the moment of reading, so holding either Shift key makes it false.
                return _ctx.Settings.UseNewGridTaskPane && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
            }
        }

        internal void UpdateCaption()
        {
            // With no item, Caption is cleared to null, so the getter falls back to Name again.
            if (_item != null)
                Caption = ServiceProvider.Current.GetInstance<ICaptionProvider>().GetCaption(_item);
            else
                Caption = null;
        }

        /// <summary>
        /// Request removal of the control from the sheet.
        /// </summary>
        public ICommand Delete { get; set; }

        /// <summary>
        /// Request a copy of the control.
        /// </summary>
        public ICommand Copy { get; set; }

        /// <summary>
        /// Edit the control.
        /// </summary>
        public ICommand Edit
        {
            get { return _edit; }
            set
            {
                if (_edit != value)
                {
                    _edit = value;
                    OnPropertyChanged("Edit");
                }
            }
        }

        /// <summary>
        /// Notify of edit.
        /// </summary>
        public event EventHandler Edited;

        public void OnEdited()
        {
            if (Edited != null)
                Edited(this, new EventArgs());
        }

        public virtual bool ShowContextMenu
        {
            get
            {
                // When zoomed, HideDesignItems is ignored: for example, zoomed with design items
                // hidden and a full license gives true, while the same state unzoomed gives false.
                if (IsZoomed)
                    return !_ctx.LicenseCheck.IsRuntimeOnly;

                return !_ctx.LicenseCheck.IsRuntimeOnly && !HideDesignItems;
            }
        }

        public bool ShowRuntimeContextMenu
        {
            get
            {
                // Depends only on HideDesignItems, not on the license or zoom state.
                return HideDesignItems;
            }
        }

        public event EventHandler CopyRequested;
        void OnCopyRequested()
        {
            if (CopyRequested != null)
                CopyRequested(this, new EventArgs());
        }

        public event EventHandler DeleteRequested;
        void OnDeleteRequested()
        {
            if (DeleteRequested != null)
                DeleteRequested(this, new EventArgs());
        }

        /// <summary>
        /// If true, the position and size may be changed.
        /// </summary>
        public bool MoveSizeEnabled
        {
            get { return _moveSizeEnabled; }
            set
            {
                if (_moveSizeEnabled != value)
                {
                    _moveSizeEnabled = value;
                    OnPropertyChanged("MoveSizeEnabled");
                }
            }
        }

        /// <summary>
        /// If true, this object should be included in the printing process
        /// </summary>
        public virtual bool PrintObject
        {
            get;
            set;
        }

        public bool HideDesignItems { get { return _hideDesignitems; } set
            {
                if(HideDesignItems != value)
                {
                    _hideDesignitems = value;
                    OnPropertyChanged("HideDesignItems");
                    // Both menu properties are notified because their getters read this flag.
                    OnPropertyChanged("ShowRuntimeContextMenu");
                    OnPropertyChanged("ShowContextMenu");
                }
            }
        }

        public bool IsZoomed {
            get
            {
                return _isZoomed;
            }
            set
            {
                if (_isZoomed != value)
                {
                    _isZoomed = value;
                    OnPropertyChanged("IsZoomed");
                    // Only ShowContextMenu reads IsZoomed, so ShowRuntimeContextMenu needs no
                    // notice here.
                    OnPropertyChanged("ShowContextMenu");
                }
            }

        }
    }
}
