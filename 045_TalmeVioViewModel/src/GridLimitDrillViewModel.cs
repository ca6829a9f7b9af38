using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Autofac;
using TalmeVio.Core;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// View Model for setting drilldown options on dimensions on a grid.
    /// </summary>
    public class GridLimitDrillViewModel : ViewModelBase
    {
        /// <summary>
        /// One row of the grid's drill limits: a hierarchy and the deepest level it may drill to.
        /// </summary>
        private string _hierarchy;
        private string _level;
        private Connection _conn;
        private ObservableCollection<string> _excludedHierarchies;

        /// <summary>
        /// Constructor
        /// </summary>
        // Uses the default application context from ServiceProvider
        public GridLimitDrillViewModel()
            :this(ServiceProvider.Current.GetInstance<ApplicationContext>(),null, 0, null, null)
        {
        }

        ///<summary>
        ///Constructor
        ///</summary>
        public GridLimitDrillViewModel(ApplicationContext ctx, string hierarchy, int limitLevel, Connection conn, ObservableCollection<string> excludedHierarchies) : base(ctx)
        {
            // With no connection nothing is set up, so the excluded list, picker and levels stay
            // null; the parameterless constructor creates such an instance.
            if (conn != null) // Just in case
            {
                // The excluded list must be set before Hierarchy, whose setter reads it.
                ExcludedHierarchies = excludedHierarchies;
                // Connection must be set before Hierarchy, because the setter loads levels through
                // it.
                Connection = conn;
                Hierarchy = hierarchy;
                // limitLevel indexes the levels sorted by LevelNumber; an index past the end
                // throws.
                Level = Levels[limitLevel].Name;
            }
         }

        /// <summary>
        /// Retrieve the HierarchyPicker for binding purposes
        /// </summary>
        public HierarchyPickerViewModel HierarchyPicker { get; private set; }

        /// <summary>
        /// Retrieve the hierarchy caption
        /// </summary>
        public string HierarchyCaption {
            get
            {
                if (string.IsNullOrEmpty(Hierarchy)) {
                    return null;
                }
                else {
                    return DataEngine.GetHierProp(_conn, Hierarchy, "HIERARCHY_CAPTION");
                }
            }
        }

        /// <summary>
        /// The Hierarchy Picker passes us back the unique name of the selected hierarchy
        /// PivotGrid also wants us to pass back the unique name
        /// </summary>
        public string Hierarchy
        {
            get { return _hierarchy; }
            set
            {
                // Keeps the shared excluded list holding each row's current hierarchy once: the
                // old one is released before the new one is claimed.
                if (Hierarchy != value)
                {
                    // Remove from the excluded hierarchies list
                    if (_excludedHierarchies.Contains(Hierarchy))
                    {
                        _excludedHierarchies.Remove(Hierarchy);
                    }
                                        
                    _hierarchy = value;
                    OnPropertyChanged("Hierarchy");
                    OnPropertyChanged("HierarchyCaption");
                    // Levels are reloaded for the new hierarchy, and Level is cleared if that level
                    // is not in the new list.
                    UpdateLevels();
                    if (!Levels.Any(l => l.Name == Level))
                    {
                        Level = null;
                    }

                    // Add to the excluded hierarchies list
                    if (!_excludedHierarchies.Contains(Hierarchy))
                    {
                        // A null hierarchy is also added to the shared list.
                        _excludedHierarchies.Add(Hierarchy);
                    }

                }
            }
        }

      
        public string Level {
            get { return _level; }
            set
            {
                if (Level != value)
                {
                    _level = value;
                    OnPropertyChanged("Level");
                }
            }
        }

        public List<LevelViewModel> Levels { get; private set; }


        /// <summary>
        /// Connection for this dimension
        /// Setting this will set up the hierarchypicker
        /// </summary>
        public Connection Connection { get { return _conn; }
            internal set
            {
                if (_conn != value)
                {
                     _conn = value;
                    // Unhook SelectedHierarchyChanged from HierarchyPicker
                    if (HierarchyPicker != null)
                    {
                        HierarchyPicker.SelectedHierarchyChanged -= HierarchyPicker_SelectedHierarchyChanged;
                    }

                    // The picker gets a snapshot of the excluded list; later changes reach it
                    // through the CollectionChanged handler.
                    HierarchyPicker = new HierarchyPickerViewModel(_ctx, _conn, 
                        (from d in DataEngine.GetHierarchies(_conn) select d["HIERARCHY_UNIQUE_NAME"]).ToArray(), 
                        _excludedHierarchies.ToArray(), null);

                    // Hook into SelectedHierarchyChanged for the new version of HierarchyPicker
                    if (HierarchyPicker != null)
                    {
                        HierarchyPicker.SelectedHierarchyChanged += HierarchyPicker_SelectedHierarchyChanged;
                    }

                }
            }
            }

        private void HierarchyPicker_SelectedHierarchyChanged(object sender, EventArgs e)
        {
            // Routes the picker's choice through the Hierarchy setter so the shared excluded list
            // is updated.
            Hierarchy = HierarchyPicker.SelectedHierarchy;
        }

        public ObservableCollection<string> ExcludedHierarchies
        {
            get { return _excludedHierarchies; }
            internal set
            {
                if (_excludedHierarchies != value)
                {
                    _excludedHierarchies = value;
                    if(_excludedHierarchies != null)
                    {
                        // The handler is never removed from a replaced collection, so a previous
                        // list keeps raising it.
                        _excludedHierarchies.CollectionChanged += _excludedHierarchies_CollectionChanged;
                    }
                    OnPropertyChanged("ExcludedHierarchies");
                }
            }
        }

        /// <summary>
        /// Mirrors the shared list into this row's picker, skipping this row's own hierarchy so it
        /// stays selectable here while hidden from other rows.
        /// </summary>
        private void _excludedHierarchies_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Uses the picker, so this needs a connection to have been set first.
            if (e.OldItems != null)
            {
                foreach (string hierarchy in e.OldItems)
                {
                    if(hierarchy != Hierarchy && HierarchyPicker.ExcludedHierarchies.Contains(hierarchy))
                    {
                        HierarchyPicker.ExcludedHierarchies.Remove(hierarchy);
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (string hierarchy in e.NewItems)
                {
                    if( hierarchy != Hierarchy && !HierarchyPicker.ExcludedHierarchies.Contains(hierarchy))
                    {
                        HierarchyPicker.ExcludedHierarchies.Add(hierarchy);
                    }
                }
            }
        }

        /// <summary>
        /// Update the list of available levels
        /// </summary>
        private void UpdateLevels()
        {
            var levels = DataEngine.GetHierLevels(Connection, _hierarchy);
            // Sorted by LevelNumber so that limitLevel indexes from the top level down.
            Levels = new List<LevelViewModel>(from e in levels
                                              select new LevelViewModel(_ctx,e)
                       into x 
                                              orderby x.LevelNumber
                                              select x);
            OnPropertyChanged("Levels");
        }
    }
}
