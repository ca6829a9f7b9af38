using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TalmeVio.Data.PivotDefinition
{
    /// <summary>
    /// A member in a hierarchy
    /// </summary>
    [DebuggerDisplay("{UniqueName} - {Caption}")]
    public class Member
    {
        #region Properties
        /// <summary>
        /// Hierarchy name of this member
        /// </summary>
        public string Hierarchy { get; set; }
        /// <summary>
        /// Unique name of the member.
        /// </summary>
        public string UniqueName { get; set; }

        /// <summary>
        /// Caption of the member.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Attributes for the member.
        /// </summary>
        public Dictionary<string, object> Attributes { get; set; }

        /// <summary>
        /// Weight attribute which can be used by the parent member for aggregation.
        /// </summary>
        public double? Weight { get; set; }

        /// <summary>
        /// Optionally a copy the data from another member.
        /// </summary>
        public string CopyDataFrom { get; set; }

        /// <summary>
        /// Optionally A percentage change from copying data, for example 10 gives 110%.
        /// </summary>
        public double CopyDataPercentageChange { get; set; }

        /// <summary>
        /// Optionally child members.
        /// </summary>
        public List<Member> Children { get; set; }
        #endregion
        #region Ctors
        /// <summary>
        /// Constructor
        /// </summary>
        public Member()
        {
        }

        #endregion
    }
}
