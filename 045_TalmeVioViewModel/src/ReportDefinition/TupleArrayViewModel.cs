/*
 * Edits a TupleArray that defines an axis member set from spreadsheet ranges. The static checks
 * tell whether an axis has the required shape: no dimension selections, exactly one member set
 * holding exactly one selection whose item is a TupleArray. Dimensionality and tuples are edited
 * through range view models whose change callbacks only raise flags, and AcceptEdit then replaces
 * just the edited parts; caption and orientation are written to the model at once.
 */
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ReportDefinition
{
    public class TupleArrayViewModel
        : ViewModelBase
    {
        public static bool CanEditAxis(Axis ax)
        {
            // Returns true only when the tuples are held in an IRangeVariable; any other shape
            // returns false.
            if (!ax.UsingDimensionSelections && ax.MemberSets.Count == 1 && ax.MemberSets[0].MemberSelections.Count == 1)
            {
                if (ax.MemberSets[0].MemberSelections[0].Item is TupleArray tupArr)
                    return tupArr.Tuples is IRangeVariable;
            }

            return false;
        }

        public static bool CanEditAxisStaticSet(Axis ax)
        {
            if (!ax.UsingDimensionSelections && ax.MemberSets.Count == 1 && ax.MemberSets[0].MemberSelections.Count == 1)
            {
                if (ax.MemberSets[0].MemberSelections[0].Item is TupleArray tupArr)
                    return tupArr.Tuples is StringVariableArray2D;
            }

            return false;
        }

        #region TupleArray

        public TupleArray TupleArray { get; private set; }
#endregion TupleArray

        public TupleArrayViewModel(ApplicationContext ctx, Axis axis)
            : base(ctx)
        {
            // Assumes the shape the static checks verify; an axis without a member set or
            // selection throws, and a non-TupleArray item fails the cast.
            var tupArr = (TupleArray)axis.MemberSets[0].MemberSelections[0].Item;

            InitTuple(tupArr);
        }

        public TupleArrayViewModel(ApplicationContext ctx, TupleArray tupArr)
            : base(ctx)
        {
            InitTuple(tupArr);
        }

        private void InitTuple(TupleArray tupArr)
        {
            TupleArray = tupArr;
            Dimensionality = new RangeViewModel(Context, TupleArray.Dimensionality, false, OnDimensionalityChanged);
            Tuples = new RangeViewModel(Context, TupleArray.Tuples, false, OnTuplesChanged);
        }

        private void OnDimensionalityChanged(IVariable obj)
        {
            dimensionalityEdited = true;
        }

        private void OnTuplesChanged(IVariable obj)
        {
            tuplesEdited = true;
        }

        #region Dimensionality 

        public override string HelpUrl => @"https://help.example/create-an-excel-member-set-7f7e5ada-1c5b-4928-9290-6d17b5ae8539";

        public RangeViewModel Dimensionality { get; private set; }

        private bool dimensionalityEdited = false;
        #endregion Dimensionality 

        #region Tuples 

        public RangeViewModel Tuples { get; private set; }

        private bool tuplesEdited = false;

        #endregion Tuples 

        public override void AcceptEdit()
        {
            // Only parts whose range view model reported a change are replaced, so an untouched
            // part keeps its existing variable object. Replacement happens before base.AcceptEdit
            // runs.
            if (dimensionalityEdited)
                TupleArray.Dimensionality = new StringRangeVariableArray(Dimensionality.Range);

            if (tuplesEdited)
                TupleArray.Tuples = new StringRangeVariable2DArray(Tuples.Range);

            base.AcceptEdit();
        }

#region Caption 
        public string Caption
        {
            get { return TupleArray.Caption; }
            set
            {
                if (value == Caption)
                    return;

                TupleArray.Caption = value;

                OnPropertyChanged(nameof(Caption));
            }
        }
#endregion Caption 


#region IsOrientationColumns

        public bool IsOrientationColumns
        {
            get { return TupleArray.Orientation == Axes.Columns; }
            set
            {
                if (value == IsOrientationColumns)
                    return;

                // Both notifications are raised because IsOrientationRows is derived from the same
                // Orientation value.
                TupleArray.Orientation = value ? Axes.Columns : Axes.Rows;

                OnPropertyChanged(nameof(IsOrientationColumns));
                OnPropertyChanged(nameof(IsOrientationRows));
            }
        }

        #endregion  // IsOrientationColumns


#region IsOrientationRows

        public bool IsOrientationRows
        {
            get { return !IsOrientationColumns; }
            set
            {
                if (value == IsOrientationRows)
                    return;

                // Routed through IsOrientationColumns so the model update and both notifications
                // happen in one place. Example: setting this to true while Orientation is Columns
                // sets IsOrientationColumns to false, which stores Rows.
                IsOrientationColumns = !value;
            }
        }

        #endregion  // IsOrientationRows


    }
}
