/*
 * Wraps another alias collection and, for Essbase connections, makes member-schema lookups resolve
 * level aliases to the MEMBER_NAME property. Whether this happens depends only on the settings'
 * caption type and the requested schema; in every other case each call passes straight through to
 * the inner collection. When the inner collection already has level aliases, they are wrapped so
 * that any level it does not cover falls back to MEMBER_NAME. When it has none, a synthetic alias
 * is built that maps every level to MEMBER_NAME. Both shapes answer lookups through read-only
 * dictionaries that compute their values instead of storing them.
 */
using System.Collections;
using System.Collections.Generic;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices.Settings;

namespace TalmeVio.Data.XmlaDataAccessors.Essbase
{
    /// <summary>
    /// <para>Essbase doesn't use MEMBER_CAPTION by itself so level information isn't present.</para>
    /// <para>We remove the possibility of having aliases from level sources (i.e. from XLC/A) and set
    ///  to alias all levels to use MEMBER_NAME as the alias property.</para>
    /// </summary>
    class EssbaseConnectionAliasCollection: IConnectionAliasCollection
    {
        /// <summary>
        /// May be null, in which case no MEMBER_NAME substitution is ever applied and the wrapper
        /// behaves exactly like the inner collection.
        /// </summary>
        Data.AnalysisServices.Settings.EssbaseSettings _settings;
        IConnectionAliasCollection _aliases;

        internal EssbaseConnectionAliasCollection( IConnectionAliasCollection aliases, Data.AnalysisServices.Settings.EssbaseSettings settings )
        {
            _aliases = aliases;
            _settings = settings;
        }

        /// <summary>
        /// True only when settings exist, the caption type is MemberName and the schema is the
        /// members schema; every substitution in this class is gated by this single check.
        /// </summary>
        private bool UseMemberNameAsLevelAlias( System.Guid schema )
        {
            return ( _settings != null )
                && _settings.CaptionType == EssbaseSettings.CaptionTypes.MemberName
                && schema == Schemas.Members;
        }

        /// <summary>
        /// Kept consistent with TryGetAliases: whenever the MEMBER_NAME rule applies, TryGetAliases
        /// returns true even if the inner collection has nothing, so this must report true as well.
        /// </summary>
        public bool HasAliases( Connection conn, System.Guid schema )
        {
            return _aliases.HasAliases( conn, schema )
                || UseMemberNameAsLevelAlias(schema);
        }

        public bool TryGetAliases( Connection conn, System.Guid schema, out SchemaAlias sa )
        {
            // The inner collection is consulted first, so its own aliases take priority over the
            // MEMBER_NAME fallback.
            if( _aliases.TryGetAliases( conn, schema, out sa ) )
            {
                if( UseMemberNameAsLevelAlias( schema ) )
                {
                    // Only level-based aliases are wrapped; an alias of any other SchemaAlias type
                    // is returned unchanged even when the MEMBER_NAME rule applies.
                    var asl = sa as SchemaAliasByLevel;
                    if( asl != null )
                    {
                        sa = new AliasWithFallbackProperty(asl);
                    }
                }
                return true;
            }
            else if( UseMemberNameAsLevelAlias( schema ) )
            {
                // Fall back to the MEMBER_NAME property for everything
                sa = new AliasAllLevelsWithProperty();
                return true;
            }
            // On this path sa holds whatever the inner TryGetAliases assigned to it.
            return false;
        }

        /// <summary>
        /// Level alias that answers every level lookup with MEMBER_NAME, so a caller can ask about
        /// any level without the key needing to be present.
        /// </summary>
        private class AliasAllLevelsWithProperty: SchemaAliasByLevel
        {
            public AliasAllLevelsWithProperty()
            {
                string aliasName = "MEMBER_NAME";
                // Plain lookups yield the bare property name, while unique-name lookups yield it
                // qualified by the hierarchy part of the key.
                AliasProperties = new FakePropertyDictionary(aliasName, false);
                AliasPropertiesUniqueNames = new FakePropertyDictionary(aliasName, true);
            }

            /// <summary>
            /// Read-only dictionary whose lookups never fail: any key maps to one computed value,
            /// and enumeration yields a single pair with a null key.
            /// </summary>
            private class FakePropertyDictionary: IDictionary<string,string>
            {
                private string _value;
                /// <summary>
                /// When set, lookups build a unique name from the key instead of returning the bare
                /// value.
                /// </summary>
                private bool _addHierUn;

                public FakePropertyDictionary( string value, bool addHierUn )
                {
                    _value = value;
                    _addHierUn = addHierUn;
                }

                private string GetValue( string key )
                {
                    // A null or empty key, or a dictionary without unique-name mode, returns the
                    // bare value, for example MEMBER_NAME.
                    if( _addHierUn && !key.IsNullOrEmpty() )
                    {
                        // The last "]." splits the hierarchy part off the level name. For key
                        // "[Year].[Quarter]" idx is 5, so the result is "[Year]" +
                        // ".[MEMBER_NAME]", which gives "[Year].[MEMBER_NAME]".
                        int idx = key.LastIndexOf("].");
                        if( idx == -1 )
                        {
                            // A key with no "]." has no hierarchy prefix to keep, so "[Year]"
                            // becomes just "[MEMBER_NAME]".
                            return "[" + _value + "]";
                        }
                        else
                        {
                            return key.Substring(0, idx+1) + ".[" + _value + "]";
                        }
                    }

                    return _value;
                }

