/*
 * Edits a numeric setting that is either a fixed double or a worksheet range. Up/down commands
 * step the number by one. Changes from the typed setter or from the step commands reach the
 * callback as an IVariable<double> built by GetVariable.
 */
using System;
using System.Windows.Input;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class DoubleRangeViewModel : RangeViewModel
    {
        /// <summary>
        /// allowEmpty lets the user clear the box (AllowNull), which leaves no value.
        /// </summary>
        public DoubleRangeViewModel(ApplicationContext ctx, IVariable value, bool isSingleSelect = false,
                                    Action<IVariable> valueChanged = null, bool autoPickAllData = false, bool allowEmpty = false) :
            base(ctx, value, isSingleSelect, valueChanged, autoPickAllData)
        {
            IsDoubleVariable = true;
            AllowNull = allowEmpty;

            // Unlike the bool view model, a fixed number also turns UseRange on; GetVariable
            // returns null while UseRange is off.
            UseRange = ((Range != null) || (DoubleValue != null));


            ValueUp = new RelayCommand((_) => AddValue(1));
            ValueDown = new RelayCommand((_) => AddValue(-1));
        }

        public void AddValue(int adjust)
        {
            // A missing value counts as 0, so stepping up from an empty box gives 1 and stepping
            // down from 2.5 gives 1.5. The setter fires the callback when the number changes.
            double currentValue = (this.DoubleValue != null) ? this.DoubleValue.Value : 0;
            this.DoubleValue = currentValue + adjust;

            // These are here rather than in the DoubleAmount as that's not set when the edit event is raised.
            this.OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(DoubleValue));
        }

        public IVariable<double> GetVariable()
        {
            if (UseRange)
            {
                // A fixed DoubleValue takes precedence over Range; SetRange clears DoubleValue
                // whenever it assigns a range.
                if (this.DoubleValue != null)
                {
                    return new DoubleVariable(this.DoubleValue.Value);
                }
                if (Range != null)
                {
                    return new DoubleRangeVariable(Range);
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
