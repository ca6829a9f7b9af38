/*
 * Walks a report's object tree and raises overridable callbacks, so a subclass can visit
 * dimensions, set functions, variables and selections by overriding only the hooks it needs.
 * FindObjects drives the walk: it picks axes, and the private GetAllDimensions iterators flatten
 * each axis, dimension collection and set function into a lazy stream of dimensions, firing
 * set-function callbacks as each one is reached. The ObjectTypes mask passed to FindObjects is
 * kept in _types, and the iterators read it while they are enumerated, so it must be stored before
 * they run. The GetSelectionItems helpers are a separate path that subclasses call themselves to
 * descend into the items of member selections.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Allows all dimensions to be iterated throughout the entire report.
    /// </summary>
    public class ReportObjectIterator
    {
        /// <summary>
        /// Bit mask choosing which callbacks FindObjects raises. All equals 7 and combines only the
        /// first three flags; SelectionItem (8) and CustomSelection (16) are not tested anywhere in
        /// this class.
        /// </summary>
        [System.Flags]
        public enum ObjectTypes
        {
            Dimension = 1,
            SetFunction = 2,
            Variables = 4,
            All = Dimension | SetFunction | Variables,
            SelectionItem = 8,
            CustomSelection = 16
        }

        /// <summary>
        /// The reportobject to search.
        /// </summary>
        protected Report _report;
        /// <summary>
        /// Mask from the last FindObjects(types, axes) call. The set-function iterators test it as
        /// they are enumerated, and the other FindObjects overloads neither set nor consult it.
        /// </summary>
        ObjectTypes _types;

        public ReportObjectIterator(Report report)
        {
            _report = report;
        }

        #region Methods to override

        /// <summary>
        ///  Handle the final 2 cases yourself.
        /// </summary>
        protected virtual void OnOtherSetFunction(SetFunction setfunc) { }
        /// <summary>
        /// Called once per FindObjects(types, axes) run, before any axis, whatever the mask.
        /// </summary>
        protected virtual void OnReport(Report rep) { }
        protected virtual void OnAxis(Axis axis) { }
        protected virtual void OnDimension(Dimension dim) { }
        /// <summary>
        /// The ranking, filter, sorting, search, subset grouping, non-empty, exists and subset
        /// hooks fire from the iterators only when the SetFunction flag is set. The object-list
        /// overload of FindObjects also calls the ranking, filter, sorting, search and subset
        /// hooks, with no mask check.
        /// </summary>
        protected virtual void OnRanking(Ranking rank) { }
        protected virtual void OnFilter(Filter filt) { }
        protected virtual void OnSorting(Sorting sort) { }
        protected virtual void OnSearch(Search search) { }
        protected virtual void OnSubsetGrouping(SubsetGrouping subsetGrouping) { }
        protected virtual void OnNonEmpty(NonEmpty nonEmpty) { }
        protected virtual void OnExists(Exists exists) { }
        protected virtual void OnSubset(Subset subset) { }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Handles Variable.
        /// </summary>
        protected virtual void OnVariable(Variable v)
        {
            // Handle case when include and comparison are variables.
            OnVariable(v.Include as IVariable);
            // Each as cast yields null when Include or Comparison is null or is not an IVariable,
            // so an override of OnVariable(IVariable) must accept null. Because of the cast, these
            // two calls bind to the IVariable overload rather than recursing into this one.
            OnVariable(v.Comparison as IVariable);
            OnVariable(v.Value);
        }

        #endregion

        /// <summary>
        /// Finds all dimensions in all axis and some in set functions.
        /// </summary>
        public void FindObjects(ObjectTypes types)
        {
            // Same as passing true, so the Unused axis is visited too.
            FindObjects(types, true);
        }

        public void FindObjects(ObjectTypes types, bool IncludeUnusedAxis)
        {
            // Keeps every axis ID when IncludeUnusedAxis is true; otherwise it drops only
            // Axes.Unused. ToArray materialises the IDs before the walk starts.
            IEnumerable<Axes> axisids = from oAxis in _report.Axes where IncludeUnusedAxis || oAxis.ID != Axes.Unused select oAxis.ID;
            FindObjects(types, axisids.ToArray());
        }

        /// <summary>
        /// Walk order is the axes in the order given, then the subcube chain, then variables. Each
        /// axis ID is looked up in _report.Axes. Dimension callbacks are gated by the mask, but
        /// every iterator is still enumerated in full, so set-function callbacks fire even when
        /// only SetFunction is requested.
        /// </summary>
        public virtual void FindObjects(ObjectTypes types, params Axes[] axes)
        {
            // Must be stored before any enumeration, because the iterators read _types lazily on
            // each MoveNext.
            _types = types;
            OnReport(_report);
            foreach (Axes axesID in axes)
            {
                Axis oAxis = _report.Axes[axesID];
                OnAxis(oAxis);
                foreach (Dimension oDim in GetAllDimensions(oAxis))
                {
                    if ((_types & ObjectTypes.Dimension) == ObjectTypes.Dimension)
                        OnDimension(oDim);
                }
            }

            // Follows NestedSubCube links until null. A report with no subcube skips this loop,
            // and each nested level contributes the dimensions of its Selections.
            for (SubCube subcube = _report.SubCube; subcube != null; subcube = subcube.NestedSubCube)
            {
                foreach (Dimension oDim in GetAllDimensions(subcube.Selections))
                {
                    if ((_types & ObjectTypes.Dimension) == ObjectTypes.Dimension)
                        OnDimension(oDim);
                }
            }

            var activevars = _report.ActiveVariables;
            // Only the active variables are gated by the Variables flag.
            if ((_types & ObjectTypes.Variables) == ObjectTypes.Variables)
                foreach (Variable oVar in activevars)
                    OnVariable(oVar);

            // MdxColonDefinitions and DefaultMemberType go to OnVariable whenever they are
            // non-null, even when the Variables flag is not set.
            if (_report.MdxColonDefinitions != null)
                OnVariable(_report.MdxColonDefinitions);

            if (_report.DefaultMemberType != null)
                OnVariable(_report.DefaultMemberType);
        }

        /// <summary>
        /// Dispatches each object to a single callback by its runtime type. It does not consult the
        /// mask and does not descend into children, and an object matching no case is ignored.
        /// </summary>
        public virtual void FindObjects(ObjectTypes types, IEnumerable<object> objects)
        {
            foreach (object o in objects)
            {
                // Case order matters: the specific set functions come before the SetFunction case,
                // so only set functions not matched above reach OnOtherSetFunction.
                switch (o)
                {
                    // Note, not supporting Axis Collections!!

                    // Axis
                    case Axis axis:
                        OnAxis(axis);
                        break;

                    case Dimension dim:
                        OnDimension(dim);
                        break;

                    case MemberSelection selection:
                        OnMemberSelection(selection);
                        break;

                    case SelectionItem item:
                        OnSelectionItem(item);
                        break;

                    case IVariable variable:
                        OnVariable(variable);
                        break;

                    case Ranking rank:
                        OnRanking(rank);
                        break;

                    case Filter filt:
                        OnFilter(filt);
                        break;

                    case Search search:
                        OnSearch(search);
                        break;
                    case Sorting sort:
                        OnSorting(sort);
                        break;
                    case Subset sub:
                        OnSubset(sub);
                        break;
                    case SetFunction setfunc:
                        OnOtherSetFunction(setfunc);
                        break;
                }
            }
        }

        /// <summary>
        /// Find all members in the given dimension collection.
        /// </summary>
        /// <param name="dims">A dimension collection to search.</param>
        public void FindObjects(DimensionCollection dims)
        {
            // Shallow walk that calls OnDimension for each top-level dimension only. It ignores
            // the mask and any dimensions nested in set functions.
            foreach (Dimension oDim in dims)
                OnDimension(oDim);
        }

        #region Private Methods

        #region Iterators

        /// <summary>
        /// Finds all dimensions within an axis, including in set functions.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(Axis axis)
        {
            // Yields the axis dimensions first, then those found in the axis set functions, then
            // those in NonEmptySlice.
            foreach (Dimension dim in GetAllDimensions(axis.Dimensions))
                yield return dim;

            foreach (Dimension dim in GetAllDimensions(axis.SetFunctions))
                yield return dim;

            // Return NonEmptySlice as these can contain dimensions.
            foreach (Dimension dim in GetAllDimensions(axis.NonEmptySlice))
                yield return dim;
        }

        /// <summary>
        /// Finds all dimensions within a dimension collection, including in set functions.
        /// </summary>
        /// <returns>All dimensions within a dimension collection, including in set functions.</returns>
        private IEnumerable<Dimension> GetAllDimensions(DimensionCollection oDims)
        {
            // Early exit for an empty collection.
            if (oDims.Count == 0)
                yield break;

            foreach (Dimension oDim in oDims)
            {
                foreach (Dimension dim in GetAllDimensions(oDim))
                    yield return dim;
            }
        }

        /// <summary>
        /// Order per dimension: for each member set, first the dimensions inside its set functions,
        /// then the value and aggregate dimension selections of aggregate parts of micro chart
        /// members. After that comes the dimension itself, then the dimensions inside its own set
        /// functions. For example, a dimension D with a member-set ranking whose slice holds S and
        /// a dimension-level filter with left dimension L yields S, D, L.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(Dimension oDim)
        {
            foreach (MemberSet membSet in oDim.MemberSets)
            {
                foreach (Dimension dim in GetAllDimensions(membSet.SetFunctions))
                    yield return dim;

                foreach (MemberSelection sel in membSet.MemberSelections)
                {
                    if (sel.Item is MicroChartMember member)
                    {
                        foreach (var memberPart in member.Parts)
                        {
                            if (memberPart.Type == CustomMembers.DynamicallyTypedMember.Types.Aggregate)
                            {
                                // Null selections are skipped. Non-null ones are yielded as they
                                // are, without expanding their own set functions.
                                if (memberPart.Aggregate.ValueDimensionSelection != null)
                                    yield return memberPart.Aggregate.ValueDimensionSelection;

                                if (memberPart.Aggregate.AggregateDimensionSelection != null)
                                    yield return memberPart.Aggregate.AggregateDimensionSelection;
                            }
                        }
                    }
                }
            }

            yield return oDim;

            foreach (Dimension dim in GetAllDimensions(oDim.SetFunctions))
                yield return dim;
        }

        private IEnumerable<Dimension> GetAllDimensions(SetFunctionCollection sets)
        {
            if (sets.Count == 0)
                yield break;

            foreach (SetFunction setfunc in sets)
            {
                // Each set function is routed to its typed iterator. Types not listed here get
                // OnOtherSetFunction at once, without a mask check.
                if (setfunc is Ranking rank)
                {
                    foreach (Dimension dim in GetAllDimensions(rank))
                        yield return dim;
                }
                else if (setfunc is Filter filt)
                {
                    foreach (Dimension dim in GetAllDimensions(filt))
                        yield return dim;
                }
                else if (setfunc is Sorting sort)
                {
                    foreach (Dimension dim in GetAllDimensions(sort))
                        yield return dim;
                }
                else if (setfunc is Search search)
                {
                    foreach (Dimension dim in GetAllDimensions(search))
                        yield return dim;
                }
                else if (setfunc is SubsetGrouping grouping)
                {
                    foreach (Dimension dim in GetAllDimensions(grouping))
                        yield return dim;
                }
                else if (setfunc is SetSliceFunction setSliceFunction)
                {
                    foreach (Dimension dim in GetAllDimensions(setSliceFunction))
                        yield return dim;
                }
                else if (setfunc is Subset subset)
                {
                    foreach (Dimension dim in GetAllDimensions(subset))
                        yield return dim;
                }
                else
                {
                    OnOtherSetFunction(setfunc); // handle final 2 cases yourself.
                }

                // Nested set functions are walked after the set function's own dimensions, for
                // every type including the unlisted ones.
                foreach (Dimension dim in GetAllDimensions(setfunc.SetFunctions))
                    yield return dim;
            }
        }

        /// <summary>
        /// Raises the callback first, then walks only the branch selected by Type. Ranking and
        /// Filter go through their iterators, which also raise OnRanking or OnFilter; Custom yields
        /// CustomSelections as a dimension; any other type yields nothing.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(SubsetGrouping subsetGrouping)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnSubsetGrouping(subsetGrouping);

            switch (subsetGrouping.Type)
            {
                case SubsetGrouping.SubsetGroupingTypes.Ranking:
                    foreach (Dimension dim in GetAllDimensions(subsetGrouping.Ranking))
                        yield return dim;
                    break;

                case SubsetGrouping.SubsetGroupingTypes.Filter:
                    foreach (Dimension dim in GetAllDimensions(subsetGrouping.Filter))
                        yield return dim;
                    break;

                case SubsetGrouping.SubsetGroupingTypes.Custom:
                    yield return subsetGrouping.CustomSelections;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each typed iterator raises its callback at the moment it is enumerated, so these
        /// callbacks interleave with OnDimension calls for dimensions yielded earlier.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(Ranking ranking)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnRanking(ranking);

            foreach (Dimension dim in GetAllDimensions(ranking.Slice))
                yield return dim;
        }

        private IEnumerable<Dimension> GetAllDimensions(Filter filter)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnFilter(filter);

            // Left dimensions are yielded before right ones.
            foreach (Dimension dim in GetAllDimensions(filter.LeftDimensions))
                yield return dim;

            foreach (Dimension dim in GetAllDimensions(filter.RightDimensions))
                yield return dim;
        }

        private IEnumerable<Dimension> GetAllDimensions(Sorting sorting)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnSorting(sorting);

            foreach (Dimension dim in GetAllDimensions(sorting.Slice))
                yield return dim;
        }

        /// <summary>
        /// A search contributes its callback but no dimensions.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(Search search)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnSearch(search);

            yield break;
        }

        private IEnumerable<Dimension> GetAllDimensions(SetSliceFunction func)
        {
            // Only NonEmpty and Exists have callbacks. Any other SetSliceFunction still has its
            // Slice walked but raises nothing.
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
            {
                if (func is NonEmpty nonEmpty)
                    OnNonEmpty(nonEmpty);
                else if (func is Exists exists)
                    OnExists(exists);
            }

            foreach (Dimension dim in GetAllDimensions(func.Slice))
                yield return dim;
        }

        /// <summary>
        /// Like a search, a subset yields no dimensions.
        /// </summary>
        private IEnumerable<Dimension> GetAllDimensions(Subset func)
        {
            if ((_types & ObjectTypes.SetFunction) == ObjectTypes.SetFunction)
                OnSubset(func);

            yield break;
        }

        #endregion

        /// <summary>
        /// Rediscover objects
        /// </summary>
        /// <param name="sets">A collection of sets to search.</param>
        protected void GetSelectionItems(MemberSetCollection sets)
        {
            // The non-generic overloads pass the base types, so no item or variable is filtered
            // out.
            GetSelectionItems<SelectionItem, IVariable>(sets);
        }

        protected void GetSelectionItems<TSelectionItem, TVariable>(MemberSetCollection sets) where TSelectionItem : SelectionItem where TVariable : IVariable
        {
            foreach (MemberSet set in sets)
            {
                GetSelectionItems<TSelectionItem, TVariable>(set.MemberSelections);
            }
        }

        /// <summary>
        /// Rediscover objects, for a collection of selections.
        /// </summary>
        /// <param name="selections">A collection of selections to search.</param>
        protected void GetSelectionItems(MemberSelectionCollection selections)
        {
            GetSelectionItems<SelectionItem, IVariable>(selections);
        }

        /// <summary>
        /// For each selection, OnMemberSelection runs first; the first matching Item type then
        /// decides what else is raised. TSelectionItem and TVariable filter only the custom, MDX
        /// string, between, tuple set and rank branches, while micro chart and table filter
        /// variables are always passed on.
        /// </summary>
        protected void GetSelectionItems<TSelectionItem, TVariable>(MemberSelectionCollection selections) where TSelectionItem : SelectionItem where TVariable : IVariable
        {
            foreach (MemberSelection oSel in selections)
            {
                OnMemberSelection(oSel);
                // A custom selection whose item is not a TSelectionItem falls through to the type
                // tests below instead of stopping here.
                if (oSel.IsCustom && oSel.Item is TSelectionItem)
                {
                    // Custom
                    OnSelectionItem(oSel.Item);
                }
                else if (oSel.Item is MdxStringSelectionItem mdx)
                {
                    // Mdx
                    if (mdx.MdxVariable is TVariable mdxvar)
                        OnVariable(mdxvar);
                }
                else if (oSel.Item is BetweenSelectionItem between)
                {
                    if (between.FromItem is TSelectionItem fromItem)
                        OnSelectionItem(fromItem);
                    if (between.ToItem is TSelectionItem toItem)
                        OnSelectionItem(toItem);
                }
                else if (oSel.Item is TupleSet tupsetitem)
                {
                    foreach (Tuple t in tupsetitem)
                    {
                        foreach (SelectionItem item in t.Selections)
                        {
                            if (item is TSelectionItem)
                                OnSelectionItem(item);
                        }
                    }
                }
                else if (oSel.Item is TupleArray array)
                {
                    IVariable dim = array.Dimensionality;
                    // Dimensionality and Tuples are each skipped when null.
                    if (dim != null)
                        OnVariable(dim);
                    IVariable tups = array.Tuples;
                    if (tups != null)
                        OnVariable(tups);
                }
                else if (oSel.Item is RankCalculatedMember rank)
                {
                    // Only the items of the RankBy tuple are visited, filtered by TSelectionItem.
                    GetSelectionItems<TSelectionItem>(rank.RankBy);
                }
                else if (oSel.Item is MicroChartMember micro)
                {
                    foreach (var v in micro.ParameterVariables)
                        OnVariable(v);
                }
                else if (oSel.Item is TableFilterSelectionItem tableFilterSelectionItem)
                {
                    // These four variables and every ColumnFilters value go to OnVariable without
                    // a null test.
                    OnVariable(tableFilterSelectionItem.DataTable);
                    OnVariable(tableFilterSelectionItem.MemberColumnName);
                    OnVariable(tableFilterSelectionItem.OutputColumnName);
                    OnVariable(tableFilterSelectionItem.SortAlphabetically);
                    foreach (var filters in tableFilterSelectionItem.ColumnFilters.Values)
                    {
                        OnVariable(filters);
                    }
                }
            }
        }

        /// <summary>
        /// Rediscover objects, with the specified tuple.
        /// </summary>
        /// <param name="tup">The tuple to search.</param>
        protected void GetSelectionItems<TSelectionItem>(Tuple tup) where TSelectionItem : SelectionItem
        {
            // Visits only the tuple items that are TSelectionItem instances.
            foreach (SelectionItem item in tup.Selections)
            {
                if (item is TSelectionItem)
                    OnSelectionItem(item);
            }
        }
        #endregion


        /// <summary>
        /// Default no-op hooks shared by FindObjects and the GetSelectionItems helpers.
        /// </summary>
        protected virtual void OnMemberSelection(MemberSelection sel) { }
        protected virtual void OnSelectionItem(SelectionItem item) { }
        protected virtual void OnVariable(IVariable v) { }

    }
}
