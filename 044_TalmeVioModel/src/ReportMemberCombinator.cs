using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
    public class ReportMemberCombinator : IEnumerable<Report>
    {
        // Class to store dimension and all members from a multimember selection by either enumeration or range is selected
        // This Class is used by ReportMemberCombinator to create Reports that are queryable
        private class MultiMemberSelection
        {
            internal MultiMemberSelection(Connection conn, Dimension dimension, DataEngine de)
            {
                Dimension = dimension;
                Members = new List<string>();
                foreach (var memSel in Dimension.MemberSelections)
                {
                    if (memSel.Item is CustomSelectionItem item)
                    {
                        Members.AddRange(item.GetMembers().Select(mem => de.FixMemberName(conn, mem, Dimension.UniqueName)));
                    }
                    else
                    {
                        Members.Add(memSel.Item.UniqueName);
                    }
                }
            }

            //Dimension to have its member selections replaced
            public Dimension Dimension { get; private set; }

            //Members selected from the report
            public List<string> Members { get; private set; }
        }

        #region construct

        /// <summary>
        /// With blnIgnoreMultiMembers set, column dimensions with more than one selection are
        /// cleared on the passed report itself, not on a copy.
        /// </summary>
        public ReportMemberCombinator(DataEngine de, Report rep, bool blnIgnoreMultiMembers)
        {
            DataEngine = de;
            if (blnIgnoreMultiMembers)
            {
                Report = rep;
                foreach (var dim in Report.Axes[Axes.Columns].Dimensions)
                {
                    if (dim.MemberSelections.Count > 1)
                    {
                        // Only the selection count is checked here, so a single custom item that
                        // expands to many members is kept.
                        dim.MemberSelections.Clear();
                    }
                }
            }
            else
            {
                Report = rep;
            }
        }

        #endregion construct

        #region Properties

        private DataEngine DataEngine { get; set; }

        private Report Report { get; set; }

        private List<MultiMemberSelection> MultiMembers { get; set; }

        #endregion Properties

        #region methods
        public IEnumerator<Report> GetEnumerator()
        {
            //Check if report has any Dimensions that have more than 1 member in the selection they are categorized as MultiMembers
            GetMultiMembers();

            // No multi members perform query as normal
            if (MultiMembers.Count == 0)
            {
                // The same Report instance is yielded every time; callers must use it before
                // advancing, since the next step changes its selections.
                yield return Report;
            }
            else
            {
                try
                {
                //Perform a recursive query on all members in a MultiMemberSelection creating a new report for the query
                foreach (var rep in RecurseMembers(0))
                {
                    yield return rep;
                }
                }
                finally
                {
                //Put original members back into MemberSelection so the report does not change because of query
                foreach (var multiMem in MultiMembers)
                {
                    // The restore also runs when a caller stops early or an exception occurs,
                    // once the enumerator is disposed.
                    var dim = Report.FindDimension(multiMem.Dimension.UniqueName);
                    var dims = dim.Dimensions;
                    dims.Remove(dim);
                    // Removing and adding may change the dimension's position within its parent
                    // list.
                    dims.Add(multiMem.Dimension);
                }
                }
            }
        }

        private IEnumerable<Report> RecurseMembers(int DimIndex)
        {
            //Strip out all Dimension members from Report for the multimember selection 
            var multiMem = MultiMembers[DimIndex];
            var dim = Report.FindDimension(multiMem.Dimension.UniqueName);
            var dims = dim.Dimensions;
            // Remove it so query engine can replace when setting query
            dims.Remove(dim);
            // A fresh dimension replaces the original so the original, with its full selections,
            // is kept intact in multiMem for restoring.
            var newdim = DataEngine.InitDimension(Report.Connection, dim.UniqueName);
            dims.Add(newdim);

            foreach (var item in multiMem.Members)
            {
                //Add the member to the dimension
                newdim.Clear();
                var rdds = new MemberSelection(DataEngine.InitMember(Report.Connection, item), MemberSelectionType.Range, 0);
                newdim.MemberSelections.Add(rdds);
                //If we are at the end of the selection (recursion has reached the last multiMember) then create the report for the query
                if (DimIndex == MultiMembers.Count - 1)
                {
                    yield return Report;
                }
                //Start to build the combination of members and recursively call the dimension after
                else
                {
                    foreach (var rep in RecurseMembers(DimIndex + 1))
                    {
                        yield return rep;
                    }
                }
            }
        }

        /// <summary>
        /// create a list of multimembers member selections
        /// </summary>
        private void GetMultiMembers()
        {
            MultiMembers = new List<MultiMemberSelection>();
            //Loop over all dimensions on row (did not see need to loop over second axis as when it is being fully extended there are multiple combinations of nonempty)
            //Add multimembers to list
            foreach (var dim in Report.Axes[Axes.Columns].Dimensions)
            {
                // Dimensions count as multi-member only after expansion, so one range item giving
                // several members qualifies.
                if (dim.MemberSelections.Count >= 1)
                {
                    var multiMem = new MultiMemberSelection(Report.Connection, dim, DataEngine);

                    if (multiMem.Members.Count > 1)
                    {
                        //This is a multimember
                        MultiMembers.Add(multiMem);
                    }
                }
            }
        }

        #endregion methods

        #region IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
