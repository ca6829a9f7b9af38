using TalmeVio.Model;
using TalmeVio.Resources;
using System.Diagnostics;

namespace TalmeVio.ViewModel
{
    [DebuggerDisplay("{Name} - {Caption}")]
    public class ListItemViewModelBase: SerialisableObjectViewModelBase
    {
        string _name;
        string _caption;
        string _tooltip;
        bool _isSelected;
        bool _isDragHover;
        bool _isDragging;
        bool _isChecked;
        bool? _isCheckedThreeState;
        bool _isVisible;
        bool _isEnabled = true;
        bool _underlyingObjectIsVisible = true;

        public ListItemViewModelBase()
        {
            Init();
        }

        public ListItemViewModelBase(ApplicationContext ctx, string name, string caption = null) : base(ctx)
        {
            Name = name;
            Caption = caption;
            Init();
        }

        private void Init()
        {
            // This runs through SetChecked. It takes effect only because IsEnabled starts true. It
            // moves the three-state value from null to false, and IsVisible from its default false
            // to true.
            IsCheckedThreeState = false;
            IsVisible = true;
        }

        /// <summary>
        /// The Name of the item, which may be (and generally is) different to the Caption.
        /// For example, in the member selection control the Name may be the dimension name and the Caption is the dimensions caption.
        /// </summary>
        public virtual string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                    OnNameChanged();
                    // Caption falls back to Name while no caption is stored, so a name change also
                    // changes the displayed caption and bindings to Caption must be told.
                    if (_caption == null)
                        OnPropertyChanged("Caption");
                }
            }
        }

        protected virtual void OnNameChanged()
        {
        }

        /// <summary>
        /// If set, the Caption that should be shown in the UI. Otherwise the Name is shown in the UI.
        /// For display in the user interface, the Caption is generally checked first and the Name is used if the Caption is null.
        /// </summary>
        public virtual string Caption
        {
            // Setting Caption to null reverts to showing Name. Setting it equal to Name still
            // stores it, and later name changes then no longer show.
            get { return _caption ?? _name; }
            set
            {
                if (_caption != value)
                {
                    _caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        /// <summary>
        /// If set, the tooltip will be displayed when hovering over the TreeView item
        /// </summary>
        public virtual string Tooltip
        {
            get { return _tooltip; }
            set
            {
                // The comparison reads the virtual getter, so an override decides what counts as a
                // change.
                if (value != Tooltip)
                {
                    _tooltip = value;
                    OnPropertyChanged("Tooltip");
                    // HasTooltip is derived from Tooltip and has no setter, so it is notified
                    // here.
                    OnPropertyChanged("HasTooltip");
                }
            }
        }

        /// <summary>
        /// Returns true if Tooltip is not null or empty, otherwise returns false.
        /// </summary>
        public bool HasTooltip
        {
            get
            {
                return !Tooltip.IsNullOrEmpty();
            }
        }

        /// <summary>
        /// Disabling does not clear an existing selection or check. It only blocks later changes to
        /// them.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// Is Item Selected
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    // A disabled item stores false when asked to select. The notification still
                    // fires, so bindings read back false.
                    _isSelected = value && IsEnabled;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Is a dragged item hovering over this item
        /// </summary>
        public bool IsDragHover
        {
            get { return _isDragHover; }
            set
            {
                if (_isDragHover != value)
                {
                    _isDragHover = value;
                    OnPropertyChanged("IsDragHover");
                }
            }
        }

        /// <summary>
        /// Is Item being dragged
        /// </summary>
        public bool IsDragging
        {
            get { return _isDragging; }
            set
            {
                if (_isDragging != value)
                {
                    _isDragging = value;
                    OnPropertyChanged("IsDragging");
                }
            }
        }

        /// <summary>
        /// Get or set whether the item is checked.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            // A two-state set writes the same value to both fields. An item checked here shows
            // true, not null, in the three-state view.
            set { SetChecked(value, value); }
        }

        /// <summary>
        /// This is used by the member picker.
        /// It allows an interesting semantic - ReadFrom or ExcludeFrom can't be ticked or checked because it isn't possible to select it, only its children.
        /// Get or set whether the item is checked.
        /// </summary>
        public bool? IsCheckedThreeState
        {
            get { return _isCheckedThreeState; }
            // Null (indeterminate) is stored as null for the three-state value but as false for
            // IsChecked.
            set { SetChecked(value.GetValueOrDefault(), value); }
        }

        /// <summary>
        /// This is as IsCheckedThreeState, but can't be set to null.
        /// </summary>
        public bool? IsCheckedThreeStateCantSetToNull
        {
            get { return _isCheckedThreeState; }
            // Null becomes false in both fields, so this route never stores the indeterminate
            // state.
            set { SetChecked(value.GetValueOrDefault(), value.GetValueOrDefault()); }
        }

        /// <summary>
        /// The early return also blocks unchecking, so a disabled item keeps whatever state it had.
        /// </summary>
        internal virtual void SetChecked(bool isChecked, bool? isChecked3State)
        {
            // Enforce that a disabled item cannot be checked
            if (!IsEnabled)
                return;

            if (IsChecked != isChecked)
            {
                _isChecked = isChecked;
                OnPropertyChanged("IsChecked");
            }

            if (IsCheckedThreeState != isChecked3State)
            {
                _isCheckedThreeState = isChecked3State;
                OnPropertyChanged("IsCheckedThreeState");
                // Both three-state properties read the same field, so each must be notified.
                OnPropertyChanged("IsCheckedThreeStateCantSetToNull");
            }
        }

        /// <summary>
        /// If false, item is hidden in the UI. May or may not remove it from the underlying data structure (in this case, doesn't).
        /// </summary>
        public virtual bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // The comparison reads the virtual getter, so an override decides what counts as a
                // change.
                if (value != IsVisible)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        /// <summary>
        /// If false, the underlying object IsVisible member is set false and the item won't be folded into the cube saved with the report.
        /// The magic number item in member picker uses this to suppress members from the final report while keeping them in the ui.
        /// </summary>
        public virtual bool UnderlyingObjectIsVisible
        {
            get { return _underlyingObjectIsVisible; }
            set
            {
                if (value != UnderlyingObjectIsVisible)
                {
                    _underlyingObjectIsVisible = value;
                    OnPropertyChanged("UnderlyingObjectIsVisible");
                }
            }
        }
    }
}
