/*
 * Edits an integer setting that is either a fixed int or a worksheet range. Up/down commands step
 * it by one, and the callback receives an IVariable<int> built by GetVariable on each change.
 */
using System;
using System.Windows.Input;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class IntRangeViewModel : RangeViewModel
    {
        public IntRangeViewModel(ApplicationContext ctx, IVariable value, bool isSingleSelect,
                                    Action<IVariable> valueChanged = null, bool autoPickAllData = false) :
            base(ctx, value, isSingleSelect, valueChanged, autoPickAllData)
        {
            IsIntVariable = true;

            UseRange = ((Range != null) || (IntValue != null));

            ValueUp = new RelayCommand((_) => AddValue(1));
            ValueDown = new RelayCommand((_) => AddValue(-1));
        }

        public void AddValue(int adjust)
        {
            // An empty value counts as 0: stepping down from empty gives -1, and stepping down
            // from 5 gives 4.
            int currentValue = (this.IntValue != null) ? this.IntValue.Value : 0;
            this.IntValue = currentValue + adjust;

            // These are here rather than in the DoubleAmount as that's not set when the edit event is raised.
            this.OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(IntValue));
        }

        public IVariable<int> GetVariable()
        {
            // Returns null while UseRange is off. A fixed IntValue takes precedence over Range,
            // which SetRange clears when it assigns a range.
            if (UseRange)
            {
                if (this.IntValue != null)
                {
                    return new IntVariable(this.IntValue.Value);
                }
                if (Range != null)
                {
                    return new IntRangeVariable(Range);
                }
            }

            return null;
        }

        public ICommand ValueUp { get; set; }

        public ICommand ValueDown { get; set; }

        protected override void OnValueChanged()
        {
            _valueChanged?.Invoke((IVariable)GetVariable());
        }
    }
}
