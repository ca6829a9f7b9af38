using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.DataModel;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    /// <summary>
    /// Report View Model for a client side sort
    /// </summary>
    public class ClientSortingViewModel : SetFunctionViewModelBaseClass<ClientSortingViewModel>, ISetFunctionViewModel
    {
        /// <summary>
        /// Constructor 
        /// </summary>
        public ClientSortingViewModel(ApplicationContext ctx, IClientSorting sorting, IList<ClientSortingViewModel> parentCollection, TalmeVio.Data.ReportDefinition.Report report, TalmeVio.Data.ReportDefinition.Dimension dimension)
            : base(ctx, null, null, parentCollection, report, dimension, null)
        {
            // The sort is kept only as the editing object; ClientSort and the casts below read it
            // from there.
            EditingObject = sorting;
        }

        /// <summary>
        /// Provides access to the underlying sort
        /// </summary>
        public IClientSorting ClientSort => EditingObject as IClientSorting;

        /// <summary>
        /// Overrides default behaviour to disable nested sets under client sort
        /// </summary>
        protected override bool CanDropOn(SetFunctionViewModel set) => false;

        /// <summary>
        /// Overrides default behaviour to disable nested sets under client sort
        /// </summary>
        protected override bool CanDropOn(MemberSetViewModel set) => false;

        /// <summary>
        /// Opens the client sorting editor
        /// </summary>
        internal override void OnEdit()
        {
            ClientSortingEditorViewModel vm = null;

            // The view model is captured only on OK; on cancel vm stays null and nothing below
            // runs.
            if (FormExtensions.ShowDialog<IClientSortingEditor>(f =>
            {
                f.SetContext(_ctx, Sort, Report);
            },
            f =>
            {
                vm = f.ViewModel;
            }) == true)
            {
                ChildrenUnderParentSorting newsort;
                if (vm.HasTuple)
                {
                    // A fresh sort object is built rather than editing the old one, so cancelling
                    // never alters the original.
                    var axis = new ChildrenUnderParentValueSorting();
                    axis.TupleAxis = Axes.Columns;

                    var dimensions = new List<string>();

                    //Extract the members from the cube slice view model
                    foreach (var kvp in vm.SortingSlice.Slice)
                    {
                        TalmeVio.Data.ReportDefinition.SelectionItem item = null;
                        // Dimensions are collected in slice order so Dimensionality lines up
                        // position by position with Tuple.Selections.
                        dimensions.Add(kvp.Key.Value);
                        if(kvp.Value is TalmeVio.Model.StringRangeVariable range)
                        {
                             item = new TalmeVio.Model.RangeSelectionItem(range.Range);
                        }
                        else
                        {
                            // Non-range slice values hold a member unique name, which is resolved
                            // against the report connection.
                            item = DataEngine.InitMember(Report.Connection, kvp.Value.Value);
                        }
                        axis.Tuple.Selections.Add(item);
                    }

                    axis.Tuple.Dimensionality = dimensions.ToArray();

                    newsort = axis;
                }
                else
                {
                    newsort = new ChildrenUnderParentSorting();
                }
                newsort.Level = vm.Level;
                newsort.Direction = vm.SortAsc ? new SortingDirectionVariable(SortingDirection.Ascending) : new SortingDirectionVariable(SortingDirection.Descending);

                // Replace this member with a new one.
                var p = ParentCollection.IndexOf(this);
                ParentCollection.Remove(this);
                ParentCollection.Insert(p, new ClientSortingViewModel(_ctx, newsort, ParentCollection, Report, Dimension));

                // Set selections dirty!
                OnResetRequired();
            }
            // Raised on every close, including cancel.
            OnPropertyChanged(nameof(OnEdit));
        }

        /// <summary>
        /// Deletes the Client Sorting
        /// </summary>
        public override void OnDelete()
        {
            ParentCollection.Remove(this);
        }

        private ChildrenUnderParentSorting Sort => ClientSort as ChildrenUnderParentSorting;

        /// <summary>
        /// Access to the IClientSorting cast to ChildrenTypeUnderParentValue (if the sorting matches)
        /// </summary>
        private ChildrenUnderParentValueSorting SliceSort => ClientSort as ChildrenUnderParentValueSorting;

        /// <summary>
        /// Is this a value-based sort
        /// </summary>
        public bool IsSliceSort => SliceSort != null;

        /// <summary>
        /// The presentation information for the object in the report controller
        /// </summary>
        public override string Caption => IsSliceSort ? string.Format(GetString("clientSliceSortCaption"), SliceSort.Direction, Sort.Level, string.Join(",", SliceSort.Tuple))
            : string.Format(GetString("clientSortCaption"), Sort.Direction, Sort.Level);
    }
}
