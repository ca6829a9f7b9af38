/*
 * Edits a text setting that is a literal string, a formula-like string or a worksheet range, and
 * reports each change as an IVariable<string> built by GetVariable.
 */
using System;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
    public class StringRangeViewModel : RangeViewModel
    {
        /// <summary>
        /// canFreezeRows, isTextLabel and isVariable are taken as given: the box always edits its value
        /// as a variable in a text box, and freezes no rows.
        /// </summary>
        public StringRangeViewModel(ApplicationContext ctx, IVariable value, bool isSingleSelect = false,
                                    Action<IVariable> valueChanged = null, bool autoPickAllData = false,
                                    bool canFreezeRows = false, bool isTextLabel = false, bool isVariable = false) :
            base(ctx, value, isSingleSelect, valueChanged, autoPickAllData)
        {
            IsStringVariable = true;

            // A range or any non-empty initial text turns UseRange on. IsFormula is worked out
            // from the initial text, and is false when no StringVariable was given, since
            // StringValue is then null.
            UseRange = ((Range != null) || !string.IsNullOrEmpty(StringValue));
            IsFormula = ContainsReference(StringValue);
        }

        /// <summary>
        /// Unlike the numeric view models, this never returns null: with no range, it wraps
        /// StringValue even when that is null.
        /// </summary>
        public IVariable<string> GetVariable()
        {
            if (Range != null)
            {
                return new StringRangeVariable(Range);
            }
            else
            {
                return new StringVariable(StringValue);
            }
        }

        public IVariable<string> GetCachedVariable()
        {
            if (Range != null)
            {
                return new StringCachedRangeVariable(Range);
            }
            else
            {
                return new StringVariable(StringValue);
            }
        }

        protected override void OnValueChanged()
        {
            _valueChanged?.Invoke((IVariable)GetVariable());
        }
    }
}
