using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Drawing;

using System.Collections.ObjectModel;
using TalmeVio.Collections;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Exposes a property for the workbook's theme colours in a way that is safe for bindings
    /// </summary>
    public class ColourPickerViewModel : ViewModelBase
    {
        private Color? _selectedColour;

        private bool _isDropdownOpen;

        /// <summary>
        /// The colour to use for 'none' colours - either Color.Empty or Color.Transparent
        /// </summary>
        private Color _colourForNone = Color.Empty;

        /// <summary>
        /// Provides translation from the model layer to the controls
        /// </summary>
        public ColourPickerViewModel(ApplicationContext ctx)
            : base(ctx)
        {
            OK = new RelayCommand((colour) =>
            {
                SelectColour((Color)colour);
            });

            SwitchModeNone = new RelayCommand(_ =>
                {
                    SortBy = ColourInterfaceSortBy.None;
                });

            SwitchModeRgb = new RelayCommand(_ =>
            {
                SortBy = ColourInterfaceSortBy.RGB;
            });

            SwitchModeBrightness = new RelayCommand(_ =>
            {
                SortBy = ColourInterfaceSortBy.Brightness;
            });

            SwitchModeRecent = new RelayCommand(_ =>
            {
                SortBy = ColourInterfaceSortBy.Recent;
            });

            ClearColour = new RelayCommand(_ =>
            {
                SelectColour(_colourForNone);
            });

            SelectMoreColours = new RelayCommand(_ =>
                {
                    DisplayColourPicker();
                });
        }

        /// <summary>
        /// Whether the colour None should mean transparent or empty
        /// </summary>
        public bool ColourNoneIsTransparent {
            set
            {
                if (_colourNoneIsTransparent != value)
                {
                    _colourNoneIsTransparent = value;
                    // Empty and Transparent are distinct values: Empty is not stored in recent
                    // colours, Transparent is.
                    _colourForNone = _colourNoneIsTransparent ? Color.Transparent : Color.Empty;
                }
            }
        }

        private bool _colourNoneIsTransparent;

        /// <summary>
        /// Action to switch back to no colour sort order
        /// </summary>
        public ICommand SwitchModeNone { get; private set; }

        /// <summary>
        /// Action to switch to RGB sort order
        /// </summary>
        public ICommand SwitchModeRgb { get; private set; }

        /// <summary>
        /// Action to switch to brightness sort order
        /// </summary>
        public ICommand SwitchModeBrightness { get; private set; }

        /// <summary>
        /// Action to switch to recently used order
        /// </summary>
        public ICommand SwitchModeRecent { get; private set; }
        
        /// <summary>
        /// Action to clear colour
        /// </summary> 
        public ICommand ClearColour { get; private set; }

        /// <summary>
        /// Action to select more colours
        /// </summary>
        public ICommand SelectMoreColours { get; private set; }

        /// <summary>
        /// The selected colour
        /// </summary>
        public Color? SelectedColour
        {
            get { return _selectedColour; }
            set
            {
                if (_selectedColour != value)
                {
                    _selectedColour = value;
                    OnPropertyChanged("SelectedColour");
                    OnPropertyChanged("HasSelection");
                }
            }
        }

        /// <summary>
        /// Notified from SelectedColour, but as a private member it can be reached only from this
        /// class.
        /// </summary>
        private bool HasSelection { get { return SelectedColour != null; } }

        public ColourInterfaceSortBy SortBy
        {
            get { return _sortBy; }
            set
            {
                if (_sortBy != value)
                {
                    _sortBy = value;
                    // The colour list is rebuilt from SortBy, so it must be re-read whenever the
                    // order changes.
                    OnPropertyChanged("SortBy");                    
                    OnPropertyChanged("AvailableColours");

                    // let command bindings update
                    OnPropertyChanged("IsSortByNone");
                    OnPropertyChanged("IsSortByRGB");
                    OnPropertyChanged("IsSortByBrightness");
                    OnPropertyChanged("IsSortByRecent");
                }
            }
        }

        private ColourInterfaceSortBy _sortBy;

        /// <summary>
        /// Get whether the selected sort by is "none"
        /// </summary>
        public bool IsSortByNone { get { return SortBy == ColourInterfaceSortBy.None; } }

        /// <summary>
        /// Get whether the selected sort by is "RGB"
        /// </summary>
        public bool IsSortByRGB { get { return SortBy == ColourInterfaceSortBy.RGB; } }

        /// <summary>
        /// Get whether the selected sort by is "brightness"
        /// </summary>
        public bool IsSortByBrightness { get { return SortBy == ColourInterfaceSortBy.Brightness; } }

        /// <summary>
        /// Get whether the selected sort by is "recently used"
        /// </summary>
        public bool IsSortByRecent { get { return SortBy == ColourInterfaceSortBy.Recent; } }

        public ReadOnlyCollection<Color> AvailableColours
        {
            get
            {
                List<Color> colours;
                switch (SortBy)
                {
                    case ColourInterfaceSortBy.RGB:
                        // The null-conditional gives a null list when no standard colours exist,
                        // and the ReadOnlyCollection constructor then throws.
                        colours = Workbook.GetStandardColours()?
                            .OrderBy(c => c, ColorComparer.RGB)
                            .ToList();
                        break;

                    // Brightness Sort order
                    case ColourInterfaceSortBy.Brightness:
                        colours = Workbook.GetStandardColours()?
                            .OrderBy(c => c, ColorComparer.Brightness)
                            .ToList();
                        break;

                    case ColourInterfaceSortBy.Recent:
                        // Returns the settings list itself; the read-only wrapper is a view, so
                        // later changes to recent colours show through it.
                        colours = Settings.RecentColours;
                        break;

                    // No Sort order
                    case ColourInterfaceSortBy.None:
                    default:
                        colours = Workbook.GetStandardColours();
                        break;
                }

                // Wrapped read-only so bindings cannot add to or reorder the underlying list.
                return new ReadOnlyCollection<Color>(colours);
            }
        }

        /// <summary>
        /// Indicates whether the control is showing the dropdown
        /// </summary>
        public bool IsDropdownOpen
        {
            get { return _isDropdownOpen; }
            set
            {
                if (_isDropdownOpen != value)
                {
                    _isDropdownOpen = value;
                    OnPropertyChanged("IsDropdownOpen");
                }
            }
        }

        /// <summary>
        /// Close the dropdown and select a colour
        /// </summary>
        private void SelectColour(Color? colour)
        {
            // Set before closing the dropdown so bindings see the new colour when the popup shuts.
            SelectedColour = colour;
            IsDropdownOpen = false;

            // Empty means no colour and is not recorded; Transparent is recorded as a recent
            // colour.
            if (SelectedColour != null && SelectedColour != Color.Empty)
            {
                // Moves the colour to the front without duplicates and caps the list at
                // MaxRecentColours.
                Settings.RecentColours.AddFirstInLastOutUniquely(SelectedColour.Value, Settings.MaxRecentColours);
                // Only the recent view depends on this list, so other sort orders are not
                // refreshed.
                if (SortBy == ColourInterfaceSortBy.Recent)
                    OnPropertyChanged("AvailableColours");
            }
        }

        /// <summary>
        /// Show the colour picker from the view layer
        /// </summary>
        private void DisplayColourPicker()
        {
            var colourDialog = ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.Forms.IColourPicker>();
            // A null selection opens the dialog at Color.Empty.
            colourDialog.SelectedColour = SelectedColour ?? Color.Empty;
            // A null dialog result counts as cancel, leaving the selection unchanged.
            if (colourDialog.ShowDialog().GetValueOrDefault())
            {
                SelectColour(colourDialog.SelectedColour);
            }
        }
    }
}
