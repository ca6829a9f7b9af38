using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    /// <summary>
    /// A View Model for editing a Client Sort
    /// </summary>
    public class ClientSortingEditorViewModel : SerialisableObjectViewModelBase
    {
        private Report _report;

        private Dictionary<string, IVariable<string>> _slice;

        /// <summary>
        /// Creates a Client Sorting Editor View Model
        /// </summary>
        /// <param name="ctx">Needed to pass to the DataEngine</param>
        /// <param name="sort">The sort that is being added or edited</param>
        /// <param name="report">The report that the sort is being used in. Needed to find the desired level</param>
        public ClientSortingEditorViewModel(ApplicationContext ctx, 
            IClientSorting sort,
            Report report)
            : base(ctx)
        {
            _report = report;
            //Set the default object that the view model will edit, in this case the client sort
            EditingObject = sort;
            ClientSort = sort;

            // Only value sorts carry a tuple; a plain children-under-parent sort starts with an
            // empty slice.
            HasTuple = SliceSort != null;

            //Now, create the cube slice view model
            _slice = new Dictionary<string, IVariable<string>>( );
            var dimList = new List<string>();

            if (HasTuple)
            {
                foreach(var item in SliceSort.Tuple.Selections)
                {
                    // Pairs each selection with its dimension by position; IndexOf returns the
                    // first match, so a repeated selection reuses the first dimension.
                    var dim = SliceSort.Tuple.Dimensionality[SliceSort.Tuple.Selections.IndexOf(item)];
                    IVariable<string> variable = null;
                    if (item is RangeSelectionItem range)
                    {
                        // Range selections stay linked to the worksheet range; other selections
                        // keep only their unique name.
                        variable = new TalmeVio.Model.StringRangeVariable(range.Range);
                    }
                    else
                    {
                        variable = new StringVariable(item.UniqueName);
                    }
                    // Dictionary.Add throws if two selections share a dimension, so each dimension
                    // may appear only once in the tuple.
                    _slice.Add(dim, variable);
                    if (dimList.Contains(dim) == false)
                    {
                        dimList.Add(dim);
                    }
                }
            }

            // The slice dictionary is handed over directly, so edits in the slice control land in
            // _slice.
            SortingSlice = new CubeSliceViewModel(ctx, report.Connection, _slice, dimList.ToArray(), null, null, null, null, null, null, true, false);
        }

        /// <summary>
        /// Holds the level that is being sorted 
        /// </summary>
        public string Level => Sort.Level;

        /// <summary>
        /// Provides access to the localised Level
        /// </summary>
        public string LevelCaption => DataEngine.GetLevelProp(_report.Connection, Sort.Level, "LEVEL_CAPTION");

        /// <summary>
        /// If true, sorting direction is ascending
        /// </summary>
        public bool SortAsc
        {
            // Ascending and descending are stored as one direction value, so SortAsc and SortDesc
            // are always opposites.
            get => ClientSort.Direction.Value == SortingDirection.Ascending;
            set
            {
                if (SortAsc != value)
                {
                    ClientSort.Direction = new SortingDirectionVariable(value ? SortingDirection.Ascending : SortingDirection.Descending);
                    OnPropertyChanged();
                }
            }
        }


        /// <summary>
        /// If true, sorting direction is descending
        /// </summary>
        public bool SortDesc
        {
            get => ClientSort.Direction.Value == SortingDirection.Descending;
            set
            {
                if (SortDesc != value)
                {
                    ClientSort.Direction = new SortingDirectionVariable(value ? SortingDirection.Descending : SortingDirection.Ascending);
                    OnPropertyChanged();
                }
            }
        }

        private bool _hasTuple;

        /// <summary>
        /// IF true, this sort has an associated tuple
        /// </summary>
        public bool HasTuple
        {
            get => _hasTuple;
            set
            {
                if (HasTuple != value)
                {
                    _hasTuple = value;
                    OnPropertyChanged(nameof(HasTuple));
                }
            }
        }

        /// <summary>
        /// The client sort being edited
        /// </summary>
        public IClientSorting ClientSort { get; private set; }

        /// <summary>
        /// Returns an IClientSorting interface cast to a children under parent sorting
        /// </summary>
        private ChildrenUnderParentSorting Sort => ClientSort as ChildrenUnderParentSorting;

        /// <summary>
        /// Returns an IClientSorting interface cast to a children under parent sorting that has a tuple
        /// </summary>
        private ChildrenUnderParentValueSorting SliceSort => ClientSort as ChildrenUnderParentValueSorting;

        /// <summary>
        /// Cube Slice View Model
        /// </summary>
        public CubeSliceViewModel SortingSlice { get; private set; }
        
    }
}
