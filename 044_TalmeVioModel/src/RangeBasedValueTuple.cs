/*
 * Provides a value tuple whose new value is read live from a worksheet range rather than stored,
 * until FreezeNewValue snapshots the range's current value.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;

namespace TalmeVio.Model
{
	public class RangeBasedValueTuple : ValueTuple
	{
        public Range Range;
		private bool _isNewValueFrozen;
		private object _frozenNewValue;

        public RangeBasedValueTuple(Range valuerange, string[] tuple, string allocationMethod, string weightExpression, Data.ReportDefinition.Axes[] axes = null, string cellAddress = null, string formula = null, string numberFormat = null)
            : base(null, null, tuple, allocationMethod, weightExpression, axes, cellAddress, formula, numberFormat)
        {
            Range = valuerange;
        }

		public override object NewValue
		{
			get
			{
				if (!_isNewValueFrozen)
				{
					return Range.Value;
				}
				else
				{
					return _frozenNewValue;
				}
			}
			set { base.NewValue = value; }
		}

		public override void FreezeNewValue()
		{
			// The snapshot must be taken before the flag is set; if the flag were already true,
			// NewValue would return the still-empty frozen field instead of Range.Value.
			_frozenNewValue = NewValue;
			_isNewValueFrozen = true;
			base.FreezeNewValue();
		}
	}
}
