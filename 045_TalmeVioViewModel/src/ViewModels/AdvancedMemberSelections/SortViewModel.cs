/*
 * Represents one sort level: the field to sort by and a direction that is ascending, descending or
 * a range. The constructor maps the Sorting's type back to a field name using the key and caption
 * attribute names, then sets exactly one direction flag. The owning view model reads Field and
 * GetDirectionVariable to build new Sorting objects, and nothing here writes back to Sort.
 */
using System;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.ViewModels.AdvancedMemberSelections
{
    public class SortViewModel : ViewModelBase
    {
        private string _field;

        private bool _isAsc;
        private bool _isDesc;
        private bool _isRange;

        public Sorting Sort { get; private set; }


        public SortViewModel(ApplicationContext ctx, Sorting sort, string keyAttr, string capAttr)
            : base(ctx)
        {
            Sort = sort;
            if (sort.Type == SortingType.MemberKey)
                Field = keyAttr;
            else if (sort.Type == SortingType.Caption)
                Field = capAttr;
            else
                Field = sort.Property?.Value;

            // Range edits raise a DirectionRange change, which reaches anyone listening to this
            // row's property changes.
            DirectionRange = new RangeViewModel(Context, sort.Direction, true, (r) => RangeChanged(), false);

            // All three flags are cleared first. Exactly one is then set from the stored
            // direction.
            IsAsc = IsDesc = IsRange = false;
            if (sort.Direction is IRangeVariable)
            {
                IsRange = true;
            }
            else if (sort.Direction.Value == SortingDirection.Descending)
            {
                IsDesc = true;
            }
            else
            {
                IsAsc = true;
            }
        }

        public string Field
        {
            get { return _field; }
            set
            {
                this.CompareAndUpdate(ref _field, value, "Field");
            }
        }

        public bool IsAsc
        {
            get { return _isAsc; }
            set
            {
                // Setting a flag to true clears the other two, like radio buttons. Setting it to
                // false leaves the others as they are.
                if (this.CompareAndUpdate(ref _isAsc, value, "IsAsc"))
                {
                    if (value)
                    {
                        IsDesc = IsRange = false;
                    }
                }
            }
        }

        public bool IsDesc
        {
            get { return _isDesc; }
            set
            {
                if (this.CompareAndUpdate(ref _isDesc, value, "IsDesc"))
                {
                    if (value)
                    {
                        IsAsc = IsRange = false;
                    }
                }
            }
        }

        public bool IsRange
        {
            get { return _isRange; }
            set
            {
                if (this.CompareAndUpdate(ref _isRange, value, "IsRange"))
                {
                    if (value)
                    {
                        IsAsc = IsDesc = false;
                    }
                }
            }
        }

        public RangeViewModel DirectionRange { get; set; }

        private void RangeChanged()
        {
            OnPropertyChanged("DirectionRange");
        }

        /// <summary>
        /// Builds a new direction variable on each call. With no flag set it falls back to
        /// ascending.
        /// </summary>
        public IVariable<SortingDirection> GetDirectionVariable()
        {
            if (IsRange)
            {
                return new SortingDirectionRangeVariable(DirectionRange.Range);
            }
            else if (IsDesc)
            {
                return new SortingDirectionVariable(SortingDirection.Descending);
            }
            else
            {
                return new SortingDirectionVariable(SortingDirection.Ascending);
            }
        }
    }
}
