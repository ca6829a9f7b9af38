using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Tracks whether each update cycle brought a value that differs from the last one stored.
    /// </summary>
    public class CellParameter : TalmeVio.Model.CellParameter
    {
        internal CellParameter() { }

        /// <summary>
        /// This matches the original value retrieved from Dundas, and NOT what might have been changed since.
        /// </summary>
        public object[] CurrentValue { get; private set; }

        /// <summary>
        /// Applies to the most recent call to UpdateCurrentValue only
        /// Has the last set differed from the current value
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Store the value so we can check with the original value retrieved from Dundas.
        /// Track for the current update only to determine if the parameter has changed.
        /// </summary>
        public void UpdateCurrentValue(object[] newValue)
        {
            // Same reference or element-wise equal counts as unchanged; the stored value and
            // Values are then left alone.
            if (CurrentValue == newValue || TalmeVio.Collections.IList.Equals(CurrentValue, newValue))
            {
                Changed = false;    // No change from when the user set it!
                return;
            }

            // Values and CurrentValue share the same array, so later changes to that array show in
            // both.
            CurrentValue = Values = newValue;
            Changed = true;

        }

        /// <summary>
        /// Setup to track changes in the next update cycle. Once per update cycle should occur.
        /// </summary>
        public void ResetChangeState()
        {
            Changed = false;
        }
    }

    /// <summary>
    /// Makes the base collection create the web cell parameter type.
    /// </summary>
    public class ParameterCollection : TalmeVio.Model.ParameterCollection
    {
        /// <summary>
        /// Overriden to return a Web Version of the cell parameter
        /// </summary>
        protected override TalmeVio.Model.CellParameter CreateCellParameter()
        {
            return new Model.CellParameter();
        }
    }
}
