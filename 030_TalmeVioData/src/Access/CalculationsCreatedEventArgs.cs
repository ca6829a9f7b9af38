using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;

namespace TalmeVio.Data.Access
{
#pragma warning disable S1104

    /// <summary>
    /// <seealso cref="AccessorBase"/>
    /// </summary>
    public class CalculationsCreatedEventArgs : EventArgs
    {
        /// <summary>
        /// The three lists are copied at construction, so later changes to the source sequences do
        /// not show up here.
        /// </summary>
        private List<string> _members;
        private List<string> _sets;
        private List<string> _measures;

        public CalculationsCreatedEventArgs(IEnumerable<string> members, IEnumerable<string> sets, IEnumerable<string> measures)
        {
            // Passing null for any argument throws, since each is enumerated immediately.
            _members = members.ToList();
            _sets = sets.ToList();
            _measures = measures.ToList();
        }

        /// <summary>Gets the uniquenames of the member calculations</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Members { get { return _members.AsReadOnly(); } }

        /// <summary>Gets the uniquenames of the set calculations</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Sets { get { return _sets.AsReadOnly(); } }

        /// <summary>Gets the uniquenames of the measure (value) calculations</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Measures { get { return _measures.AsReadOnly(); } }
    }

#pragma warning restore S1104
}
