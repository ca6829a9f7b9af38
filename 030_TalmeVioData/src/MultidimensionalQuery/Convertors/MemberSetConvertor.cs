/*
 * Resolves a report member set into concrete members of one hierarchy for a multidimensional
 * query. The constructor takes the hierarchy from the enclosing Dimension and gets that
 * hierarchy's member lookup and navigator from the shared parent convertor.
 * ResolveSelectionsWithoutData converts every member selection and applies the before-data set
 * functions, storing the result that MembersForQuery and GetMembers read; GetMembers then applies
 * the after-data set functions. Convert dispatches on the selection item's type, and several
 * branches register calculated members, session sets or native filters on the parent convertor as
 * a side effect, while named sets and table filters recurse back into Convert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery.CalculationResolvers;
using TalmeVio.Data.ReportDefinition;
using Newtonsoft.Json.Linq;
using TalmeVio.Collections;
using TalmeVio.Resources;
using TalmeVio.Serialization;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
  // Member sets create members

  internal class MemberSetConvertor<TMember, TKey> : ConvertorBase<TMember, TKey>
    where TMember : IMember<TKey> 
    where TKey : IEquatable<TKey>
  {
    /// <summary>
    /// Unique name of the closest Dimension, used as the hierarchy for key parsing, default-member
    /// lookups and building member unique names.
    /// </summary>
    readonly string _hierarchy;
    private readonly HierarchyMembers<TMember, TKey> _hierarchyMembers;
    readonly HierarchyMembersNavigator<TMember, TKey> _hierarchyMemberNav;

    /// <summary>
    /// Stays null until ResolveSelectionsWithoutData runs.
    /// </summary>
    IEnumerable<TMember> _membersBeforeData;

    internal MemberSet MemberSet { get; private set; }

    internal MemberSetFunctionConvertor<TMember,TKey> SetFunctions { get; private set; }

    public MemberSetConvertor(ReportToTupleQueryConvertor<TMember,TKey> convertor, MemberSet set) :base(convertor)
    {
      MemberSet = set;

      var dim = MemberSet.Closest<Dimension>();
      _hierarchy = dim.UniqueName;
      SetFunctions = new MemberSetFunctionConvertor<TMember,TKey>(_convertor, dim, MemberSet.SetFunctions);

      _hierarchyMembers = _convertor.GetHierarchyMembers(_hierarchy);
      // RelatedAxis reads MemberSet, so MemberSet has to be assigned before this call; calculated
      // members are included in navigation unless the related axis excludes them.
      _hierarchyMemberNav = _convertor.GetHierarchyMemberNavigator(_hierarchy, !RelatedAxis.ExcludeCalcMembers);

      AttachChildren();
    }

    void AttachChildren()
    {

    }

    internal bool CanResolveWithoutData
    {
      get
      {
        var functionsAndCount = SetFunctions.CanResolveSetFunctionWithoutData();
        return functionsAndCount;
      }
    }

    /// <summary>
    /// A set that sits under no Axis is treated as belonging to the report's columns axis.
    /// </summary>
    Axis RelatedAxis => MemberSet.Closest<Axis>() ?? Report.Axes[Axes.Columns];

    #region Membersfor query

    public IEnumerable<TMember> MembersForQuery => _membersBeforeData;

    public void ResolveSelectionsWithoutData()
    {
      var all = new List<TMember>();

      // Results of all selections are concatenated in selection order, and a member picked by two
      // selections appears twice at this point.
      foreach (var ms in MemberSet.MemberSelections)
        all.AddRange(Convert(ms));

      _membersBeforeData = SetFunctions.ApplySetFunctionsBeforeData(all);
    }

    public IEnumerable<TMember> GetMembers(TMember[] outer, IEnumerable<TMember> members = null)
    {
      // Passing members overrides the stored pre-data list; outer is handed to the after-data set
      // functions.
      var mems = members ?? _membersBeforeData;
      mems = SetFunctions.ApplySetFunctionsAfterData(mems, outer);
      return mems;
    }

    IEnumerable<TMember> Convert(MemberSelection selection)
    {
      string cap;
      TKey key;

      if (selection.Item is Member)
      {
        cap = selection.Item.UniqueName;        

        // A Member item is turned into a key from its unique name, and the selection type then
        // decides which members around that key are returned.
        key = GetKeyFromUniqueName(_hierarchy, cap);

        return GetMembersForSelection(selection, key);
      }

      if (selection.Item is Level lvl)
      {
        // Takes every member at the level across the whole hierarchy (default parent), then
        // aggregates them or expands each one by the selection type.
        IEnumerable<TMember> lvlmems = _hierarchyMemberNav.GetMembersAtLevel(lvl.Number, default(TMember));
        return GetMembersOrAggregateForSelection(selection, lvlmems);
      }

      if (selection.Item is TableFilterSelectionItem tf)
      {
        // Each table filter selection becomes a new MemberSelection with the same type and offset
        // and is converted recursively; Offset must have a value here.
        return from s in tf.GetSelections()
               select new MemberSelection(s, selection.SelectionType, selection.Offset.Value)
               into sel
               from mbr in Convert(sel)
               select mbr;
      }

      if (selection.Item is CustomSelectionItem csi)
      {
        IList<string> members = csi.GetMembers();

        //Sometimes, there will be no selection in a custom selection, but we still want to use a member.
        //This may break some stuff, hence the setting.
        if (members.Count == 0 && Report.UseDefaultMemberForEmptySelections)
        {
          // The default member is appended to the list returned by csi.GetMembers, and only when
          // the hierarchy reports one.
          string hierDefMem = Accessor.GetHierProp(Connection, _hierarchy, "DEFAULT_MEMBER");
          if (hierDefMem != null)
            members.Add(hierDefMem);
        }

        //allow null for columns and rows otherwise we will create invalid queries for e.g. filters.
        bool canUseNoSelections = Axis.QueryAxes.Contains(RelatedAxis.ID);

        // Each caption can yield zero, one or many members, depending on which form
        // GetMembersFromCaption recognises.
        var selMembers = from caption in members
                         from mem in GetMembersFromCaption(caption, csi, _hierarchyMembers, canUseNoSelections)
                         select mem;

        return GetMembersOrAggregateForSelection(selection, selMembers);
      }

      if (selection.Item is DefaultMember)
      {
        string mem = Accessor.GetDefaultMember(Connection, _hierarchy, _convertor.Report.DefaultMemberType?.Value);

        if (mem == null)
          throw new ArgumentException($"Picked default member for {_hierarchy} which has no default member.");

        key = GetKeyFromUniqueName(_hierarchy, mem);

        // If the default member's key is not in the lookup, the selection yields nothing instead
        // of throwing.
        if (_hierarchyMembers.memberLookupByKey.ContainsKey(key))
          return GetMembersForSelection(selection, key);

        return Enumerable.Empty<TMember>();
      }

      if (selection.Item is HierarchyMembers)
      {
        // Returns every member of the hierarchy and ignores the selection type.
        return _hierarchyMemberNav.GetAllMembers();
      }

      if (selection.Item is BetweenSelectionItem btwn)
      {
        return GetBetweenMembers(btwn);
      }

      if (selection.Item is CurrentMember)
      {
        return Enumerable.Empty<TMember>();
      }

      if (selection.Item is NamedSet ns)
      {
        IEnumerable<TMember> ns2;
        // A session set with the same unique name takes precedence over the named set's stored
        // selections.
        if (_convertor.SessionCalculations.TryGetValue(ns.UniqueName, out ISessionCalculation ss) &&
            ss is SessionSet calcSet)
        {
          ns2 = GetSet(calcSet);
        }
        else
        {
          ns2 = (from selns in _convertor.GetMemberSelections(ns)
                 from a in Convert(selns)
                 select a);
        }

        return GetMembersOrAggregateForSelection(selection, ns2);
      }

      if (selection.Item is TabularAggregateMeasure tam)
      {
        var mem = _convertor.CreateCalculatedMember(tam.Caption);

        _convertor.RegisterNativeCalculatedMember(mem, tam);

        return new TMember[] { mem };
      }

      if (selection.Item is ServerCalculatedMember scm)
      {
        var mem = _convertor.CreateCalculatedMember(scm.Caption);

        // DAX members are registered natively; all others are registered with their MDX and solve
        // order.
        if (scm.QueryType == QueryTypes.Dax)
          _convertor.RegisterNativeCalculatedMember(mem, scm);
        else
          _convertor.RegisterCalculatedMember(mem, scm.Mdx, scm.UniqueName, scm.SolveOrder);

        return new TMember[] { mem };
      }

      if (selection.Item is CalculatedMember cm)
      {
        // Fills in missing names on aggregate members before their command text is generated.
        FixCalculatedMember(cm);

        string mdx = Accessor.GetCommandText(Connection, cm);

        TMember mem = _convertor.CreateCalculatedMember(cm.Caption);

        _convertor.RegisterCalculatedMember(mem, mdx, cm.UniqueName);

        return new TMember[] { mem };
      }

      if (selection.Item is MemberSetSelectionItem<TKey> tmsi)
      {
        // Each key is expanded by the selection type and the results are concatenated.
        return from k in tmsi.Keys
               from tm in GetMembersForSelection(selection, k)
               select tm;
      }

      if (selection.Item is MdxSelectionItem mdxsi)
      {
        cap = mdxsi.Mdx;
        // The MDX text is first tried as a server named set; otherwise it must parse to a member
        // of this same hierarchy.
        if (_convertor.IsServerNamedSet(_hierarchy, cap,out var nsUniqueName))
        {
          //OK so its a server nameset. .:.  convert it
          var set = new NamedSet(nsUniqueName);

          return from ss in _convertor.GetMemberSelections(set)
            from tm in Convert(ss)
            select tm;
        }

        (var tmpHier, var tmpMem) = _convertor.GetMemberInfoFromUserUniqueName(cap);
        if (tmpHier != this._hierarchy)
          throw new ArgumentException($"Could not get member for {cap}.");

        return GetMembersForSelection(selection, tmpMem.Key);
      }

      throw new NotImplementedException($"Can not use selection type {selection.Item.GetType()}");
    }

    /// <summary>
    /// Maps an MDX member wrapper to a hierarchy and member pair; current and unsupported wrappers
    /// give a null hierarchy and a default member.
    /// </summary>
    internal (string hierarchy, TMember member) Convert(MdxMemberBase<TMember,TKey> mem)
    {
      switch (mem)
      {
        case MdxMemberFromMember<TMember,TKey> fm:
          return (fm.Hierarchy, fm.Member);

        case MdxMemberFromMdx<TMember,TKey> mm:
          return _convertor.GetMemberInfoFromUserUniqueName(mm.UniqueName);

        case DefaultMember<TMember,TKey> _:
          // FirstOrDefault gives a default member when the hierarchy's default member is not in
          // the lookup.
          var tval = Convert(new MemberSelection(new Data.ReportDefinition.DefaultMember(), MemberSelectionType.Member, 0)).FirstOrDefault();
          //Should only use the default member if our first convert gets a value back. otherwise we have no members.
          return (_hierarchy, tval);

        case CurrentMember<TMember,TKey> _:
          return (null, default(TMember));

        default:
          Logger.Warning("MdxMemberBase type not supported: " + mem.GetType().Name);
          return (null, default(TMember));
      }
    }

    void FixCalculatedMember(CalculatedMember calc)
    {
      // Only aggregate members are changed: an empty dimension name becomes this hierarchy, an
      // empty unique name is built from the caption, and each selection with an empty unique name
      // is looked up by caption.
      if (calc is AggregateMember agg)
      {
        if (agg.Dimension.UniqueName.IsNullOrEmpty())
          agg.Dimension.UniqueName = _hierarchy;

        if (agg.UniqueName.IsNullOrEmpty())
          agg.UniqueName = Accessor.FixMemberName(agg.Caption, agg.Dimension.UniqueName);

        foreach (var sel in agg.Dimension.MemberSelections)
        {
          if (!sel.Item.UniqueName.IsNullOrEmpty())
            continue;

          var mem = GetMemberFromCaption(_hierarchy, sel.Item.Caption,
            Report.CustomSelectionItemMemberMode, _hierarchyMembers, false);

          // A caption that matches no member leaves that selection's unique name empty.
          if (!_convertor.IsNull(mem))
            sel.Item.UniqueName = _convertor.GetUniqueNameFromMember(_hierarchy, mem);
        }
      }
    }

    /// <summary>
    /// Lazy iterator, so the checks below throw only when it is enumerated. It walks the level in
    /// order: with members A, B, C, D and From B, To C it yields B, C and stops. A missing From
    /// starts at the first member and a missing To runs to the end; if To comes before From, the
    /// walk stops at To before emitting anything.
    /// </summary>
    IEnumerable<TMember> GetBetweenMembers(BetweenSelectionItem btwn)
    {
      var from = ResolveFirstMember(btwn.FromItem);
      var to = ResolveFirstMember(btwn.ToItem);

      if (_convertor.IsNull(from) && _convertor.IsNull(to))
        throw new DataException("Must specify From or To in a Between");

      if (!_convertor.IsNull(from) && !_convertor.IsNull(to) &&
        from.LevelNumber != to.LevelNumber)
        throw new DataException("From and To in a Between must be at same level");

      // The level comes from whichever bound is present; both present must share a level.
      var forLevelNum = _convertor.IsNull(from) ? to.LevelNumber : from.LevelNumber;

      var lvlMembers = _hierarchyMemberNav.GetMembersAtLevel(forLevelNum, default(TMember));

      bool emit = _convertor.IsNull(from);
      bool hasTo = !_convertor.IsNull(to);
      foreach (var mem in lvlMembers)
      {
        if (!emit && mem.Key.Equals(from.Key))
          emit = true;

        if (emit)
          yield return mem;

        if (hasTo && mem.Key.Equals(to.Key))
          break;
      }
    }

    /// <summary>
    /// An aggregate selection becomes one calculated member whose MDX is Aggregate({u1,u2,...})
    /// over the members' unique names, captioned with the item's caption or the localized word for
    /// aggregate.
    /// </summary>
    IEnumerable<TMember> GetMembersOrAggregateForSelection(MemberSelection selection, IEnumerable<TMember> members)
    {
      if (selection.SelectionType == MemberSelectionType.Aggregate)
      {
        var mem = _convertor.CreateCalculatedMember(selection.Item.Caption ?? TextResources.GetString("Aggregate", _convertor.Accessor.LangID));
        var mdx = (from m in members
                   select _convertor.GetUniqueNameFromMember(_hierarchy, m)).Join(",", "Aggregate({", "})");
        _convertor.RegisterCalculatedMember(mem, mdx);
        return new TMember[] { mem };
      }

      // Otherwise each member is expanded by the selection type through its key; Level items with
      // SameLevel become Member in GetMembersForSelection, so level members come back as
      // themselves.
      return from mem in members
             from tm in GetMembersForSelection(selection, mem.Key)
             select tm;
    }

    IEnumerable<TMember> GetMembersForSelection(MemberSelection selection, TKey key)
    {
      // Only a KeyNotFoundException raised before this method returns is turned into a
      // MetadataException; navigator sequences enumerated later are outside this try.
      try
      {
        // Change SameLevel to Member on Level selection
        var selectionType = selection.SelectionType;
        // A level has already produced all its members, so SameLevel on a Level item is narrowed
        // to the members themselves.
        if (selection.Item is Level && selectionType == MemberSelectionType.SameLevel)
          selectionType = MemberSelectionType.Member;

        // A calculation has no position in the hierarchy, so it can only be selected as itself.
        if (_convertor.IsCalculation(key, out TMember calc))
        {
          switch (selectionType)
          {
            case MemberSelectionType.Member:
              return new[] { calc };
            default:
              throw new InvalidOperationException(
                $"Cannot select {selectionType} of a calculation.");
          }
        }

        switch (selectionType)
        {
          // Members

          case MemberSelectionType.Member:
            // A selected All member returns its children.
            if (_hierarchyMembers.IsAllKey(key))
              goto case MemberSelectionType.Children;

            var mem = _hierarchyMembers.memberLookupByKey[key];

            return new[] { mem };

          case MemberSelectionType.Children:
            return this._hierarchyMemberNav.GetChildren(key);

          case MemberSelectionType.Ancestors:
            return this._hierarchyMemberNav.GetAncestors(key);

          case MemberSelectionType.Descendants:
            return this._hierarchyMemberNav.GetDescendants(key);

          case MemberSelectionType.DescendantsAt:
            return this._hierarchyMemberNav.GetMembersAtLevel(key, selection.Offset.Value);

          case MemberSelectionType.DescendantsBetween:
            return this._hierarchyMemberNav.GetMembersBewteenLevels(key, selection.Offset.Value, selection.Offset2.Value);

          case MemberSelectionType.LowestDescendants:
            return this._hierarchyMemberNav.GetLeafMembers(key);

          case MemberSelectionType.FirstChild:
            var fc = this._hierarchyMemberNav.GetChildren(key);
            // The null check means a key without children yields an empty sequence.
            return fc == null ? Enumerable.Empty<TMember>() : fc.Take(1);

          case MemberSelectionType.LastChild:
            var lc = this._hierarchyMemberNav.GetChildren(key);
            return lc == null ? Enumerable.Empty<TMember>() : lc.TakeLast(1);

          case MemberSelectionType.FirstSibling:
            var siblingsFirst = this._hierarchyMemberNav.GetSiblings(key);
            return siblingsFirst.Take(1);

          case MemberSelectionType.LastSibling:
            var siblingsLast = this._hierarchyMemberNav.GetSiblings(key);
            return siblingsLast.TakeLast(1);

          case MemberSelectionType.Siblings:
            return this._hierarchyMemberNav.GetSiblings(key);

          // The start member is included: with level members A, B, C, D, E, start B and offset 2,
          // the index is 1, so Skip(1).Take(3) gives B, C, D.
          case MemberSelectionType.NextX:
            var nextFrom = _hierarchyMembers.memberLookupByKey[key];
            var nextMembers = this._hierarchyMemberNav.GetMembersAtLevel(nextFrom.LevelNumber, default(TMember)).ToList();
            var nextIndex = nextMembers.IndexOf(nextFrom);
            return nextMembers.Skip(nextIndex).Take(selection.Offset.Value + 1);

          case MemberSelectionType.PrevX:
            var prevFrom = _hierarchyMembers.memberLookupByKey[key];
            var prevMembers = this._hierarchyMemberNav.GetMembersAtLevel(prevFrom.LevelNumber, default(TMember)).ToList();
            var prevIndex = prevMembers.IndexOf(prevFrom);

            // Clamped at the level start: from D (index 3) with offset 5, prevFirst is max(0, -2)
            // = 0 and prevCount is 4, giving A, B, C, D.
            var prevFirst = Math.Max(0, prevIndex - selection.Offset.Value);
            var prevCount = prevIndex - prevFirst + 1;
            return prevMembers.Skip(prevFirst).Take(prevCount);

          case MemberSelectionType.Parent:
            var currentMember = _hierarchyMembers.memberLookupByKey[key];
            return currentMember.Parent == null ? Enumerable.Empty<TMember>() : new[] { (TMember)currentMember.Parent };

          case MemberSelectionType.SameLevel:
            var sameLevelFrom = _hierarchyMembers.memberLookupByKey[key];
            return this._hierarchyMemberNav.GetMembersAtLevel(sameLevelFrom.LevelNumber, default(TMember));

          case MemberSelectionType.LowestDescendantAncestorAtDistance:
            // An offset of zero or less gives the leaves themselves.
            if (selection.Offset.Value <= 0)
              goto case MemberSelectionType.LowestDescendants;

            var leafMembers = _hierarchyMemberNav.GetLeafMembers(key);

            // Leaves with fewer than Offset ancestors reach null and drop out; leaves sharing the
            // same ancestor are collapsed by the member comparer.
            var distinctAncestors = from leaf in leafMembers
                                    select NthAncestor(leaf, selection.Offset.Value) into ancestor
                                    where !_convertor.IsNull(ancestor) // null for root
                                    select ancestor;

            return distinctAncestors.Distinct(_convertor.MemberEqualityComparer);
        }

        throw new NotImplementedException($"{selectionType} is not available for type {selection.Item?.GetType()?.FullName}.");
      }
      catch (KeyNotFoundException ex)
      {
        throw new MetadataException($"Could not find {selection.Item.UniqueName}, key {key}.", ex);
      }
    }

    /// <summary>
    /// Walks Parent ancestorNo times and stops early at a null parent; ancestorNo 0 returns the
    /// member itself.
    /// </summary>
    private TMember NthAncestor(TMember member, int ancestorNo)
    {
      var ancestor = member;
      for (var i = 0; i < ancestorNo; i++)
      {
        ancestor = (TMember)ancestor.Parent;
        if (_convertor.IsNull(ancestor))
          break;
      }
      return ancestor;
    }


    /// <summary>
    /// A missing bound yields a default member; otherwise the item is converted as a plain Member
    /// selection and its first result is used.
    /// </summary>
    private TMember ResolveFirstMember(SelectionItem item)
    {
      if (item == null)
        return default(TMember);
      var sel = new MemberSelection(item, MemberSelectionType.Member, 0);
      return Convert(sel).FirstOrDefault();
    }

    /// <summary>
    /// Takes the first member of each tuple of the session set, converts it to a hierarchy member
    /// and drops members that resolve to null.
    /// </summary>
    IEnumerable<TMember> GetSet(SessionSet calcSet) =>
      from tup in _convertor.GetSet(calcSet)
      select tup.First() into m
      let pair = Convert(m)
      select pair.member into x
      where !_convertor.IsNull(x)
      select x;

    /// <summary>
    /// A caption is tried in order as a server named set, an MDX colon set, a DAX colon filter
    /// (outside the measures dimension) and finally a member caption.
    /// </summary>
    private IEnumerable<TMember> GetMembersFromCaption(string cap,CustomSelectionItem csi, HierarchyMembers<TMember, TKey> @this, bool canUseNoSelections)
    {
      if (_convertor.IsServerNamedSet(_hierarchy, cap, out var nsUniqueName))
      {
        //OK so its a server nameset. .:.  convert it
        var set = new NamedSet(nsUniqueName);

        return from ss in _convertor.GetMemberSelections(set)
               from tm in Convert(ss)
               select tm;
      }

      if (Mdx.MdxParser.IsMdxColonSet(cap, out var expression, out var colonCaption))
      {
        // A colon set with a caption is registered in the session calculations under its cubeless
        // name; without a caption it gets a random GUID caption and is not registered.
        var calconlyset = !colonCaption.IsNullOrEmpty();
        var tmpset = new SessionSet
        {
          Caption = calconlyset ? colonCaption : Guid.NewGuid().ToString(),
          Expression = expression,
        };

        if (calconlyset)
          _convertor.SessionCalculations[tmpset.GetCubelessCalculatedUniqueName()] = tmpset;

        return GetSet(tmpset);
      }

      if (_hierarchy != _convertor.Report.MeasuresDimension.UniqueName && Accessor.IsDaxColonFilter(cap, out var daxCaption, out var daxExpression))
      {
        var parsedDax = new ServerCalculatedMember
        {
          QueryType = QueryTypes.Dax,
          Caption = daxCaption,
          Mdx = daxExpression,
        };        
        // The DAX filter is registered on the parent convertor and contributes no members to this
        // set.
        _convertor.RegisterNativeFilter(parsedDax);

        return Enumerable.Empty<TMember>();
      }

      try
      {
        var mem = GetMemberFromCaption(_hierarchy, cap,
          Report.CustomSelectionItemMemberMode, @this, canUseNoSelections);

        // A caption that resolves to a null member yields an empty list.
        return _convertor.IsNull(mem) ? new List<TMember>() : new[] { mem };
      }
      catch (MetadataException)
      {
        // An unknown member either stops the conversion or is skipped, depending on the report's
        // WarnOnInvalidMembers setting.
        if (_convertor.Report.WarnOnInvalidMembers)
          throw;

        return Enumerable.Empty<TMember>();
      }
    }

    #endregion

  }

}
