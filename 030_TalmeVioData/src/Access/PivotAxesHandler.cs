/*
 * Runs a report's query through an accessor. When the report must be pivoted after rows return, it
 * unpivots the report, reads the raw result into an in-memory cellset, pivots it in the returned
 * order, restores the report and replays the pivoted cellset to the caller's handler. Otherwise
 * the query goes straight to the caller's handler. The private convertor gives the pivot machinery
 * members created on demand by key, with unique names used directly as keys, and one member lookup
 * shared by every hierarchy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Logging;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// Special AxesHander to apply a Pivot to the Query before Axes get reported.
    /// </summary>
    public class PivotAxesHandler
    {
        /// <summary>
        /// The convertor is built once here and serves both MustPivotAfterRows and
        /// ExecuteQueryReader.
        /// </summary>
        public PivotAxesHandler(IDataAccessor accessor, Report rep)
        {
            _convertor = new ReportToTupleQueryConvertor(accessor, rep);
        }

        public bool MustPivotAfterRows
        {
            get
            {
                return _convertor.MustPivot;
            }
        }

        public void ExecuteQueryReader(QueryReaderHandler handler)
        {
            _convertor.PivotAndExecuteQueryReader(handler);
        }

        private class ReportToTupleQueryConvertor : ReportToTupleQueryConvertor<Member, string>
        {
            /// <summary>
            /// One lookup shared by every hierarchy, since RetrieveHierarchyMembers returns it
            /// whatever name is asked for.
            /// </summary>
            private readonly HierarchyMembers<Member, string> _allHierMems;

            public ReportToTupleQueryConvertor(IDataAccessor accessor, Report rep) :
                base(accessor, rep, null)
            {
                _allHierMems = new HierarchyMembers();
            }
            internal void PivotAndExecuteQueryReader(QueryReaderHandler handler)
            {
                // Without a pivot the caller's handler receives the query directly and no cellset
                // is built.
                if (!MustPivotAfterRows(this.Report))
                {
                    base.Accessor.ExecuteQueryReader(base.Report, handler);
                    return;
                }
                List<int> pivotOrder;
                List<ValueTuple<string, Axes, Axes, bool>> pivotReport;
                // UnPivotQuery returns the pivot order used later and the data that RePivotQuery
                // needs to restore the report.
                this.UnPivotQuery(this.Report, out pivotOrder, out pivotReport);
                Cellset<Member, string> cellset;
                try
                {
                    // The raw cellset acts as the handler for the unpivoted query, so the results
                    // are held in memory until pivoted.
                    Cellset<Member, string> cellsetBeforePivot = new Cellset<Member, string>(this, null);
                    using (ITimer timer = this.Logger.DebugTimer("Executing Query", new object[0]))
                    {
                        this.Accessor.ExecuteQueryReader(this.Report, cellsetBeforePivot);
                    }

                    CellsetPivoter<Member, string> pivoter = new CellsetPivoter<Member, string>(this);
                    using (ITimer timer = this.Logger.DebugTimer("Pivoting Query", new object[0]))
                    {
                        cellset = pivoter.Pivot(cellsetBeforePivot, pivotOrder);
                    }
                }
                finally
                {
                    // Runs in finally so the report is restored even when execution or pivoting
                    // throws.
                    this.RePivotQuery(this.Report, pivotReport);
                }
                // Output happens only after the report is restored; if an exception was thrown,
                // nothing reaches the handler.
                this.OutputAll(cellset, handler);
            }

            private void OutputAll(Cellset<Member, string> cellset, QueryReaderHandler handler)
            {
                CellsetReader<Member, string> reader = new CellsetReader<Member, string>(cellset, handler);
                reader.ReadAll();
            }

            /// <summary>
            /// Specifies if this query must Pivot the results  after rows are returned from the Adomd query.
            /// </summary>
            public bool MustPivot
            {
                get
                {
                    return base.MustPivotAfterRows(base.Report);
                }
            }

            public override bool TreatZeroAsEmpty => throw new NotImplementedException();

            /// <summary>
            /// This and the capability properties below report false: no more than two axes, no
            /// non-empty axes, no native calculated members, no drill-down, and no showing all
            /// members without selections.
            /// </summary>
            public override bool SupportsMoreThanTwoAxes
            {
                get
                {
                    return false;
                }
            }

            public override bool SupportsMultipleFilterSelections => throw new NotImplementedException();

            public override bool SupportsNonEmptyAxes
            {
                get
                {
                    return false;
                }
            }

            public override bool SupportsNativeCalculatedMembers
            {
                get
                {
                    return false;
                }
            }

            public override bool SupportsDrillDown
            {
                get
                {
                    return false;
                }
            }

            public override bool HierarchiesShowAllMembersIfNoSelections
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// The hierarchy name is ignored; every hierarchy shares the one member lookup.
            /// </summary>
            protected override HierarchyMembers<Member, string> RetrieveHierarchyMembers(string hierarchy)
            {
                return _allHierMems;
            }

            protected internal override Member CreateCalculatedMember(string caption, Member parent)
            {
                throw new NotImplementedException();
            }

            protected internal override string GetKeyFromUniqueName(string hierUn, string un)
            {
                // The unique name is used unchanged as the member key.
                return un;
            }

            protected internal override IEnumerable<MemberSelection> GetMemberSelections(NamedSet set)
            {
                throw new NotImplementedException();
            }

            protected internal override string GetUniqueNameFromMember(string hierarchy, Member member)
            {
                throw new NotImplementedException();
            }

            protected internal override bool IsServerNamedSet(string hierarchy, string caption, out string setName)
            {
                throw new NotImplementedException();
            }

            protected internal override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out string key)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Nothing is done when calculations are created.
            /// </summary>
            protected override void CalculationsCreated(CalculationsCreatedEventArgs e)
            {
            }
        }

        /// <summary>
        /// Replaces the base lookup with MemberDictionary, so a lookup by any key yields a member.
        /// </summary>
        private class HierarchyMembers : HierarchyMembers<Member, string>
        {

            internal HierarchyMembers()
            {
                memberLookupByKey = new MemberDictionary();
            }
        }

        private class MemberDictionary : IDictionary<string, Member>
        {
            private readonly Dictionary<string, Member> _memberLookupByKey = new Dictionary<string, Member>();
            /// <summary>
            /// The first lookup of a key creates a Member with that Key and caches it; later
            /// lookups of the same key return the same instance.
            /// </summary>
            public Member this[string key]
            {
                get
                {
                    if (!_memberLookupByKey.TryGetValue(key, out var value))
                    {
                        value = new Member() { Key = key };
                        _memberLookupByKey[key] = value;
                    }
                    return value;
                }
                set => throw new NotImplementedException();
            }

            public ICollection<string> Keys => throw new NotImplementedException();

            public ICollection<Member> Values => throw new NotImplementedException();

            public int Count => throw new NotImplementedException();

            public bool IsReadOnly => throw new NotImplementedException();

            public void Add(string key, Member value)
            {
                throw new NotImplementedException();
            }

            public void Add(KeyValuePair<string, Member> item)
            {
                throw new NotImplementedException();
            }

            public void Clear()
            {
                throw new NotImplementedException();
            }

            public bool Contains(KeyValuePair<string, Member> item)
            {
                throw new NotImplementedException();
            }

            public bool ContainsKey(string key)
            {
                throw new NotImplementedException();
            }

            public void CopyTo(KeyValuePair<string, Member>[] array, int arrayIndex)
            {
                throw new NotImplementedException();
            }

            public IEnumerator<KeyValuePair<string, Member>> GetEnumerator()
            {
                throw new NotImplementedException();
            }

            public bool Remove(string key)
            {
                throw new NotImplementedException();
            }

            public bool Remove(KeyValuePair<string, Member> item)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Returns true for every key, creating the member if needed, so callers never see a
            /// missing key.
            /// </summary>
            public bool TryGetValue(string key, out Member value)
            {
                value = this[key];
                return true;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// A member identified only by its Key, which is set when the lookup creates it.
        /// </summary>
        private class Member : IMember<string>
        {
            public string Key { get; set; }

            public string Name => throw new NotImplementedException();

            public string Caption => throw new NotImplementedException();

            public IMember<string> Parent => throw new NotImplementedException();

            public IReadOnlyList<IMember<string>> Children => throw new NotImplementedException();

            public int LevelNumber => throw new NotImplementedException();

            public Dictionary<string, object> Properties => throw new NotImplementedException();

            public int HierarchizeOrder { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
            public int HierarchizePostOrder { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        }

        private readonly ReportToTupleQueryConvertor _convertor;
    }
}
