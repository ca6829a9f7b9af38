/*
 * Immutable holder for one lookup result. It carries the return type, a nullable number and a
 * text, all set once through get-only properties.
 */
using System.Linq;
using TalmeVio.SpreadsheetFunctions.Queries;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Access;
using TalmeVio.Data.Sql;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Holds the text returned by a Lookup Query Execution
    /// </summary>
    public sealed class LookupResultPayload
    {
        public LookupReturnTypes ReturnType { get; }
        public double? Value { get; }
        public string Text { get; }

        /// <summary>
        /// Nothing is validated, so both value and text may be given, or both may be null.
        /// </summary>
        public LookupResultPayload(LookupReturnTypes returnType, double? value, string text)
        {
            this.ReturnType = returnType;
            this.Value = value;
            this.Text = text;
        }
    }
}
