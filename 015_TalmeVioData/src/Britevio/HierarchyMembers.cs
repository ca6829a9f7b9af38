/*
 * Models the members of a hierarchy and the lookup tables that resolve them by unique name.
 * HierarchyMember holds one member's identity, level and tree links and exposes them through
 * IMember<string>. HierarchyMembers checks its key lookup first and then falls back to the base
 * TryGetValue. UserHierarchyMembers and ParentChildHierarchyMembers reuse an existing
 * HierarchyMembers' collections by reference; the user variant wraps the key lookup so that
 * unknown keys yield synthesized members. AttributeHierarchyMembers builds members from the parsed
 * unique name alone, and the comparers order members by name as text, integer, floating-point
 * number or exact-format date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.Mdx;

namespace TalmeVio.Data.Britevio
{
    /// <summary>
    /// A node of a hierarchy tree whose fields are public and filled by object initializers with no
    /// validation; parentMember and children link the tree and may be left null.
    /// </summary>
    [DebuggerDisplay("{un} - {caption}")]
    class HierarchyMember : IMember<string>
    {
        /// <summary>
        /// Unique name; returned as the IMember key and used as the dictionary key by the lookups
        /// below.
        /// </summary>
        public string un;
        public string name;
        public string caption;
        public int lvlNo;
        public HierarchyMember parentMember;
        /// <summary>
        /// May be null, in which case the Children property also returns null rather than an empty
        /// list.
        /// </summary>
        public List<HierarchyMember> children;

        #region IMember<string> Members

        string IMember<string>.Key
        {
            get { return un; }
        }

        string IMember<string>.Name
        {
            get { return name; }
        }

        string IMember<string>.Caption
        {
            get { return caption; }
        }

        IMember<string> IMember<string>.Parent
        {
            get { return parentMember; }
        }

        System.Collections.Generic.IReadOnlyList<IMember<string>> IMember<string>.Children
        {
            // AsReadOnly wraps the list without copying it, so later changes to children show
            // through the returned view.
            get { return children?.AsReadOnly(); }
        }

        int IMember<string>.LevelNumber
        {
            get { return lvlNo; }
        }

        Dictionary<string, object> IMember<string>.Properties
        {
            // This type never carries member properties, so callers of Properties must handle
            // null.
            get { return null; }
        }

        /// <summary>
        /// Both order values live only on the instance; synthesized user members set them to -1,
        /// and every other member keeps 0 unless a caller assigns them.
        /// </summary>
        int IMember<string>.HierarchizeOrder
        {
            get;
            set;
        }

        int IMember<string>.HierarchizePostOrder
        {
            get;
            set;
        }

        #endregion

        public override string ToString()
        {
            // For example, un "[A].[B]" with caption "B" gives "[A].[B] (B)"; a null caption adds
            // nothing between the parentheses.
            return un.ToString() + " (" + caption + ")";
        }
    }

    class HierarchyMembers : HierarchyMembers<HierarchyMember, string>
    {
        public override bool TryGetValue(string inputText, out HierarchyMember info)
        {
            // The key lookup runs first, and the base lookup runs only when it fails. With a
            // UserHierarchyDictionary the key lookup always succeeds, so the base path is never
            // reached.
            return memberLookupByKey.TryGetValue(inputText, out info) || base.TryGetValue(inputText, out info);
        }
        /// <summary>
        /// Per-level statistics, shared by reference with the derived variants that copy from this
        /// instance.
        /// </summary>
        internal List<LevelInfo> levelInfos = new List<LevelInfo>();
    }

    class UserHierarchyMembers : HierarchyMembers
    {
        /// <summary>
        /// Every collection except the key lookup is shared by reference with hierMems. The key
        /// lookup is wrapped, and writes made through the wrapper still land in hierMems' key
        /// dictionary.
        /// </summary>
        public UserHierarchyMembers(HierarchyMembers hierMems, StringComparer uniqueNameComparer)
        {
            memberLookupByKey = new UserHierarchyDictionary(hierMems.memberLookupByKey, uniqueNameComparer);

            memberLookupByName = hierMems.memberLookupByName;
            memberLookupByCaption = hierMems.memberLookupByCaption;
            members = hierMems.members;
            levelInfos = hierMems.levelInfos;
        }

        /// <summary>
        /// Reads fall back to synthesizing a member, while writes, counts and enumeration pass
        /// straight to the retrieved dictionary, so Keys, Values, Count and enumeration never
        /// include synthesized members.
        /// </summary>
        class UserHierarchyDictionary : IDictionary<string, HierarchyMember>
        {
            private IDictionary<string, HierarchyMember> _retrievedMembers;
            /// <summary>
            /// Caches synthesized members under the caller's comparer, so repeated lookups of one
            /// key return the same instance.
            /// </summary>
            private Dictionary<string, HierarchyMember> _queryMembers;

            internal UserHierarchyDictionary(IDictionary<string, HierarchyMember> retrievedMembers, StringComparer uniqueNameComparer)
            {
                _retrievedMembers = retrievedMembers;
                _queryMembers = new Dictionary<string, HierarchyMember>(uniqueNameComparer);
            }

            #region IDictionary<string,HierarchyMember> Members

            public HierarchyMember this[string key]
            {
                get
                {
                    HierarchyMember value;
                    // TryGetValue here always returns true, so this indexer returns a synthesized
                    // member for any key not already retrieved.
                    if (!TryGetValue(key, out value))
                        throw new KeyNotFoundException("Could not find " + key);
                    return value;
                }
                set
                {
                    // Stores into the retrieved dictionary, not the cache. A later read finds the
                    // value there before it checks the cache.
                    _retrievedMembers[key] = value;
                }
            }

            public bool TryGetValue(string key, out HierarchyMember value)
            {
                // Retrieved members take precedence over any synthesized member cached earlier
                // under the same key.
                if (_retrievedMembers.TryGetValue(key, out value))
                    return true;

                if (!_queryMembers.TryGetValue(key, out value))
                {
                    int lvl;
                    // The last part of the split key becomes the member name, and lvl becomes its
                    // level number.
                    var parts = BritevioDataAccessor.GetUserMemberKey(key, out lvl);
                    var name = parts[parts.Length - 1];
                    // The default-member marker is shown as "All", a null name becomes an empty
                    // caption, and any other name is its own caption; for example, a last part
                    // "Sales" gives caption "Sales".
                    string cap = (name == "XL3DefaultMember") ? "All" : name ?? "";
                    value = new HierarchyMember
                    {
                        un = key,
                        name = name,
                        caption = cap,
                        lvlNo = lvl
                    };
                    IMember<string> queryMember = value;
                    // Synthesized members get -1 for both orders and keep a null parent and null
                    // children.
                    queryMember.HierarchizeOrder = queryMember.HierarchizePostOrder = -1;
                    _queryMembers[key] = value;
                }

                // Every key resolves, either to a retrieved member or to a cached or newly
                // synthesized one.
                return true;
            }

            public ICollection<string> Keys
            {
                get { return _retrievedMembers.Keys; }
            }

            public ICollection<HierarchyMember> Values
            {
                get { return _retrievedMembers.Values; }
            }

            #endregion

            #region ICollection<KeyValuePair<string,HierarchyMember>> Members

            public int Count
            {
                get { return _retrievedMembers.Count; }
            }

            public bool IsReadOnly
            {
                get { return _retrievedMembers.IsReadOnly; }
            }

            public void Add(string key, HierarchyMember value)
            {
                _retrievedMembers.Add(key, value);
            }

            public void Add(KeyValuePair<string, HierarchyMember> item)
            {
                _retrievedMembers.Add(item);
            }

            public void Clear()
            {
                _retrievedMembers.Clear();
            }

            public bool Contains(KeyValuePair<string, HierarchyMember> item)
            {
                return _retrievedMembers.Contains(item);
            }

            public bool ContainsKey(string key)
            {
                return _retrievedMembers.ContainsKey(key);
            }

            public void CopyTo(KeyValuePair<string, HierarchyMember>[] array, int arrayIndex)
            {
                _retrievedMembers.CopyTo(array, arrayIndex);
            }

            public IEnumerator<KeyValuePair<string, HierarchyMember>> GetEnumerator()
            {
                return _retrievedMembers.GetEnumerator();
            }

            public bool Remove(string key)
            {
                return _retrievedMembers.Remove(key);
            }

            public bool Remove(KeyValuePair<string, HierarchyMember> item)
            {
                return _retrievedMembers.Remove(item);
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _retrievedMembers.GetEnumerator();
            }

            #endregion
        }
    }

    class ParentChildHierarchyMembers : HierarchyMembers
    {
        /// <summary>
        /// Unlike the user variant, this one shares all five collections directly, including the
        /// key lookup, so any change made through either instance is seen by both.
        /// </summary>
        public ParentChildHierarchyMembers(HierarchyMembers hierMems)
        {
            // Same as existing HierarchyMembers, but has an additional "DataMember" leaf node
            memberLookupByKey = hierMems.memberLookupByKey;
            memberLookupByName = hierMems.memberLookupByName;
            memberLookupByCaption = hierMems.memberLookupByCaption;
            members = hierMems.members;
            levelInfos = hierMems.levelInfos;
        }

        /// <summary>
        /// For example, a member "[H].[A]" at level 2 gives "[H].[A].DataMember" at level 3 with
        /// that member as parent. The new member is not added to mem.children or to any lookup.
        /// </summary>
        public static HierarchyMember CreateDataMember(HierarchyMember mem)
        {
            return new HierarchyMember
            {
                un = mem.un + ".DataMember",
                caption = mem.caption,
                name = mem.name,
                parentMember = mem,
                lvlNo = mem.lvlNo + 1
            };
        }
    }

    // For attribute hierarchies, we infer all information except the members
    class AttributeHierarchyMembers : HierarchyMembers
    {
        /// <summary>
        /// levelInfos keeps its empty initial list, and the name and caption lookups and the member
        /// list start empty.
        /// </summary>
        public AttributeHierarchyMembers()
        {
            memberLookupByKey = new AttributeHierarchyDictionary();
            memberLookupByName = new Dictionary<string, HierarchyMember>();
            memberLookupByCaption = new Dictionary<string, HierarchyMember>();
            members = new List<HierarchyMember>();
        }

        // Generates the HierarchyMember on demand.
        class AttributeHierarchyDictionary : IDictionary<string, HierarchyMember>
        {
            #region IDictionary<string,HierarchyMember> Members

            public HierarchyMember this[string key]
            {
                get
                {
                    HierarchyMember value;
                    if (!TryGetValue(key, out value))
                        throw new MetadataException("Invalid key");
                    return value;
                }
                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// A key that cannot be parsed throws instead of returning false, and the
            /// default-member key returns false. Any other key builds a fresh member on every call,
            /// with name and caption equal to the last part, level 0 and no parent, so two lookups
            /// of one key never return the same instance.
            /// </summary>
            public bool TryGetValue(string key, out HierarchyMember value)
            {
                string[] ids;
                if (!MdxParser.TryParseUniqueNameParts(key, out ids, true))
                    throw new MetadataException("Invalid key " + key);

                if (ids[ids.Length - 1] == "XL3DefaultMember")
                {
                    value = null;
                    return false;
                }

                var name = ids[ids.Length-1];
                value = new HierarchyMember
                {
                    un = key,
                    name = name,
                    caption = name
                };
                return true;
            }

            public ICollection<string> Keys
            {
                // Only lookup is supported; every enumeration, count and mutation member of this
                // dictionary throws.
                get { throw new NotSupportedException(); }
            }

            public ICollection<HierarchyMember> Values
            {
                get { throw new NotSupportedException(); }
            }

            #endregion

            #region ICollection<KeyValuePair<string,HierarchyMember>> Members

            public int Count
            {
                get { throw new NotSupportedException(); }
            }

            public bool IsReadOnly
            {
                get { throw new NotSupportedException(); }
            }

            public void Add(string key, HierarchyMember value)
            {
                throw new NotSupportedException();
            }

            public void Add(KeyValuePair<string, HierarchyMember> item)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }

            public bool Contains(KeyValuePair<string, HierarchyMember> item)
            {
                throw new NotSupportedException();
            }

            public bool ContainsKey(string key)
            {
                throw new NotSupportedException();
            }

            public void CopyTo(KeyValuePair<string, HierarchyMember>[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }

            public IEnumerator<KeyValuePair<string, HierarchyMember>> GetEnumerator()
            {
                throw new NotSupportedException();
            }

            public bool Remove(string key)
            {
                throw new NotSupportedException();
            }

            public bool Remove(KeyValuePair<string, HierarchyMember> item)
            {
                throw new NotSupportedException();
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                throw new NotSupportedException();
            }

            #endregion
        }
    }

    /// <summary>
    /// Every flag starts false. names uses the default string comparer, so it is case-sensitive.
    /// </summary>
    class LevelInfo
    {
        internal int memberCount;
        internal bool hasNull = false;
        internal bool hasDuplicateNulls = false;
        internal bool hasDuplicateNames = false;
        internal HashSet<string> names = new HashSet<string>();
    }

    /// <summary>
    /// The name comparers all route a null name through the ordinal comparer, which puts null
    /// before any non-null name and treats two nulls as equal.
    /// </summary>
    class StringHierarchyMemberComparer : IComparer<HierarchyMember>
    {
        static internal StringHierarchyMemberComparer Instance { get; } = new StringHierarchyMemberComparer();
        StringHierarchyMemberComparer()
        {

        }
        #region IComparer<HierarchyMember> Members

        public int Compare(HierarchyMember x, HierarchyMember y)
        {
            if (x.name == null || y.name == null)
                return StringComparer.Ordinal.Compare(x.name, y.name);

            // Non-null names use string.CompareTo, which compares with the current culture rather
            // than ordinally.
            return x.name.CompareTo(y.name);
        }

        #endregion
    }

    class LongHierarchyMemberComparer : IComparer<HierarchyMember>
    {
        /// <summary>
        /// A single shared instance; the private constructor prevents any others.
        /// </summary>
        static internal LongHierarchyMemberComparer Instance { get; } = new LongHierarchyMemberComparer();
        LongHierarchyMemberComparer()
        {

        }
        #region IComparer<HierarchyMember> Members

        public int Compare(HierarchyMember x, HierarchyMember y)
        {
            if (x.name == null || y.name == null)
                return StringComparer.Ordinal.Compare(x.name, y.name);

            // Names must parse as invariant integers or Parse throws. Compared numerically, "9"
            // sorts before "10", whereas text order puts "10" first.
            long x_long = Int64.Parse(x.name, CultureInfo.InvariantCulture);
            long y_long = Int64.Parse(y.name, CultureInfo.InvariantCulture);

            return x_long.CompareTo(y_long);
        }

        #endregion
    }

    class DoubleHierarchyMemberComparer : IComparer<HierarchyMember>
    {
        static internal DoubleHierarchyMemberComparer Instance { get; } = new DoubleHierarchyMemberComparer();
        DoubleHierarchyMemberComparer()
        {

        }
        #region IComparer<HierarchyMember> Members

        public int Compare(HierarchyMember x, HierarchyMember y)
        {
            if (x.name == null || y.name == null)
                return StringComparer.Ordinal.Compare(x.name, y.name);

            // Parsed with invariant culture, so "2.5" is read with a dot as the decimal point and
            // sorts before "10".
            double x_double = Double.Parse(x.name, CultureInfo.InvariantCulture);
            double y_double = Double.Parse(y.name, CultureInfo.InvariantCulture);

            return x_double.CompareTo(y_double);
        }

        #endregion
    }

    class DateTimeHierarchyMemberComparer : IComparer<HierarchyMember>
    {
        string _fmt;
        /// <summary>
        /// The format string that every non-null name must match exactly for comparison.
        /// </summary>
        internal DateTimeHierarchyMemberComparer(string fmt)
        {
            _fmt = fmt;
        }

        #region IComparer<HierarchyMember> Members

        public int Compare(HierarchyMember x, HierarchyMember y)
        {
            if (x.name == null || y.name == null)
                return StringComparer.Ordinal.Compare(x.name, y.name);

            // ParseExact throws FormatException when a name does not match _fmt exactly under
            // invariant culture.
            DateTime x_dt = DateTime.ParseExact(x.name, _fmt, CultureInfo.InvariantCulture);
            DateTime y_dt = DateTime.ParseExact(y.name, _fmt, CultureInfo.InvariantCulture);

            return x_dt.CompareTo(y_dt);
        }

        #endregion
    }
}
