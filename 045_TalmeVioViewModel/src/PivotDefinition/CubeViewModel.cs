/*
 * Wraps a pivot Cube model for editing. It builds synced dimension and measure view models,
 * flattens every dimension's hierarchies into one Hierarchies list and keeps a sorted list of
 * display folder names. Setting Cube rebuilds these in order: dimensions and measures first, then
 * hierarchies (which read Dimensions), then display folders (which read both Hierarchies and
 * Measures). Several edits change the model lists and then call PopulateHierarchies so the flat
 * list and each dimension's own list match again. Validation picks its validator by the database's
 * storage mode.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using TalmeVio;
using TalmeVio.Data.PivotDefinition;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.PivotDefinition
{
	public class CubeViewModel : SerialisableObjectViewModelBase
	{
		private Cube _cube;
		private ObservableCollection<String> _displayFolders;
		private SyncedSerialisableObservableCollection<Dimension, DimensionViewModel> _dims;
		private SyncedSerialisableObservableCollection<Measure, MeasureViewModel> _meas;
		private ObservableCollectionEx<HierarchyViewModel> _hiers;
		private DimensionViewModel _selectedDimension;

		public CubeViewModel()
		{
		}

		internal DatabaseViewModel Database { get; private set; }

		/// <summary>
		/// Database is assigned before Cube because the Cube setter reads Database.Fields to pair
		/// each measure with a field.
		/// </summary>
		public CubeViewModel(ApplicationContext ctx, Cube cube, DatabaseViewModel dbvm) : base(ctx)
		{
			Database = dbvm;
			Cube = cube;
		}

		public void AddDimension()
		{
            var dim = AddimensionImpl();

            if (dim == null)
                return;

            Dimensions.Add(dim);
		}

		public void AddDimensionAndHierarchy()
		{
            var dim = AddimensionImpl();

            if (dim == null)
                return;

            var hier = new Hierarchy() { Caption = dim.Caption };
            dim.Hierarchies.Add(hier);
            Dimensions.Add(dim);
            // Rebuilds the hierarchy view models so the hierarchy just added appears in both the
            // flat and the per-dimension lists.
            PopulateHierarchies();
		}

		/// <summary>
		/// Returns null if the prompt is not confirmed, the text is empty, or a dimension already
		/// has exactly that caption. That check is ordinal and case-sensitive, unlike
		/// CaptionComparer. For example, the text Sales gives UniqueName "[Sales]".
		/// </summary>
		private Dimension AddimensionImpl()
		{
            Dimension dim = null;
            String newDim = null;
            if (true == FormExtensions.ShowDialog<ITextPrompt>(null, frm => { newDim = frm.Text; }))
            {
                if (!String.IsNullOrEmpty(newDim) && !Dimensions.Any(d => String.Equals(d.Caption, newDim)))
                {
                    dim = new Dimension
                    {
                        Caption = newDim,
                        UniqueName = "[" + newDim + "]"
                    };
                }
            }
            return dim;
		}

		/// <summary>
		/// Folder names compare case-insensitively in the current culture, so "Sales" and "sales"
		/// count as one folder.
		/// </summary>
		private StringComparer CaptionComparer { get { return StringComparer.CurrentCultureIgnoreCase; } }

		public Cube Cube
		{
			get
			{
				return _cube;
			}
			set
			{
				// The comparison is by reference, so assigning the same cube again rebuilds
				// nothing.
				if (Cube != value)
				{
					_cube = value;
					EditingObject = Cube;
					// Each model dimension gets a view model from the first lambda, and the second
					// lambda maps a view model back to its model.
					Dimensions = new SyncedSerialisableObservableCollection<Dimension, DimensionViewModel>(Cube.Dimensions,
																										   d =>
																										   new DimensionViewModel(Context, this,
																																  d), vm => vm.Dimension);
                    // Each measure is paired with the first database field whose FieldName equals
                    // the measure's Field, or with null if none matches.
                    Measures = new SyncedSerialisableObservableCollection<Measure, MeasureViewModel>(Cube.Measures,
																										   m => new MeasureViewModel(Context, this, m, Database.Fields.FirstOrDefault(fvm => fvm.FieldName == m.Field)),
																									  vm => vm.Measure);

					PopulateHierarchies();

                    UpdateDisplayFolders();

                    // A null property name signals that every property has changed.
                    OnPropertyChanged(null);
				}
			}
		}



        /// <summary>
        /// Creates one HierarchyViewModel per dimension-hierarchy pair. It then gives each
        /// dimension the subset whose owner has the same UniqueName, so both lists share the same
        /// instances. Each call makes new instances, and the Hierarchies setter moves the
        /// ItemPropertyChanged handler onto the new list.
        /// </summary>
        internal void PopulateHierarchies()
        {
            Hierarchies = new ObservableCollectionEx<HierarchyViewModel>(Dimensions.SelectMany(d => d.Dimension.Hierarchies,
                                                    (d, h) => new HierarchyViewModel(Context, d, h)));
            foreach (var d in Dimensions)
                d.Hierarchies = new ObservableCollectionEx<HierarchyViewModel>(Hierarchies.Where(h => h.Dimension?.UniqueName == d.UniqueName));
        }

		internal void DeleteDimension( DimensionViewModel vm)
		{
			// The dialog result must be exactly true; false or null cancels the delete.
			if (true != FormExtensions.MessageBox(this.GetString("DeleteDimension"), null, true))
				return;

			Dimensions.Remove(vm);
			PopulateHierarchies();
		}

		internal void DeleteHierarchy(HierarchyViewModel vm)
		{
			if (true != FormExtensions.MessageBox(this.GetString("DeleteHierarchy"), null, true))
				return;

			// Finds the owning dimension by trying the removal on each model list, stopping at the
			// first success.
			foreach (var dim in Dimensions)
			{
				var dimHierarchies = dim.Dimension.Hierarchies;
				bool found = dimHierarchies.Remove(vm.Hierarchy);
				if (found)
				{
					if (dim.Hierarchies != null && dim.Hierarchies.Count == 0)
						Dimensions.Remove(dim);
					break;
				}
			}
			PopulateHierarchies();
		}


		internal bool Validate(out object obj, out String message)
		{
			Validation v;
			// MOLAP cubes use CubeFileValidation; every other mode uses PivotDataValidation.
			switch (Database.TypeAndStorageMode)
			{
				case TypeAndStorageModes.AnalysisServicesMolap:
					v = new CubeFileValidation(Database, this);
					break;
				default:
					v = new PivotDataValidation(Database, this);
					break;
			}
			return v.Validate(out obj, out message);
		}


		/// <summary>
		/// Removes the hierarchy from its dimension's model list and from the flat list without
		/// calling PopulateHierarchies.
		/// </summary>
		public void  Delete(HierarchyViewModel hier)
		{
			hier.Dimension.Dimension.Hierarchies.Remove(hier.Hierarchy);
			Hierarchies.Remove(hier);
		}

		public void Delete(MeasureViewModel meas)
		{
            Measures.Remove(meas);
		}

        public String Name
        {
            get
            {
                // Null when no cube is set, in which case the setter ignores assignments.
                return Cube?.Name;
            }

            set
            {
                if (Cube != null && Name != value)
                {
                    Cube.Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// When a hierarchy's DisplayFolder changes, a name not already present (case-insensitive)
        /// is appended. The list is not re-sorted here, and names no longer used are not removed.
        /// </summary>
        private void Hierarchies_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ( e.PropertyName == "DisplayFolder")
            {
                var hier = (HierarchyViewModel)sender;
                if (!DisplayFolders.Contains(hier.DisplayFolder, CaptionComparer))
                    DisplayFolders.Add(hier.DisplayFolder);
            }
        }
        internal void UpdateDisplayFolders()
        {
            // Case-insensitive Distinct keeps the first spelling it meets. For example, hierarchy
            // folders {"b","A"} and measure folders {"a"} give "b","A","a", then "b","A", then
            // sorted "A","b".
            DisplayFolders = new ObservableCollection<string>(Hierarchies.Select(h => h.DisplayFolder)
                                    .Union(Measures.Select(m=>m.DisplayFolder))
                                    .Distinct(CaptionComparer)
                                    .OrderBy(s=>s));
        }

        public ObservableCollection<String> DisplayFolders
        {
            get
            {
                return _displayFolders;
            }

            set
            {
                if (DisplayFolders != value)
                {
                    _displayFolders = value;
                    OnPropertyChanged("DisplayFolders");
                }
            }
        }

        public SyncedSerialisableObservableCollection<Dimension, DimensionViewModel> Dimensions
		{
			get
			{
				return _dims;
			}

			set
			{
				if (Dimensions != value)
				{
					_dims = value;
					OnPropertyChanged("Dimensions");
				}
			}
		}

		public SyncedSerialisableObservableCollection<Measure, MeasureViewModel> Measures
		{
			get
			{
				return _meas;
			}

			set
			{
				if (Measures != value)
				{
					_meas = value;
					OnPropertyChanged("Measures");
				}
			}
		}

		public ObservableCollectionEx<HierarchyViewModel> Hierarchies
		{
			get
			{
				return _hiers;
			}

			set
			{
				if (Hierarchies != value)
				{
                    // Detaches from the old collection before swapping, so a replaced list stops
                    // adding to DisplayFolders.
                    if (Hierarchies != null)
                        Hierarchies.ItemPropertyChanged -= Hierarchies_ItemPropertyChanged;

                    _hiers = value;

                    if( Hierarchies!=null)
                        Hierarchies.ItemPropertyChanged += Hierarchies_ItemPropertyChanged;

                    OnPropertyChanged("Hierarchies");
				}
			}
		}

		public DimensionViewModel SelectedDimension
		{
			get { return _selectedDimension; }
			set
			{
				if (SelectedDimension != value)
				{
					_selectedDimension = value;
					OnPropertyChanged("SelectedDimension");

					// Selecting a dimension that has no selected hierarchy selects its first
					// hierarchy, or null if it has none.
					if (SelectedDimension != null && SelectedDimension.SelectedHierarchy == null)
						SelectedDimension.SelectedHierarchy = SelectedDimension.Hierarchies.FirstOrDefault();
				}
			}
		}

		public MeasureViewModel DefaultMeasure
		{
			// Matched by caption against the name stored in Cube.DefaultMeasure; null when no
			// measure has that caption.
			get { return Measures.FirstOrDefault(m => m.Caption == Cube.DefaultMeasure); }
			set
			{
				if (value != DefaultMeasure)
				{
					Cube.DefaultMeasure = value.Caption;
					OnPropertyChanged("DefaultMeasure");
					// Every measure's IsDefaultMeasure depends on this value, so each one is
					// notified.
					foreach (var measureVM in Measures)
						measureVM.OnPropertyChanged("IsDefaultMeasure");
				}
			}
		}

	}
}
