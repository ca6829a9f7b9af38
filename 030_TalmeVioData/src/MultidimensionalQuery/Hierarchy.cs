/*
 * Holds a hierarchy's members with lookups by key, name and caption, and navigates them. A
 * navigator answers level, leaf, descendant, sibling, child and ancestor queries through one
 * recursive depth-first walk over members and their children. A subclass adds calculated members,
 * at the top level or under a given parent, by overriding the top-level list and the child lookup
 * the walk uses, so every walk-based query sees them. Most key-based overloads resolve the key to
 * a member first, and a key the hierarchy reports as its All key stands for the whole hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery
{

    public class HierarchyMembers<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        /// <summary>
        /// Top-level members; deeper members are reached through each member's Children.
        /// </summary>
        public IReadOnlyList<TMember> members;
        public IDictionary<TKey, TMember> memberLookupByKey;
        public IDictionary<string, TMember> memberLookupByName;
        public IDictionary<string, TMember> memberLookupByCaption;
        public int maxDepth;

        /// <summary>
        /// Captions are tried before names, so a text that matches one member's caption and another
        /// member's name resolves to the caption match.
        /// </summary>
        public virtual bool TryGetValue(string inputText, out TMember info)
            => memberLookupByCaption.TryGetValue(inputText, out info) || memberLookupByName.TryGetValue(inputText, out info);

        /// <summary>
        /// The base hierarchy has no All key; derived classes can recognise one, and the key
        /// overloads that check it then treat it as the whole hierarchy.
        /// </summary>
        public virtual bool IsAllKey(TKey key) => false;
    }

    public class HierarchyMembersNavigator<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        public HierarchyMembersNavigator(HierarchyMembers<TMember, TKey> hierMems) => _hierMems = hierMems;

        protected virtual IReadOnlyList<TMember> members => _hierMems.members;
        protected IDictionary<TKey, TMember> memberLookupByKey => _hierMems.memberLookupByKey;

        // At level given (optional)
        public IEnumerable<TMember> GetMembersAtLevel(int level, TMember mem = default)
        {
            // With no member given, the search covers all top-level members; with a member given,
            // that member is tested too, so a member already at the level is returned.
            var members = mem != null ? new[] { mem } : this.members;
            return GetMembers(members, m => m.LevelNumber == level, level);
        }

        // At levels given
        public IEnumerable<TMember> GetMembersBewteenLevels(int levelFrom, int levelTo, TMember mem = default)
        {
            var members = mem != null ? new[] { mem } : this.members;
            // levelTo also bounds the walk, so nothing below that level is visited.
            return GetMembers(members, m => (m.LevelNumber >= levelFrom) && (m.LevelNumber <= levelTo), levelTo);
        }

        public IEnumerable<TMember> GetLeafMembers(int levelTo = Int32.MaxValue, TMember mem = default)
        {
            var members = mem != null ? new[] { mem } : this.members;
            // A member with no children, calculated ones included, is a leaf.
            return GetMembers(members, m => (GetChildrenImpl(m)?.Count ?? 0) == 0, levelTo);
        }

        public IEnumerable<TMember> GetDescendants(TMember mem = default)
        {
            var members = mem != null ? new[] { mem } : this.members;
            // Each start member contributes only members deeper than itself within its own
            // subtree; the start member itself is excluded.
            return members.SelectMany(x => GetMembers(new[] { x }, m => m.LevelNumber > x.LevelNumber, Int32.MaxValue));
        }

        public IEnumerable<TMember> GetSiblings(TMember mem)
        {
            // A top-level member's siblings are all top-level members, and in both cases the
            // result includes the member itself.
            if(mem.Parent == null)
            {
                return members;
            }

            return GetChildren((TMember)mem.Parent);
        }

        public IEnumerable<TMember> GetChildren(TMember mem)
        {
            // A null member stands for the hierarchy root, whose children are the level-0 members.
            if (mem == null)
            {
                return GetMembersAtLevel(0);
            }

            var children = GetChildrenImpl(mem);
            return children ?? Enumerable.Empty<TMember>();
        }

        protected virtual IReadOnlyList<TMember> GetChildrenImpl(TMember mem) => (IReadOnlyList<TMember>)mem.Children;

        /// <summary>
        /// Pre-order walk: a member is yielded before its children, and the walk descends only
        /// while the member's level is below maxLevelNumber. Results are produced lazily, so the
        /// hierarchy is read as the caller enumerates.
        /// </summary>
        private IEnumerable<TMember> GetMembers(IEnumerable<TMember> members, Predicate<TMember> predicate, int maxLevelNumber)
        {
            foreach (var mem in members)
            {
                if (predicate(mem))
                {
                    yield return mem;
                }

                if (mem.LevelNumber < maxLevelNumber)
                {
                    var children = GetChildrenImpl(mem);

                    if (children != null)
                    {
                        foreach (var child in GetMembers(children, predicate, maxLevelNumber))
                        {
                            yield return child;
                        }
                    }
                }
            }
        }

        public IEnumerable<TMember> GetChildren(TKey key)
        {
            // An unknown key other than the All key throws KeyNotFoundException from the
            // dictionary lookup.
            var mem = _hierMems.IsAllKey(key) ? default : memberLookupByKey[key];
            return GetChildren(mem);
        }

        public IEnumerable<TMember> GetDescendants(TKey key)
        {
            var mem = _hierMems.IsAllKey(key) ? default : memberLookupByKey[key];
            return GetDescendants(mem);
        }

        public IEnumerable<TMember> GetMembersAtLevel(TKey key, int level)
        {
            var mem = _hierMems.IsAllKey(key) ? default : memberLookupByKey[key];
            return GetMembersAtLevel(level, mem);
        }

        public IEnumerable<TMember> GetMembersBewteenLevels(TKey key, int levelFrom, int levelTo)
        {
            var mem = _hierMems.IsAllKey(key) ? default : memberLookupByKey[key];
            return GetMembersBewteenLevels(levelFrom, levelTo, mem);
        }

        public IEnumerable<TMember> GetLeafMembers(TKey key)
        {
            var mem = _hierMems.IsAllKey(key) ? default : memberLookupByKey[key];
            return GetLeafMembers(Int32.MaxValue, mem);
        }

        public IEnumerable<TMember> GetSiblings(TKey key)
        {
            // There is no All-key check here, so only keys present in memberLookupByKey are
            // accepted.
            var mem = memberLookupByKey[key];
            return GetSiblings(mem);
        }

        public IEnumerable<TMember> GetAncestors(TKey key)
        {
            var mem = memberLookupByKey[key];
            IMember<TKey> parent = mem.Parent;

            if (parent == null)
                return Enumerable.Empty<TMember>();

            var ancestors = new List<TMember>();

            while (parent != null)
            {
                ancestors.Add((TMember)parent);
                parent = parent.Parent;
            }

            // Parents were gathered from the nearest up to the root; reversing returns them root
            // first. The member itself is not included.
            ancestors.Reverse();

            return ancestors;
        }

        public IEnumerable<TMember> GetAllMembers()
        {
            return GetMembers(members, x => true, Int32.MaxValue);
        }

        public bool IsAncestor(TMember ancestor, TMember child)
        {
            // Compares by reference along the parent chain starting at child itself, so a member
            // counts as its own ancestor.
            for (IMember<TKey> t_child = child; t_child != null; t_child = t_child.Parent)
            {
                if ((object)ancestor == t_child)
                { return true; }
            }

            return false;
        }

        protected HierarchyMembers<TMember, TKey> _hierMems;
    }

    public class HierarchyMembersNavigatorWithCalculations<TMember, TKey> : HierarchyMembersNavigator<TMember, TKey>
        where TMember : IMember<TKey>
        where TKey : IEquatable<TKey>
    {
        internal List<TMember> ParentlessCalculations { get; private set; }
        internal Dictionary<TMember, List<TMember>> CalculationsByParent { get; private set; }

        /// <summary>
        /// parentlessMems are calculations with no parent and are placed at the top level after the
        /// hierarchy's members; sessMemsByParent lists the calculations to add under each given
        /// parent.
        /// </summary>
        public HierarchyMembersNavigatorWithCalculations(HierarchyMembers<TMember, TKey> hierMems
                , List<TMember> parentlessMems, Dictionary<TMember, List<TMember>> sessMemsByParent)
            : base(hierMems)
        {
            ParentlessCalculations = parentlessMems;
            CalculationsByParent = sessMemsByParent;

            if(ParentlessCalculations.Count > 0)
            {
                _topLevelMembers = _hierMems.members.Concat(ParentlessCalculations).ToList().AsReadOnly();
            }
            else
            {
                _topLevelMembers = _hierMems.members;
            }
        }

        protected override IReadOnlyList<TMember> members => _topLevelMembers;

        protected override IReadOnlyList<TMember> GetChildrenImpl(TMember mem)
        {
            var children = base.GetChildrenImpl(mem);

            if (CalculationsByParent.TryGetValue(mem, out var calcs))
            {
                // Calculations come after the parent's real children; when the parent has none,
                // the calculation list is used alone.
                children = (children == null) ? calcs.AsReadOnly() : (children.Concat(calcs).ToList().AsReadOnly());
            }

            return children;
        }

        IReadOnlyList<TMember> _topLevelMembers;
    }

    /// <summary>
    /// Holds a set of selected keys and a separate set of drilled keys; XML reading and writing
    /// both throw NotSupportedException.
    /// </summary>
    public class MemberSetSelectionItem<TKey> : SelectionItem
    {
        public MemberSetSelectionItem() { }

        public MemberSetSelectionItem(HashSet<TKey> keys) => Keys = keys;

        public HashSet<TKey> Keys { get; set; }
        public HashSet<TKey> DrilledKeys { get; set; }

        public override void ReadXml(System.Xml.XmlReader reader) => throw new NotSupportedException();

        public override void WriteXml(System.Xml.XmlWriter writer) => throw new NotSupportedException();
    }
}
