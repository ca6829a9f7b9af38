/*
 * Lets the user pick a hierarchy and then one of its levels from a connection. Hierarchy choice is
 * handed to an inner HierarchyPickerViewModel; when its selection changes, the chosen level is
 * cleared and Levels is reloaded from DataEngine.GetHierLevelsOrdered, with one list item per row
 * built from its unique name and caption. The chosen level is stored only as a unique name, and
 * SelectedLevel looks it up in Levels each time it is read.
 */
namespace TalmeVio.ViewModel
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Windows;

    using TalmeVio.Core;
    using TalmeVio.Data;
    using TalmeVio.Extensions;
    using TalmeVio.ViewModel.Forms;

    #endregion // Using Directives

    public class HierarchyAndLevelPickerViewModel :
        ViewModelBase
    {
        Connection _conn;

        public HierarchyAndLevelPickerViewModel(ApplicationContext ctx, Connection conn) : base(ctx)
        {
            _conn = conn;

            HierarchyPicker = new HierarchyPickerViewModel(this.Context);

            // The handler is attached before SetContext, so a selection change raised while the
            // context is being set is handled too.
            HierarchyPicker.SelectedHierarchyChanged += TimeHierarchyPicker_SelectedHierarchyChanged;

            HierarchyPicker.SetContext(_conn, null, new string[0], null);
        }

        public HierarchyPickerViewModel HierarchyPicker { get; private set; }

        List<ListItemViewModelBase> _Levels;
        public List<ListItemViewModelBase> Levels
        {
            get
            {
                return _Levels;
            }
            set
            {
                if (value != this.Levels)
                {
                    _Levels = value;
                    this.OnPropertyChanged("Levels");
                }
            }
        }

        /// <summary>
        /// Null while Levels is not loaded or when no level has the stored name. Setting null
        /// clears the stored name.
        /// </summary>
        public ListItemViewModelBase SelectedLevel
        {
            get
            {
                if (null == this.Levels)
                {
                    return null;
                }

                return this.Levels.FirstOrDefault(l => l.Name == this.SelectedLevelUniqueName);
            }
            set
            {
                if (value != this.SelectedLevel)
                {
                    this.SelectedLevelUniqueName = value?.Name;
                }
            }
        }

        public string SelectedHierarchyUniqueName
        {
            get => HierarchyPicker.SelectedHierarchy;
            set
            {
                if (value != this.SelectedHierarchyUniqueName)
                {
                    HierarchyPicker.SelectedHierarchy = value;
                    this.OnPropertyChanged("SelectedHierarchyUniqueName");
                }
            }
        }

        string _selectedLevelUniqueName;
        public string SelectedLevelUniqueName
        {
            get
            {
                return _selectedLevelUniqueName;
            }

            set
            {
                if (value != this.SelectedLevelUniqueName)
                {
                    _selectedLevelUniqueName = value;
                    this.OnPropertyChanged("SelectedLevelUniqueName");
                    this.OnPropertyChanged("SelectedLevel");
                }
            }
        }

        private void TimeHierarchyPicker_SelectedHierarchyChanged(object sender, EventArgs e)
        {
            this.OnPropertyChanged("SelectedHierarchyUniqueName");

            // Cleared before any reload so a level from the previous hierarchy is not kept; this
            // also raises SelectedLevel.
            this.SelectedLevelUniqueName = null;

            // When the hierarchy is cleared, the method returns here and the previous Levels list
            // stays in place.
            if (null == this.SelectedHierarchyUniqueName)
            {
                return;
            }

            // SelectedLevel finds items by comparing Name with SelectedLevelUniqueName, so
            // matching depends on the LEVEL_UNIQUE_NAME value passed in here.
            this.Levels =
                    DataEngine.GetHierLevelsOrdered(_conn, this.SelectedHierarchyUniqueName)
                    .Select(l => new ListItemViewModelBase(this.Context, l["LEVEL_UNIQUE_NAME"], l["LEVEL_CAPTION"]))
                    .ToList();
        }
    }
}
