/*
 * Sends writebacks for Analysis Services connections through the DataEngine accessor for the
 * connection, either synchronously or as an async call, and reports spreading as supported. When
 * WriteToDataMemberInParentChildHierarchies is set, GetValueTuples rebuilds each tuple so that
 * parent-child members with children address their .DataMember. It also appends, at its default
 * data member, each parent-child hierarchy the tuple lacks. Member property writes are grouped per
 * member, so each member gets one DataEngine call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Controller.Writeback
{
    public class AnalysisServicesWritebackHandler : WritebackHandler
    {
        public AnalysisServicesWritebackHandler(DataEngine de, Workbook workbook)
            : base(de, workbook, null, null) { }

        public override bool SupportsSpreading
        {
            get { return true; }
        }

        public override bool WritebackCells(WritebackEventArgs e)
        {
            _de.GetAccessor(e.Connection).ExecuteWriteback(e.Connection, GetValueTuples(e), e.Options.ToDataOptions());
            return true;
        }

        public override bool WritebackCells(WritebackEventArgs e, out System.IAsyncResult result)
        {
            // Returns true without waiting; the accessor's IAsyncResult is handed back for the
            // caller to track.
            result = _de.GetAccessor(e.Connection).ExecuteWritebackAsync(e.Connection, GetValueTuples(e), e.Options.ToDataOptions());
            return true;
        }

        public override void WritebackMemberProperties(Connection conn, List<Tuple<string, string, object>> writebacks)
        {
            Dictionary<string, Dictionary<string, object>> membersAndProperties = new Dictionary<string, Dictionary<string, object>>();

            // Example: (m1,p,1), (m1,q,2), (m1,p,3) become m1 → {p:3, q:2}; a later write to the
            // same property replaces the earlier one.
            foreach (Tuple<string, string, object> wb in writebacks)
            {
                Dictionary<string, object> memberWrites;
                if (!membersAndProperties.TryGetValue(wb.Item1, out memberWrites))
                {
                    memberWrites = new Dictionary<string, object>();
                    membersAndProperties.Add(wb.Item1, memberWrites);
                }

                memberWrites[wb.Item2] = wb.Item3;
            }

            foreach(var kvp in membersAndProperties)
            {
                _de.WritebackMemberProperties(conn, kvp.Key, kvp.Value);
            }
        }

        public override bool IsConnectionWriteable(Connection connection)
        {
            return DataEngine.SchemaStringToBool(_de.GetCubeProp(connection, "IS_WRITE_ENABLED"));
        }

        private ValueTuple[] GetValueTuples(WritebackEventArgs e)
        {
            // Without this option the tuples are passed on as received.
            if (e.Options.WriteToDataMemberInParentChildHierarchies)
            {
                var values = new ValueTuple[e.Values.Count];

                for (int i = 0; i < e.Values.Count; i++)
                {
                    ValueTuple originalVt = e.Values[i];
                    var newTup = new List<string>();
                    // Example: a member [Org].&[5] in a parent-child hierarchy that has children
                    // becomes [Org].&[5].DataMember; leaf members and members of other hierarchies
                    // are kept as they are.
                    for (int j = 0; j < originalVt.Tuple.Length; j++)
                        newTup.Add(originalVt.Tuple[j] + (UseDataMember(e.Connection, originalVt.Tuple[j]) ? ".DataMember" : null));

                    AddMissingParentChildHierarchies(e, originalVt, newTup);

                    // The rebuilt tuple keeps the initial and new values, the allocation method
                    // and the weight expression; the remaining four arguments are passed as null.
                    values[i] = new ValueTuple(originalVt.InitialValue, originalVt.NewValue, newTup.ToArray(), originalVt.AllocationMethod, originalVt.WeightExpression, null, null, null, null);
                }

                return values;
            }
            else
                return e.Values.ToArray();

        }

        private bool UseDataMember(Connection c, string un)
        {
            string hierUn = _de.GetMemberProp(c, un, "HIERARCHY_UNIQUE_NAME");
            // A member gets .DataMember only when its hierarchy is parent-child and its
            // XL3_HAS_CHILDREN property reads true.
            return _de.GetHierOrigin(c,hierUn).IsParentChild &&
                   DataEngine.SchemaStringToBool(_de.GetMemberProp(c, un, "XL3_HAS_CHILDREN"));
        }

        private void AddMissingParentChildHierarchies(WritebackEventArgs e, ValueTuple vt, List<string> newTup)
        {
            //Look for any available Parent/Child hieraries which are not in the tuple
            List<Dictionary<string, string>> hiers = _de.GetHierarchies(e.Connection);
            // The tuple's hierarchies come from each member's HIERARCHY_UNIQUE_NAME property, so a
            // hierarchy already present is not added again.
            var usedHiers = new HashSet<string>(vt.Tuple.Select(mem => _de.GetMemberProp(e.Connection, mem, "HIERARCHY_UNIQUE_NAME")));

            var missingPCHiers = hiers
                .Select(hier => new{hier = hier, hierUn = hier["HIERARCHY_UNIQUE_NAME"]} )
                .Where(a => !usedHiers.Contains(a.hierUn) && _de.GetHierOrigin(e.Connection,a.hierUn).IsParentChild)
                .Select(a => a.hier);
                
            //Add missing hierarchies to the tuple in the form:[ProductCat_Hier].DefaultMember.DataMember
            newTup.AddRange(missingPCHiers.Select(hier => hier["HIERARCHY_UNIQUE_NAME"] + ".DefaultMember.DataMember"));
        }
    }
}
