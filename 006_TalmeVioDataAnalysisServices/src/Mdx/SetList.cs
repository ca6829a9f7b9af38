using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// A simple <see cref="MdxSet"/> with a collection of child sets - used
    /// for mapping tuple lists.
    /// </summary>
    internal class SetList : MdxSet
    {
        /// <summary>
        /// Initializes an instance of the <see cref="SetList"/> class.
        /// </summary>
        /// <param name="query"> The report query. </param>
        internal SetList(Query query)
            : base(query)
        {
            // Entries are written in insertion order, joined by SetSeperator, inside one pair of
            // braces.
            Sets = new List<MdxSet>();
            SetSeperator = ",";
        }

        /// <summary>
        /// Gets the list of sets.
        /// </summary>
        internal List<MdxSet> Sets { get; private set; }
        
        /// <summary>
        /// Gets or sets the seperator inserted between each member.
        /// </summary>
        internal string SetSeperator { get; set; }

        /// <inheritdoc/>
        protected override void WriteSet(StringBuilder sbMdx)
        {
            string combinator = "";
            sbMdx.Append("{");

            foreach (var s in Sets)
            {
                sbMdx.Append(combinator);
                s.WriteMdx(sbMdx);
                combinator = SetSeperator;
            }

            sbMdx.Append("}");
        }

        /// <summary>
        /// Fills Sets with one Tuple per valid entry, records skipped entries in
        /// InvalidTupleIndexes (zero-based), and clears previous results first.
        /// </summary>
        internal void Populate(TupleArray tupleArray)
        {
            tupleArray.InvalidTupleIndexes.Clear();
            var dimensionality = ValidateDimensionality(tupleArray);

            string[,] tuples = tupleArray.Tuples.Value;

            // For performance, primary iterator is on the Outer Axes.
            // Query model expects Tuples orientated as downward arrays, though
            // c# can't support this directly, so tupleArray.Orientation
            // determines our orientation.
            int primary, secondary;
            Func<int, int, string> getStr;

            // With column orientation hierarchies run along dimension 0 and tuples along dimension
            // 1; rows are the reverse.
            if (tupleArray.Orientation == Axes.Columns)
            {
                primary = 1;
                secondary = 0;
                getStr = (tup, hier) => tuples[hier, tup];
            }
            else
            {
                primary = 0;
                secondary = 1;
                getStr = (tup, hier) => tuples[tup, hier];
            }

            int startTupleIndex = tuples.GetLowerBound(primary);
            int endTupleIndex = tuples.GetUpperBound(primary);
            int startHierarchyIndex = tuples.GetLowerBound(secondary);
            int endHierarchyIndex = tuples.GetUpperBound(secondary);

            // Validate against Dimensionality.
            int hierarchiesFromTuples = tuples.GetLength(secondary);
            // Throws when the hierarchy count along the secondary dimension differs from the
            // declared dimensionality.
            if (dimensionality != null && hierarchiesFromTuples != dimensionality.Length)
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Member and Hierarchy counts do not match. Expected {0}, found {1} ({2}).",
                        hierarchiesFromTuples,
                        dimensionality.Length,
                        string.Join(", ", dimensionality)));
            }

            // Last resolved member per hierarchy, used when AggregateUp fills a later blank.
            string[] lastUniqueName = new string[endHierarchyIndex - startHierarchyIndex + 1];
            var validationMode = tupleArray.CustomSelectionItemMemberMode ?? m_Query.Report.CustomSelectionItemMemberMode;

            // If the provider supports member aliases, batch resolve them now.
            string[][] memberAliasResolved = null;
            // Batch lookup only in Default mode, with known hierarchies and provider support;
            // otherwise every entry resolves one by one.
            if (validationMode == CustomSelectionItem.MemberModes.Validate
                && dimensionality != null
                && m_Query.DataEngine.GetConnectionSupportsProp(m_Query.Report.Connection, "MEM_FROM_ALIAS"))
            {
                memberAliasResolved = ResolveMemberAliases(tupleArray.Orientation, dimensionality, tuples);
            }

            for (int tup = startTupleIndex; tup <= endTupleIndex; tup++)
            {
                // Checks for cancellation every 5 tuples, keeping large lists interruptible
                // without checking on each entry.
                if (tup % 5 == 0)
                {
                    m_Query.CheckCancelled();
                }

                var hierarchyElements = new Tuple(m_Query);
                bool include = true;
                bool actuallySpecified = false;

                for (int hierarchyIndex = startHierarchyIndex;
                     hierarchyIndex <= endHierarchyIndex;
                     hierarchyIndex++)
                {
                    // A null batch result, whether unresolved or its hierarchy returned nothing,
                    // falls back to per-member validation.
                    var uniqueName = memberAliasResolved != null ? memberAliasResolved[hierarchyIndex - startHierarchyIndex]?[tup - startTupleIndex] : null;
                    bool isblank = uniqueName == null;
                    if (isblank)
                    {
                        uniqueName = ValidateCaption(
                            validationMode,
                            dimensionality,
                            hierarchyIndex,
                            getStr(tup, hierarchyIndex),
                            out isblank);
                    }

                    // An unresolved member drops the whole tuple.
                    if (uniqueName == null)
                    {
                        include = false;
                        break;
                    }

                    if (isblank)
                    {
                        // Blank -> error
                        if (tupleArray.BlankHandling == CustomSelectionItem.BlankHandling.Error)
                        {
                            var cstr = string.Join(", ", Enumerable.Range(startHierarchyIndex, endHierarchyIndex - startHierarchyIndex + 1).Select(h => getStr(tup, h) ?? "<blank>"));
                            throw new ArgumentException(
                                string.Format(
                                    "Found blank in tuple {0} on {1} ({2}).",
                                    tup + 1,
                                    tupleArray.Orientation,
                                    cstr));
                        }
                        
                        // Blank -> aggregate
                        if (hierarchyIndex < endHierarchyIndex
                            && tupleArray.BlankHandling == CustomSelectionItem.BlankHandling.CopyPrevious)
                        {
                            var repeatMember = lastUniqueName[hierarchyIndex - startHierarchyIndex];
                            if (!repeatMember.IsNullOrEmpty())
                            {
                                uniqueName = repeatMember;
                            }
                        }
                    }
                    else
                    {
                        // Valid block?
                        lastUniqueName[hierarchyIndex - startHierarchyIndex] = uniqueName;
                    }

                    hierarchyElements.Members.Add(uniqueName);
                    // A tuple made only of blanks is dropped even if each blank resolved to a
                    // default member.
                    actuallySpecified |= !isblank;
                }

                if (include && actuallySpecified)
                {
                    // Valid -> include
                    Sets.Add(hierarchyElements);
                }
                else
                {
                    // Blank -> no aggregation -> remove
                    tupleArray.InvalidTupleIndexes.Add(tup - startTupleIndex);
                }
            }
        }

        /// <summary>
        /// Maps declared hierarchy names to resolved unique names; throws on any unknown one and
        /// returns null when none are declared.
        /// </summary>
        private string[] ValidateDimensionality(TupleArray tupleArray)
        {
            var dimensionality = tupleArray.Dimensionality?.Value;
            if (dimensionality == null)
            {
                return null;
            }

            var ret = new string[dimensionality.Length];
            for (int i = 0; i < dimensionality.Length; i++)
            {
                string fixedUp;
                if (!m_Query.TryFixRangeHierarchy(dimensionality[i], out fixedUp))
                {
                    throw new ArgumentException("Could not find hierarchy: " + dimensionality[i]);
                }

                ret[i] = fixedUp;
            }

            return ret;
        }

        /// <summary>
        /// Given custom selection tuples, batch resolve individual members (on row/column tuple axis) to arrays.
        /// </summary>
        /// <param name="axis">The axes containing the tuple.</param>
        /// <param name="dims">Dimensionality (Attribute Hierarchy unique names) on <paramref name="axis"/>.</param>
        /// <param name="tuples">The custom tuple being resolve, in the form [Dimensionality(row/col axis members), Entry(row/col axis members)] OR [Entry(row/col axis members), Dimensionality(row/col axis members)]</param>
        /// <returns>A <see langword="string[n][]"/>, where this is a transposition of tuples, in the form [Dimensionality(row/col axis members)][Entry(row/col axis members)].
        /// Any unresolved values are resolved as <see langword="null"/>.
        /// </returns>
        private string[][] ResolveMemberAliases(Axes axis, string[] dims, string[,] tuples)
        {
            var db = m_Query.DataEngine;
            var conn = m_Query.Report.Connection;

            // Hierarchies lie on dimension 0 for columns and dimension 1 for rows, matching
            // Populate.
            int di = axis == Axes.Columns ? 0 : 1;

            int from = tuples.GetLowerBound(di);
            int to = tuples.GetUpperBound(di);

            var ret = new string[to - from + 1][];
            // Indexes dims with i directly, so this assumes the array's lower bound is 0.
            for (int i = from; i <= to; i++)
            {
                var hierarchyMembers = GetHierarchyMembers(axis, tuples, i)
                    .Where(t => t != null);
                var resolved = db.GetUniqueNamesForPropertyValues(conn, dims[i], hierarchyMembers, null);

                // Hierarchies with no matches keep a null row, which Populate treats as
                // unresolved.
                if (resolved.Count > 0)
                {
                    ret[i - from] = GetLookupHierarchyMembers(axis, tuples, i, resolved);
                }
            }

            return ret;
        }

        /// <summary>
        /// Yields every entry of hierarchy idx, nulls included; callers filter them.
        /// </summary>
        private IEnumerable<string> GetHierarchyMembers(Axes axis, string[,] tupleMembers, int idx)
        {
            if (axis == Axes.Columns)
            {
                int startIdx = tupleMembers.GetLowerBound(1);
                int len = tupleMembers.GetUpperBound(1);
                for (int i = startIdx; i <= len; i++)
                {
                    yield return tupleMembers[idx, i];
                }
            }
            else
            {
                int startIdx = tupleMembers.GetLowerBound(0);
                int len = tupleMembers.GetUpperBound(0);
                for (int i = startIdx; i <= len; i++)
                {
                    yield return tupleMembers[i, idx];
                }
            }
        }

        /// <summary>
        /// Result is aligned with entry positions; unmatched or null entries stay null.
        /// </summary>
        private string[] GetLookupHierarchyMembers(Axes axis, string[,] tupleMembers, int idx, Dictionary<string, string> lookup)
        {
            string useUniqueName;
            if (axis == Axes.Columns)
            {
                int startIdx = tupleMembers.GetLowerBound(1);
                int len = tupleMembers.GetUpperBound(1);

                string[] mems = new string[len - startIdx + 1];
                for (int i = startIdx; i <= len; i++)
                {
                    var rem = tupleMembers[idx, i];
                    if (rem != null && lookup.TryGetValue(rem, out useUniqueName))
                    {
                        mems[i - startIdx] = useUniqueName;
                    }
                }

                return mems;
            }
            else
            {
                int startIdx = tupleMembers.GetLowerBound(0);
                int len = tupleMembers.GetUpperBound(0);

                string[] mems = new string[len - startIdx + 1];
                for (int i = startIdx; i <= len; i++)
                {
                    var rem = tupleMembers[i, idx];
                    if (rem != null && lookup.TryGetValue(rem, out useUniqueName))
                    {
                        mems[i - startIdx] = useUniqueName;
                    }
                }

                return mems;
            }
        }

        /// <summary>
        /// Validates a member name within custom selection, either by blank handling or by resolving it to unique name.
        /// </summary>
        /// <param name="validationMode">The mode in which <paramref name="cap"/> will be resolved to unique name.</param>
        /// <param name="dimensionality">The member dimensionality as defined by <see cref="CustomSelectionItem.Dimensionality"/>. Can be <see langword="null"/> if validation mode is <see cref="CustomSelectionItem.MemberModes.UniqueName"/></param>
        /// <param name="dimIdx">The index of current custom selection dimensionality being validated.</param>
        /// <param name="cap">The member name (as found in tupleArray.Tuples), in the form given by <paramref name="validationMode"/> that is to be resolved.</param>
        /// <param name="isBlank">Forwards wether this member will be treated as blank. 
        /// To have custom selections work with empty values, this option must be enabled.</param>
        /// <returns>The unique name this member is represented by. If <paramref name="cap"/> is blank or could not be resolved according to given parameters, <see langword="null"/> is returned.</returns>
        private string ValidateCaption(
            CustomSelectionItem.MemberModes validationMode,
            string[] dimensionality,
            int dimIdx,
            string cap,
            out bool isBlank)
        {
            // Null and empty both count as blank.
            isBlank = cap.IsNullOrEmpty();

            if (dimensionality == null)
            {
                // Without dimensionality the text is passed through unchanged as a unique name,
                // blank included.
                return cap;
            }

            if (isBlank)
            {
                // A blank resolves to the hierarchy's default member, so isBlank stays true but
                // the name is non-null.
                return GetDefaultMemberMdx(dimensionality[dimIdx]);
            }
            
            Query.ResolvedRangeMember rm;
            return (m_Query.TryFixRangeMember(dimensionality[dimIdx], cap, null, out rm, validationMode)) ? rm.resolvedText : null;
        }
    }
}