                public string this[string key]
                {
                    get { return GetValue(key); }
                    set { throw new System.NotImplementedException(); }
                }

                public int Count
                {
                    get { return 1; }
                }

                public bool IsReadOnly
                {
                    get { return true; }
                }

                public ICollection<string> Keys
                {
                    get { throw new System.NotImplementedException(); }
                }

                public ICollection<string> Values
                {
                    get { return new string[]{_value}; }
                }

                public void Add(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public void Add(string key, string value)
                {
                    throw new System.NotImplementedException();
                }

                public void Clear()
                {
                    throw new System.NotImplementedException();
                }

                public bool Contains(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public bool ContainsKey(string key)
                {
                    // Matches the indexer and TryGetValue, which produce a value for any key.
                    return true;
                }

                public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
                {
                    throw new System.NotImplementedException();
                }

                public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
                {
                    // The single pair has no real key because the value does not depend on one.
                    yield return new KeyValuePair<string,string>(null,_value);
                }

                public bool Remove(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public bool Remove(string key)
                {
                    throw new System.NotImplementedException();
                }

                /// <summary>
                /// Always succeeds, so when this dictionary is the second source in
                /// TwoDictionaryWrapper, that wrapper's lookups also always succeed.
                /// </summary>
                public bool TryGetValue(string key, out string value)
                {
                    value = GetValue(key);
                    return true;
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }
            }
        }

        /// <summary>
        /// Combines a configured level alias with the MEMBER_NAME alias: levels the configured
        /// alias knows keep their own property, and all other levels get MEMBER_NAME.
        /// </summary>
        private class AliasWithFallbackProperty: SchemaAliasByLevel
        {
            SchemaAliasByLevel _level;
            EssbaseConnectionAliasCollection.AliasAllLevelsWithProperty _essbaselevel;

            public AliasWithFallbackProperty( SchemaAliasByLevel level )
            {
                _level = level;
                _essbaselevel = new EssbaseConnectionAliasCollection.AliasAllLevelsWithProperty();
                // The configured dictionary comes first in both wrappers, which is what gives it
                // priority over the fallback.
                AliasProperties = new TwoDictionaryWrapper(_level.AliasProperties, _essbaselevel.AliasProperties);
                AliasPropertiesUniqueNames = new TwoDictionaryWrapper(_level.AliasPropertiesUniqueNames, _essbaselevel.AliasPropertiesUniqueNames);
            }

            /// <summary>
            /// Read-only view over two dictionaries in which lookups try the first and then the
            /// second, while enumeration, Keys, Values and IsReadOnly reflect only the first.
            /// </summary>
            private class TwoDictionaryWrapper: IDictionary<string,string>
            {
                private IDictionary<string,string> _dict1;
                private IDictionary<string,string> _dict2;

                public TwoDictionaryWrapper( IDictionary<string,string> dict1, IDictionary<string,string> dict2 )
                {
                    _dict1 = dict1;
                    _dict2 = dict2;
                }

                public string this[string key]
                {
                    get
                    {
                        string ret;
                        // Uses TryGetValue instead of the first dictionary's indexer, so a missing
                        // key moves on to the second dictionary rather than throwing.
                        if( _dict1.TryGetValue(key, out ret) )
                        {
                            return ret;
                        }
                        else if( _dict2.TryGetValue( key, out ret) )
                        {
                            return ret;
                        }

                        // Reached only if neither dictionary has the key; with the MEMBER_NAME
                        // dictionary as the second source, its TryGetValue always succeeds first.
                        throw new System.Collections.Generic.KeyNotFoundException();
                    }
                    set { throw new System.NotImplementedException(); }
                }

                public int Count
                {
                    // Reports the first dictionary's count, or the second's when the first is
                    // empty, so a wrapper over an empty configured alias still counts as
                    // non-empty.
                    get { return _dict1.Count > 0 ? _dict1.Count : _dict2.Count; }
                }

                public bool IsReadOnly
                {
                    get { return _dict1.IsReadOnly; }
                }

                public ICollection<string> Keys
                {
                    get { return _dict1.Keys; }
                }

                public ICollection<string> Values
                {
                    get { return _dict1.Values; }
                }

                public void Add(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public void Add(string key, string value)
                {
                    throw new System.NotImplementedException();
                }

                public void Clear()
                {
                    throw new System.NotImplementedException();
                }

                public bool Contains(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public bool ContainsKey(string key)
                {
                    return _dict1.ContainsKey(key) || _dict2.ContainsKey(key);
                }

                public void CopyTo(KeyValuePair<string, string>[] array, int arrayIndex)
                {
                    throw new System.NotImplementedException();
                }

                public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
                {
                    return _dict1.GetEnumerator();
                }

                public bool Remove(KeyValuePair<string, string> item)
                {
                    throw new System.NotImplementedException();
                }

                public bool Remove(string key)
                {
                    throw new System.NotImplementedException();
                }

                public bool TryGetValue(string key, out string value)
                {
                    // Short-circuits on the first hit; on a miss the second call overwrites the
                    // value left by the first, so the out value always comes from the dictionary
                    // that answered.
                    return _dict1.TryGetValue(key, out value) || _dict2.TryGetValue(key, out value);
                }

                IEnumerator IEnumerable.GetEnumerator()
                {
                    return GetEnumerator();
                }
            }
        }
    }
}
