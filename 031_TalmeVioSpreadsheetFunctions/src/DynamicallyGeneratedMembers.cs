using System.Collections.Generic;
using TalmeVio.SpreadsheetFunctions.Queries;


namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Two lookups keyed by the original member's unique name: WITH members, possibly several per
    /// member, and calculated members whose names come from a cell. Both are null until assigned.
    /// </summary>
    public class DynamicallyGeneratedMembers
    {
        /// <summary>
        /// Members to be added to the WITH part of the MDX query
        /// These are called dynamically generated members because they are based on the properties passed in
        /// Key the UniqueName of the original member
        /// </summary>
        public IDictionary<string, List<WithMember>> WithMembers { get; set; }

       /// <summary>
        /// Calculate members to be added to the WITH part of the MDX query
        /// These are called dynamically generated members because they are based on the properties passed in
        /// Key the UniqueName of the original member
        /// </summary>
        public IDictionary<string, CalcMemberFunctionBase> CalculatedMembers { get; set; }

       
    }
}
