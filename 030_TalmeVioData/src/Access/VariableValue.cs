namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Holds one or two operands and the comparison to apply; a default instance has null values
    /// and Operator 0.
    /// </summary>
    public struct VariableValue
    {
        /// <summary>
        /// Initialise data for a variable value
        /// </summary>
        /// <param name="val"></param>
        /// <param name="val2"></param>
        /// <param name="op"></param>
        public VariableValue(object val, object val2, ComparisonOperators op)
        {
            Value = val;
            Value2 = val2;
            Operator = op;
        }

        /// <summary>
        /// Value of the variable
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// second value of the variable
        /// </summary>
        public object Value2 { get; private set; }

        /// <summary>
        /// Operator the variable uses
        /// </summary>
        public ComparisonOperators Operator { get; private set; }
    }
}
