using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Extensions;
using Microsoft.CodeAnalysis.Text;

namespace TalmeVio.Data
{
    /// <summary>
    /// A tuple encapsulating the src tuple, dest tuple, values and allocation settings for a writeback request.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ValueTuple
    {
        /// <summary>
        /// Initial and new values stay mutable for writeback, while the coordinate and allocation
        /// settings are fixed at construction.
        /// </summary>
        private object _initialValue;
        private object _newValue;
        // these are readonly. We want the actual value of a tuple to remain stable.
        private readonly string[] _tuple;
        private readonly string _allocationMethod;
        private readonly string _weightExpression;

        /// <summary>
        /// Constructs an instance of a Value Tuple given initial and new values, dimension names and values along with optional allocation properties (if you wish the tuple argument set to be the destination after allocation - leave these parameters blank) and axes (used by WriteBackValueGrid).
        /// </summary>
        /// <param name="initialValue">The initial value of the cell</param>
        /// <param name="newValue">The proposed new value of the cell</param>
        /// <param name="tuple">The coordinate (dimension names and values) of the cell</param>
        /// <param name="allocationMethod">Optional argument to set how you want the new value to be distributed to leaf cell values descended from that cell.</param>
        /// <param name="weightExpression">Optional argument to set how you want the new value to be distributed.</param>
        /// <param name="axes">Axes used by WriteBackValueGrid</param>
        public ValueTuple(object initialValue, object newValue, string[] tuple, string allocationMethod, string weightExpression, ReportDefinition.Axes[] axes = null,
            string cellAddress = null, string formula = null, string numberFormat = null)
        {
            // Fields are assigned directly, with no copy, so the caller's tuple array is shared
            // with this instance.
            _initialValue = initialValue;
            _newValue = newValue;
            _tuple = tuple;
            _allocationMethod = allocationMethod;
            _weightExpression = weightExpression;
            Axes = axes;
            CellAddress = cellAddress;
            Formula = formula;
            NumberFormat = numberFormat;
        }

        /// <summary>
        /// Returns the initial value stored about this tuple.
        /// </summary>
        [JsonProperty]
        public object InitialValue
        {
            get
            {
                return _initialValue;
            }
            set
            {
                _initialValue = value;
            }
        }


        /// <summary>
        /// Returns the new value stored with in the tuple.
        /// </summary>
        [JsonProperty]
        public virtual object NewValue
        {
            // Virtual so a subclass can change how the new value is held, along with
            // FreezeNewValue.
            get
            {
                return _newValue;
            }
            set
            {
                _newValue = value;
            }
        }

        /// <summary>
        /// For ValueTuples that support a NewValue this method freezes any value changes to prevent (TBC) weirdness when the function sets NewValue
        /// to return a value from a function cell.
        /// </summary>
        public virtual void FreezeNewValue()
        {
            // By default do nothing. Only applies to <see cref="VariableValueTuple"/>.
        }


        /// <summary>
        /// Returns the tuple used to retrieve the original value.
        /// </summary>
        [JsonProperty]
        public string[] Tuple
        {
            // Returns the stored array itself. readonly stops the field being replaced, not its
            // elements being changed.
            get
            {
                return _tuple;
            }
        }

        /// <summary>
        /// Returns the allocation method used when writebacking this value tuple.
        /// </summary>
        [JsonProperty]
        public string AllocationMethod
        {
            get
            {
                return _allocationMethod;
            }
        }

        /// <summary>
        /// Returns the weight expression used with allocation when writebacking this value tuple.
        /// </summary>
        [JsonProperty]
        public string WeightExpression
        {
            get
            {
                return _weightExpression;
            }
        }

        /// <summary>
        /// The resource the value is destined for if a data export else null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ServerResourceID { get; set; }

        /// <summary>
        /// The ordinal position of the value tuple in the source.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int CellOrdinal { get; set; }

        /// <summary>
        /// Axes, Location, Formula and NumberFormat carry no JsonProperty, and with OptIn they are
        /// left out of JSON.
        /// </summary>
        public ReportDefinition.Axes[] Axes { get; private set; }

        /// <summary>
        /// Returns the cell address as a string if <see langword="null"/> then the cell these value tuples originated from no longer exists.
        /// </summary>
        [JsonProperty]
        public string CellAddress { get; private set; }

        /// <summary>
        /// Used to store error messages.
        /// </summary>
        public string Location { set; get; }

        /// <summary>
        /// Gets the formula that makes a cell calculated.
        /// </summary>
        public string Formula { get; private set; }

        /// <summary>
        /// Gets the number format of the formatted value, if available.
        /// </summary>
        public string NumberFormat { get; private set; }
    }
}
