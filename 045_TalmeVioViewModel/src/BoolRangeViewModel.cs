/*
 * Edits a boolean setting that is either a fixed true/false value or a worksheet range. Changes
 * reach the base class callback as IVariable<bool> objects. Text typed into the box is parsed by
 * the base class, whose BoolValue setter calls OnValueChanged here.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class BoolRangeViewModel : RangeViewModel
    {
        private string _trueString;
        private string _falseString;

        /// <summary>
        /// The true and false strings are only stored here and passed on to range-backed variables.
        /// They are assigned after the base constructor, which is harmless because the base stores
        /// the callback last, so no callback fires during construction.
        /// </summary>
        public BoolRangeViewModel(ApplicationContext ctx, IVariable value, bool isSingleSelect = false,
                                    Action<IVariable> valueChanged = null, bool autoPickAllData = false,
                                    string trueString = null, string falseString = null) :
            base(ctx, value, isSingleSelect, valueChanged, autoPickAllData)
        {
            IsBoolVariable = true;

            UseRange = ((Range != null) || (BoolValue == null));
            IsFormula = ContainsReference(StringValue);

            _trueString = trueString;
            _falseString = falseString;
        }

        public IVariable<bool> GetVariable()
        {
            if (Range != null)
            {
                return new BoolRangeVariable(Range, _trueString, _falseString);
            }
            else if (BoolValue != null)
            {
                return new BoolVariable(this.BoolValue.Value);
            }

            return null;
        }

        public IVariable<bool> GetCachedVariable()
        {
            if (Range != null)
            {
                return new BoolCachedRangeVariable(Range, _trueString, _falseString);
            }

            // With no range set, this reads BoolValue.Value, so a fixed value must be set;
            // GetVariable returns null in that case instead.
            return new BoolVariable(this.BoolValue.Value);
        }

        protected override void OnValueChanged()
        {
            // No conversions or bound check needed - 
            // obj type may be string but it should still be valid for conversion

            _valueChanged?.Invoke((IVariable)this.GetVariable());
        }
    }
}
