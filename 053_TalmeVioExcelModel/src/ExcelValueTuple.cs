/*
 * Excel-side value tuple that forwards its constructor arguments to the base type and exposes
 * NewValue through a public read-write property.
 */
using System;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.Model
{
    public class ExcelValueTuple : TalmeVio.Data.ValueTuple
    {
        /// <summary>
        /// The axes and tuple arguments are passed to the base constructor in a different order
        /// than they arrive.
        /// </summary>
        public ExcelValueTuple(object initialValue, object newValue, Axes[] axes, string[] tuple, string allocationMethod, string weightExpression, string cellAddress, string formula = null)
            : base(initialValue, newValue, tuple, allocationMethod, weightExpression, axes, cellAddress, formula)
        {
        }

        public new object NewValue
        {
            get { return base.NewValue; }
            set { base.NewValue = value; }
        }
    }
}
