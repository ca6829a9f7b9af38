/*
 * Translates member captions of a tabular model into the current culture, and maps translated text
 * back to the members it came from. For each level, GetLevelColumnInfo finds the table column
 * whose values match member captions. It then picks a caption column for the culture through the
 * mapping table, the naming-convention translator or a locale suffix. TranslateMembers checks a
 * per-call map and then the shared ApplicationCache.TabularTranslationCache, and sends the
 * remaining captions to ResolveCaptions as one multi-resultset query.
 * GetUniqueNameFromTranslatedCaption and TryConvertSearch query those same columns the other way,
 * from caption to value, and build MDX-side member searches. Each cache entry is keyed by the
 * connection key, and column info is also keyed by level and culture name, so resolvers on the
 * same connection share results.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;
using TalmeVio.Data.Cache;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Resources;
using System.Globalization;

namespace TalmeVio.Data.AnalysisServices
{
    public class TabularTranslationResolver
    {
        /// <summary>
        /// Joins a column query name to a locale, e.g. "Colour" and culture "fr-FR" give
        /// "Colour_fr-FR" in GetTranslatedCaptionColumn.
        /// </summary>
        private const string ColumnNameLocaleSeparator = "_";

        /// <summary>
        /// GetMappedIdColumns only queries this table when the model's table list holds a table
        /// with exactly this name; its three columns below map a table and key column to a caption
        /// column.
        /// </summary>
        public const string ColumnTranslationTableName = "XL3ColumnTranslations";
        private const string ColumnTranslation_TableColumnName = "TableName";
        private const string ColumnTranslation_SourceColumnName = "KeyColumnName";
        private const string ColumnTranslation_CaptionColumnName = "CaptionColumnName";

        private TalmeVioLogger _logger;
        private DataAccessorBase _de;
        private Connection _conn;
        private IConnectionAliasCollection _aliases;
        /// <summary>
        /// Taken from the application-wide cache, so entries written here are seen by every
        /// resolver; that is why every key starts with the connection key.
        /// </summary>
        private TabularTranslationCache _tabularTransCache;
        /// <summary>
        /// Stays null unless the connection property checked in the constructor equals 1, in which
        /// case GetLevelColumnInfo may derive caption column names from suffixes.
        /// </summary>
        private INamingConventionTranslator _namingConvention;

        internal TabularTranslationResolver(DataAccessorBase de, Connection conn, IConnectionAliasCollection aliases)
        {
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            _de = de;
            _conn = conn;
            _aliases = aliases;
            _tabularTransCache = ApplicationCache.TabularTranslationCache;
            _namingConvention = null;

            // int.Parse with the invariant culture throws on a non-numeric property value; a
            // missing property or any number other than 1 leaves the naming convention off.
            if (conn.Properties.TryGetValue("XL3_METADATA_ADAPTER", out string at) && int.Parse(at, CultureInfo.InvariantCulture) == 1)
            {
                _namingConvention = new LordanorNamingConventionTranslator();
            }
        }

        /// <summary>
        /// The single row is wrapped in a list so the rowset overload can write the translated
        /// caption straight back into this same dictionary.
        /// </summary>
        internal void TranslateMember(Dictionary<string, string> row)
        {
            var rows = new List<Dictionary<string, string>>();
            rows.Add(row);
            TranslateMembers(rows);
        }

        /// <summary>
        /// Every row is translated: the unique name, caption and level come from fixed keys, and
        /// the callback overwrites MEMBER_CAPTION of the row at the given index; a row lacking one
        /// of these keys throws KeyNotFoundException.
        /// </summary>
        internal void TranslateMembers(List<Dictionary<string, string>> rowset)
        {
            TranslateMembers(rowset,
                row => true,
                row => (row["MEMBER_UNIQUE_NAME"], row["MEMBER_CAPTION"], row["LEVEL_UNIQUE_NAME"]),
                (idx, cap) => rowset[idx]["MEMBER_CAPTION"] = cap);
        }

        /// <summary>
        /// Works in three passes. First, each member is resolved from the per-call map or the
        /// shared cache, or queued by level. Next, ResolveCaptions queries every queued level in
        /// one round trip. Last, each returned pair is cached and written back to every queued row
        /// index. updateCaption only runs when the translation differs from the current caption.
        /// Members rejected by doTranslate, skipped for aliases, or on levels without a caption
        /// column are left unchanged.
        /// </summary>
        internal void TranslateMembers<T>(IReadOnlyList<T> members, 
            Func<T, bool> doTranslate, Func<T, (string, string, string)> getMemInfo, Action<int, string> updateCaption)
        {
            // Aliases win over translations: a member whose unique name has a user-defined alias,
            // or whose level has an alias property, is skipped by the loop below.
            var aliasesOk = _aliases.TryGetAliases(_conn, Schemas.Members,
                out var aliasDefn);

            // When the alias lookup fails or defines no aliases this is null, which turns the
            // alias check off for every member.
            var memberAliasByLevel = aliasesOk && aliasDefn.HasAliases ?
                (SchemaAliasByLevel)aliasDefn : null;

            // The connection key and culture name are read once here and reused in every cache key
            // built in this call.
            var connKey = _tabularTransCache.GetConnectionKey(_conn);
            var currentCultureName = _de.CurrentCulture.Name;

            // Read once per call; null when the model has no mapping table, in which case
            // GetLevelColumnInfo falls back to the naming convention or suffix rules.
            var transIdColumns = GetTranslatedIdColumns();

            // Build map of level to info about metadata columns
            var lvlToColMap = new Dictionary<string, (
                    Dictionary<string, string> valueCol,
                    Dictionary<string, string> captionCol,
                    Dictionary<string, string> keyCol)>();

            // Combine the lookup along with any de-duplication
            var colToCapMap = new Dictionary<(string tbl, string fromCol, string toCol, string fromVal), string>();

            // Perform a search for the specified member captions, into a collection column
            // to the row indices that need to be updated with the found captions
            
            var memsToRequestByLevel = new Dictionary<string, HashSet<string>>();

            // Used to update the members once the captions are retrieved
            var memsToUpdate = new Dictionary<
                (string tbl, string fromCol, string toCol, string fromVal),
                List<int>>();

            for (int i = 0; i < members.Count; i++)
            {
                var mem = members[i];

                if (doTranslate(mem))
                {
                    (string uName, string caption, string lvl) = getMemInfo(mem);

                    if (memberAliasByLevel != null 
                        && (memberAliasByLevel.UserDefinedAliases.ContainsKey(uName)
                        || memberAliasByLevel.AliasProperties.ContainsKey(lvl)))
                    {
                        continue;
                    }

                    // Level info is kept in a local map as well as the shared cache, so each
                    // distinct level costs one cache lookup per call.
                    if (!lvlToColMap.TryGetValue(lvl, out (Dictionary<string, string> valueCol, Dictionary<string, string> captionCol, Dictionary<string, string> keyCol) tranCols))
                    {
                        lvlToColMap[lvl] = tranCols = GetLevelColumnInfo((connKey, lvl, currentCultureName), transIdColumns);
                    }

                    // A null caption column means the level has no translatable column, so its
                    // members keep their captions.
                    if (tranCols.captionCol == null)
                        continue;

                    string tbl = tranCols.captionCol["XL3_TABLE_NAME"];
                    string fromCol = tranCols.valueCol["XL3_COLUMN_NAME"];
                    string toCol = tranCols.captionCol["XL3_COLUMN_NAME"];

                    // The current caption is used as the value to look up in the value column,
                    // e.g. caption "Red" on a colour level gives (table, Colour, Colour_fr-FR,
                    // "Red").
                    var lookupTuple = (tbl, fromCol, toCol, fromVal: caption);

                    // First see if translation already matches one we are going to request
                    if (colToCapMap.TryGetValue(lookupTuple, out var translatedCaption))
                    {
                         // A cached identity mapping, where the translation equals the caption, is
                         // still a hit but needs no update.
                         if (translatedCaption != caption)
                         {
                             updateCaption(i, translatedCaption);
                         }

                         continue;
                    }

                    // Now check the cache for a translation from the last time it was requested
                    var fullLookupTuple = (connKey, tbl, fromCol, toCol, fromVal: caption);

                    // A hit from an earlier call is copied into the per-call map, so later members
                    // with the same caption stop at the first check.
                    if (_tabularTransCache.TranslatedMembers.TryGetValue(fullLookupTuple, out translatedCaption))
                    {
                        colToCapMap[lookupTuple] = translatedCaption;

                        if (translatedCaption != caption)
                        {
                            updateCaption(i, translatedCaption);
                        }

                        continue;
                    }

                    // The HashSet removes duplicates: three rows captioned "Red" on one level give
                    // one requested value "Red", while memsToUpdate records all three row indices.
                    if (!memsToRequestByLevel.TryGetValue(lvl, out var memCaps))
                    {
                        memCaps = new HashSet<string>();
                        memsToRequestByLevel.Add(lvl, memCaps);
                    }

                    // Record the necessity to request this translation
                    memCaps.Add(caption);

                    // And record the rows where this translation needs to be injected
                    if (!memsToUpdate.TryGetValue(lookupTuple, out var rowsToUpdate))
                    {
                        rowsToUpdate = new List<int>();
                        memsToUpdate.Add(lookupTuple, rowsToUpdate);
                    }

                    rowsToUpdate.Add(i);
                }
            }

            // Returning here avoids a query round trip when every member was skipped or already
            // resolved.
            if (memsToRequestByLevel.Count == 0)
            {
                return;
            }

            // ResolveCaptions has already run the query when it returns, so each handler's Rowset
            // is filled.
            var resolvers = ResolveCaptions(memsToRequestByLevel, lvlToColMap);

            // Then inject them into the target collection
            foreach (TranslationHandler tran in resolvers)
            {
                // Column 0 is the value column and column 1 the caption column, following the
                // order in which ResolveCaptions adds the select columns.
                List<object[]> tgtRowset = tran.Rowset.Data;

                for (int i = 0; i < tgtRowset.Count; i++)
                {
                    // GetString formats non-string values with the current culture, so the value
                    // can be matched against the string captions used as keys in memsToUpdate.
                    string fromVal = GetString(tgtRowset[i][0]);
                    string toVal = GetString(tgtRowset[i][1]);

                    // We would have returned this row only if it was a match
                    var cachedVal = (connKey, tran.table, tran.fromCol, tran.toCol, fromVal);

                    // Every returned pair is cached, including identity ones, so the next call
                    // finds it without a query; captions that the query did not return are not
                    // cached and are requested again on later calls.
                    _tabularTransCache.TranslatedMembers[cachedVal] = toVal;

                    if (toVal != fromVal)
                    {
                        // Is it needed elsewhere? Look up columns and value and build full map
                        var wlookupTuple = (tran.table, tran.fromCol, tran.toCol, fromVal: fromVal);

                        // The key leaves out the connection key and uses the returned value, so
                        // rows are found only when the returned text equals the caption that was
                        // queued.
                        if (memsToUpdate.TryGetValue(wlookupTuple, out var rowsToUpdate))
                        {
                            foreach (int row in rowsToUpdate)
                            {
                                updateCaption(row, toVal);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The mapping table is read once per connection key; later calls get the stored
        /// dictionary, which may be null when the table is absent.
        /// </summary>
        private Dictionary<(string tbl, string col), string> GetTranslatedIdColumns()
        {
            var connKey = _tabularTransCache.GetConnectionKey(_conn);

            var retVal = _tabularTransCache.TranslatedIdColumns.GetOrAdd(connKey, _ =>
            {
                 return GetMappedIdColumns();
            });

            return retVal;
        }

        /// <summary>
        /// Builds the cache key from the current connection and culture, for callers that resolve
        /// one level at a time.
        /// </summary>
        private (
                Dictionary<string, string> valueCol,
                Dictionary<string, string> captionCol,
                Dictionary<string, string> keyCol
            )
             GetLevelColumnInfo(string level)
        {
            var connKey = _tabularTransCache.GetConnectionKey(_conn);
            var currentCultureName = _de.CurrentCulture.Name;

            var transIdColumns = GetTranslatedIdColumns();

            return GetLevelColumnInfo((connKey, level, currentCultureName), transIdColumns);
        }

        /// <summary>
        /// Resolves the value, caption and key columns for one level and stores them in the shared
        /// cache. A metadata failure, a level with no backing column, or no caption column found
        /// all give (null, null, null). That all-null result is cached like any other, so the
        /// lookups are not repeated for that key.
        /// </summary>
        private (
                Dictionary<string, string> valueCol, 
                Dictionary<string, string> captionCol,
                Dictionary<string, string> keyCol
            )
            GetLevelColumnInfo((string, string, string) lvlKey, 
            Dictionary<(string tbl, string col), string> translatedIdColumns)
        {
            return _tabularTransCache.TranslatedColumns.GetOrAdd(lvlKey, a => 
            {
                // Only the level name is needed here; the connection and culture parts of the key
                // only separate cache entries, the culture taking effect through
                // _de.CurrentCulture in GetTranslatedCaptionColumn.
                var (_, lvlUniqueName, _) = a;

                string hierKey;
                bool isAttr;

                // A MetadataException from either lookup marks the level as untranslatable instead
                // of failing the whole translation.
                try
                {
                    hierKey = _de.GetLevelProp(_conn, lvlUniqueName, "HIERARCHY_UNIQUE_NAME");
                    isAttr = _de.GetHierOrigin(_conn, hierKey).IsAttributeHierarchy;
                }
                catch (MetadataException)
                {
                    return (null, null, null);
                }

                Dictionary<string, string> tblSourceCol = null;

                // An attribute hierarchy level maps straight to a table column; other levels go
                // through their table hierarchy level record, which names the table and column.
                if (isAttr)
                {
                    tblSourceCol = _de.GetTableColumnForAttributeHierarchyLevel(_conn, lvlUniqueName);
                }
                else
                {
                    var tblLevel = _de.GetTableHierarchyLevelForLevel(_conn, lvlUniqueName);
                    if (tblLevel != null)
                    {
                        string tabTableName = tblLevel["XL3_TABLEHIERLVL_TABLENAME"];
                        string tabColumnName = tblLevel["XL3_TABLEHIERLVL_COLUMN"];

                        tblSourceCol = _de.GetTableColumn(_conn, 
                            tabTableName, tabColumnName);
                    }
                }

                if (tblSourceCol == null)
                {
                    return (null, null, null);
                }

                string table = tblSourceCol["XL3_TABLE_NAME"];
                // These are the columns of the source column's table, searched below for both the
                // key column and the locale caption column.
                var cols = _de.GetTableColumns(_conn, table, true, TabularDefinition.TableColumnTypes.Standard);

                Dictionary<string, string> tblKeyCol = null;

                // first identify if a key column has already been mapped in
                // if it is mapped it takes precedence over any hardcoded names
                string tblQueryName = _de.GetTableProp(_conn, table, "XL3_TABLE_QUERY_NAME_UD");
                string colQueryName = tblSourceCol["XL3_COLUMN_QUERY_NAME_UD"];

                string captionColumnQueryName;

                // The mapping table takes precedence over the naming convention. For example, with
                // no mapping row and the naming convention on, source column "Colour_Key" gives
                // caption column name "Colour_Caption".
                if ((translatedIdColumns != null && translatedIdColumns.TryGetValue((tblQueryName, colQueryName), out captionColumnQueryName)) || 
                    (_namingConvention != null && _namingConvention.TryGetTranslationColumn(tblQueryName, colQueryName, out captionColumnQueryName)))
                {
                    // The mapped name has to match a real column's query name; when none matches,
                    // a warning is logged and the code falls back to the source column's own name.
                    tblKeyCol = cols.FirstOrDefault(col => col["XL3_COLUMN_QUERY_NAME_UD"] == captionColumnQueryName);

                    // could not find metadata to match certain patterns
                    if (tblKeyCol == null)
                    {
                        captionColumnQueryName = null;
                        _logger.Warning("Could not find {column} in {table}", colQueryName, tblQueryName);
                    }
                }
                else
                {
                    captionColumnQueryName = null;
                }

                if (captionColumnQueryName == null)
                {
                    // The fallback uses the source column's name, so a source "Colour" is searched
                    // as "Colour_fr-FR", "Colour_fr" and then names starting with "Colour_fr".
                    captionColumnQueryName = $"{colQueryName}";
                }

                // now, establish the translated column for the identified key column
                var translatedCaptionColumn = GetTranslatedCaptionColumn(cols, captionColumnQueryName) ?? tblKeyCol;

                if (translatedCaptionColumn == null)
                    return (null, null, null);

                // The value column holds the raw values that match member captions, the caption
                // column holds the translated text, and the key column is the mapped column or
                // null.
                return (
                    tblSourceCol,
                    translatedCaptionColumn,
                    tblKeyCol
                    );
            });
        }

        // If column name is X, language is "en-us"
        // Check X_en-us, then X_en, then anything starting with X_en
        // If found, don't go for the next as these are ordered by
        // descending precedence anyway
        private Dictionary<string, string> GetTranslatedCaptionColumn(List<Dictionary<string, string>> tableCols, string originalColQueryName)
        {
            var locale = _de.CurrentCulture.Name;

            string matchText = $"{originalColQueryName}{ColumnNameLocaleSeparator}{locale}";
            var col = tableCols.FirstOrDefault(c => c["XL3_COLUMN_QUERY_NAME_UD"] == matchText);

            if (col != null)
                return col;

            // For a neutral culture such as "fr", Name and TwoLetterISOLanguageName are equal, so
            // this second exact check repeats the first.
            locale = _de.CurrentCulture.TwoLetterISOLanguageName;

            matchText = $"{originalColQueryName}{ColumnNameLocaleSeparator}{locale}";
            col = tableCols.FirstOrDefault(c => c["XL3_COLUMN_QUERY_NAME_UD"] == matchText);

            if (col != null)
                return col;

            // The prefix match takes the first column in list order, e.g. for locale "en" either
            // "Colour_en-GB" or "Colour_en-US", whichever comes first.
            col = tableCols.FirstOrDefault(c => c["XL3_COLUMN_QUERY_NAME_UD"].StartsWith(matchText));
            return col;
        }

        /// <summary>
        /// Keeps the table and column names with each rowset so TranslateMembers can rebuild the
        /// cache keys for the returned rows; both overrides are true so headers and data rows are
        /// both read into Rowset.
        /// </summary>
        private class TranslationHandler: RowsetReader
        {
            internal string table;
            internal string fromCol;
            internal string toCol;

            internal TranslationHandler(string table, string fromCol, string toCol)
            {
                this.table = table;
                this.fromCol = fromCol;
                this.toCol = toCol;
            }

            public override bool ReadHeaders => true;
            public override bool ReadData => true;
        }

        /// <summary>
        /// Builds one single-table query per queued level that selects the value and caption
        /// columns, filtered to the queued captions, and runs all of them in one multi-resultset
        /// call. The returned handlers are in the same order as the queries.
        /// </summary>
        private IEnumerable<TranslationHandler> ResolveCaptions(Dictionary<string, HashSet<string>> memsToRequestByLevel,
            Dictionary<string, (Dictionary<string, string> valueCol, Dictionary<string, string> captionCol,
                Dictionary<string, string> keyCol)> lvlToColMap)
        {
            var queries = new List<TabularReport>();
            var translations = new List<TranslationHandler>();

            foreach (KeyValuePair<string, HashSet<string>> captions in memsToRequestByLevel)
            {
                var query = CreateSingleTableQuery();

                (var valueCol, var captionCol, var _) = lvlToColMap[captions.Key];

                string tbl = valueCol["XL3_TABLE_NAME"];

                string fromCol = valueCol["XL3_COLUMN_NAME"];
                string toCol = captionCol["XL3_COLUMN_NAME"];

                var translation = new TranslationHandler(tbl, fromCol, toCol);

                var fromColumn = new TableColumn(tbl, fromCol);
                var toColumn = new TableColumn(tbl, toCol);

                // The value column's data type decides how captions are turned into filter values.
                // Numeric, date and boolean captions are parsed with FromDaxCaption. Any result
                // that is not of the requested type is dropped by OfType.
                var colType = Properties.Column.GetDataType(valueCol["XL3_COLUMN_DATATYPE"]);

                IFilterItem criteria;
                switch (colType)
                {
                    case DataTypes.Numeric:
                        {
                            var searchStrings = new DoubleArrayVariable(captions.Value.Select(cap => DataAccessorBase.FromDaxCaption(cap, DataTypes.Numeric, false)).OfType<double>().ToArray());
                            // When no caption converts, the criteria stay null and the level is
                            // left out, so its queued rows keep their captions.
                            criteria = searchStrings.Value.Length == 0 ? null : new DoubleArrayFilterItem(searchStrings);
                            break;
                        }
                    case DataTypes.DateTime:
                        {
                            var searchStrings =  new DateTimeArrayVariable(captions.Value.Select(cap => DataAccessorBase.FromDaxCaption(cap, DataTypes.DateTime, false)).OfType<DateTime>().ToArray());
                            criteria = searchStrings.Value.Length == 0 ? null : new DateTimeArrayFilterItem(searchStrings);
                            break;
                        }
                    case DataTypes.Boolean:
                        {
                            var searchStrings = new BoolArrayVariable(captions.Value.Select(cap => DataAccessorBase.FromDaxCaption(cap, DataTypes.Boolean, false)).OfType<Boolean>().ToArray());
                            criteria = searchStrings.Value.Length == 0 ? null : new BoolArrayFilterItem(searchStrings);
                            break;
                        }
                    default:
                        {
                            var searchStrings = new StringArrayVariable(captions.Value.ToArray());
                            criteria = searchStrings.Value.Length == 0 ? null : new StringArrayFilterItem(searchStrings);
                            break;
                        }
                }

                // Queries and handlers are appended together only here, so they stay aligned index
                // for index.
                if (criteria != null)
                {
                    fromColumn.Function = new TableFilter { Filter = criteria };

                    query.SelectColumns.Add(fromColumn);
                    query.SelectColumns.Add(toColumn);

                    queries.Add(query);
                    translations.Add(translation);
                }
            }

            // With no queries the list of handlers is empty and no round trip is made.
            if (queries.Count > 0)
            {
                var query = new MultitpleResultsetQuery(queries);
                var handler = new MultipleRowsetReaderHandler(translations);

                _de.ExecuteQueryReader(query, handler);
            }

            return translations;
        }

        /// <summary>
        /// Holds the query settings shared by every lookup query here; callers add select columns
        /// and filters.
        /// </summary>
        private TabularReport CreateStandardTableQuery()
        {
            return new TabularReport
            {
                Connection = _conn,
                SelectType = TabularReport.SelectTypes.Summarize,
                SummarizeColumnsUseTableFilters = true,
                SummarizeColumnsUseTreatAs = true,
                UseVariables = true,
                UseSelectColumnsAsOrderBy = false,
            };
        }

        /// <summary>
        /// The single-table optimisation is used for lookups that touch one table with simple
        /// filters.
        /// </summary>
        private TabularReport CreateSingleTableQuery()
        {
            var query = CreateStandardTableQuery();
            query.DaxOptimisationType = TabularReport.DaxOptimisationTypes.CalculateAndSummarizeSingleTable;

            return query;
        }

        /// <summary>
        /// Returns null when the model has no mapping table. Otherwise it maps (table, key column)
        /// to caption column for every row of that table. These names are later looked up with
        /// query names. ToDictionary throws ArgumentException if two rows share a table and key
        /// column, and the casts expect all three columns to hold strings.
        /// </summary>
        private Dictionary<(string tbl, string col), string> GetMappedIdColumns()
        {
            var hasId = _de.GetTables(_conn, true).Any(tbl =>
                tbl["XL3_TABLE_NAME"] == ColumnTranslationTableName);

            if (!hasId)
            {
                return null;
            }

            var query = CreateSingleTableQuery();

            query.SelectColumns.Add(new TableColumn(ColumnTranslationTableName, ColumnTranslation_TableColumnName));
            query.SelectColumns.Add(new TableColumn(ColumnTranslationTableName, ColumnTranslation_SourceColumnName));
            query.SelectColumns.Add(new TableColumn(ColumnTranslationTableName, ColumnTranslation_CaptionColumnName));

            var report = new RowsetReader();

            _de.ExecuteQueryReader(query, report);

            // Columns come back in select order: table, key column and caption column.
            var rowset = (List<object[]>)report.Rowset.Data;

            return rowset.ToDictionary(
                row => ((string) row[0], (string) row[1]),
                row => (string) row[2]
                );
        }

        /// <summary>
        /// Formattable values use the current culture, e.g. 1.5 under de-DE becomes "1,5"; null
        /// stays null; anything else uses ToString.
        /// </summary>
        private string GetString(object val)
        {
            if (val is IFormattable fsVal)
            {
                return fsVal.ToString(null, _de.CurrentCulture);
            }

            if (val is null)
            {
                return null;
            }

            return val.ToString();
        }

        /// <summary>
        /// When the caption is already a member unique name within the hierarchy, metadata resolves
        /// it directly. Otherwise each backed level's table is queried for rows whose caption (or
        /// key) column equals the caption. The matching values become case-sensitive member-caption
        /// searches over the hierarchy in a report built from the connection. Returns null when no
        /// level is backed, no rows match, or the query yields no member.
        /// </summary>
        internal string GetUniqueNameFromTranslatedCaption(string hierarchy, string caption)
        {
            if(_de.IsMemberUniqueName(caption) && caption.StartsWith(hierarchy))
            {
                // A MetadataException only means the text is not a known member, so the
                // translated-caption search below is tried instead.
                try
                {
                    return _de.GetMemberProp(_conn, caption, "MEMBER_UNIQUE_NAME");
                }
                catch(MetadataException)
                {
                }
            }

            var tabularReports = new List<TabularReport>();
            var rowsetReaders = new List<RowsetReader>();
            var tblColLevels = new List<string>();

            // hold per-level querying metadata so that we only need to
            // access the metadata once for each level
            var tableColumns = new List<(
                Dictionary<string, string> valueCol,
                Dictionary<string, string> captionCol,
                Dictionary<string, string> keyCol)>();

            // Levels are taken in ascending level number, and the four lists filled in this loop
            // stay aligned by index for the result loop.
            foreach (Dictionary<string, string> levelToSearch in _de.GetHierLevels(_conn, hierarchy)
                .Where(
                    l => int.Parse(l["LEVEL_TYPE"], CultureInfo.InvariantCulture) != 1
                ) // exclude all
                .OrderBy(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture))
            )
            {
                string lvlUniqueName = levelToSearch["LEVEL_UNIQUE_NAME"];

                // Levels with no backing column are skipped, so they get no query and no search.
                var precomp = GetLevelColumnInfo(lvlUniqueName);

                // perform query to retrieve caption of key column
                if (precomp.valueCol != null)
                {
                    var queryTemplate = CreateSingleTableQuery();

                    string table = precomp.valueCol["XL3_TABLE_NAME"];
                    string valCol = precomp.valueCol["XL3_COLUMN_NAME"];
                    string capCol = precomp.captionCol["XL3_COLUMN_NAME"];
                    string keyCol = precomp.keyCol?["XL3_COLUMN_NAME"];

                    var pkColRef = new TableColumn(table, valCol);
                    var captionColRef = new TableColumn(table, capCol);
                    
                    queryTemplate.SelectColumns.Add(pkColRef);
                    queryTemplate.SelectColumns.Add(captionColRef);

                    // With no separate key column, or when it is the caption column, only the
                    // caption column is filtered. Otherwise an OR filter matches the text in
                    // either column, and the key column is selected third so that the result
                    // rowset has three columns.
                    if (keyCol == null || capCol == keyCol)
                    {
                        captionColRef.Function = new TableFilter { Filter = new StringFilterItem(new StringVariable(caption)) };
                    }
                    else
                    {
                        var keyColRef = new TableColumn(table, keyCol);
                        queryTemplate.SelectColumns.Add(keyColRef);

                        // could be either a value in the preferred key or translated caption column
                        queryTemplate.WhereFilters.Add(new TableFilter
                        {
                            Filter = new OrFilterItem
                            {
                                Items =
                                {
                                    new StringFilterItem(new StringVariable(caption)) { TableName = table, ColumnName = capCol },
                                    new StringFilterItem(new StringVariable(caption)) { TableName = table, ColumnName = keyCol }
                                }
                            }
                        });
                    }

                    tabularReports.Add(queryTemplate);
                    rowsetReaders.Add(new RowsetReader());
                    tblColLevels.Add(lvlUniqueName);
                    tableColumns.Add(precomp);
                }
            }

            // caption was not referring to a valid column
            if (tabularReports.Count == 0)
            {
                return null;
            }

            var query = new MultitpleResultsetQuery(tabularReports);
            var handler = new MultipleRowsetReaderHandler(rowsetReaders);

            _de.ExecuteQueryReader(query, handler);

            var converted = _de.BuildReport(_conn);
            
            while (converted.Axes[Axes.Filters].Dimensions.Count > 0)
            {
                converted.Axes[Axes.Filters].Dimensions[0].Move(Axes.Filters);
            }

            // The hierarchy is placed on columns with all its members, narrowed by the
            // multi-criteria search. The rows axis is overridden with the empty set "{ }", so the
            // members come from the columns axis.
            var retrievedDim = converted.FindDimension(hierarchy);

            retrievedDim.Move(Axes.Columns);
            retrievedDim.MemberSelections.Add(new MemberSelection(new HierarchyMembers()));

            var onlyParentsMemsQuery = new SearchMultipleCriteria();
            retrievedDim.SetFunctions.Add(onlyParentsMemsQuery);

            converted.Axes[Axes.Rows].MdxOverride = new StringVariable("{ }");

            // Indexed by level number, with null padding for numbers that have no set. For
            // example, matches on levels 1 and 3 give [null, set1, null, set3].
            var preferredCaptionsByLevel = new List<HashSet<string>>();

            // Avoid adding levels that return no results, may indicate corruption
            // and/or signal missing member memoisation
            for (int i = 0; i < rowsetReaders.Count; i++)
            {
                var rowset = rowsetReaders[i].Rowset;

                // Levels that returned no rows add neither a preferred set nor a search.
                if (rowset.Data.Count == 0)
                {
                    continue;
                }

                // Three columns means the OR filter was used, so a row may have matched through
                // the key column instead of the caption.
                var hasKeyCol = rowset.Columns.Count == 3;

                var colType = Properties.Column.GetDataType(tableColumns[i].valueCol["XL3_COLUMN_DATATYPE"]);
                var addedParentsParents = new HashSet<string>();
                var onlyParents = new HashSet<string>();

                var lvlUniqueName = tblColLevels[i];

                int lvlNumber = int.Parse(_de.GetLevelProp(_conn, lvlUniqueName, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

                while (preferredCaptionsByLevel.Count < lvlNumber)
                {
                    preferredCaptionsByLevel.Add(null);
                }

                preferredCaptionsByLevel.Add(onlyParents);
                
                for (int j = 0; j < rowset.Data.Count; j++)
                {
                    object[] row = rowset.Data[j];

                    // Every value is searched, but a value is preferred only when its row's
                    // caption column equals the text exactly. A row matched through the key column
                    // alone can still return a member, but it only becomes the fallback.
                    string translValue = _de.ToMdxCaption(row[0], colType);

                    addedParentsParents.Add(translValue);

                    if (hasKeyCol)
                    {
                        // we are performing a translation
                        // the result value is the second column
                        // this is to give maximum flexibility / match concerns
                        // with the result of the query
                        if (row[1]?.ToString() != caption)
                        {
                            continue;
                        }
                    }

                    onlyParents.Add(translValue);
                }

                // Each search is pinned to its own level, using all values collected for that
                // level.
                onlyParentsMemsQuery.Searches.Add(new Search
                {
                    Property = "MEMBER_CAPTION",
                    CaseSensitivity = CaseSensitivities.Sensitive,
                    MinimumLevel = lvlUniqueName,
                    MaximumLevel = lvlUniqueName,
                    Texts = new StringArrayVariable(addedParentsParents.ToArray())
                });
            }

            // When every queried level came back empty, there is nothing to search for.
            if (onlyParentsMemsQuery.Searches.Count == 0)
            {
                return null;
            }

            var preferredCaptionQuery = new PreferredCaptionQueryReaderHandler(preferredCaptionsByLevel);

            // the query must return the untranslated captions
            bool hasTranslationAsCaption = _conn.Properties.TryGetValue("XL3_USE_TABULAR_TRANSLATION_AS_CAPTION", out string translationAsCaption);

            // The property is restored in finally, so the connection keeps its setting even when
            // the query throws.
            try
            {
                if (hasTranslationAsCaption)
                {
                    _conn.Properties.Remove("XL3_USE_TABULAR_TRANSLATION_AS_CAPTION");
                }

                _de.ExecuteQueryReader(converted, preferredCaptionQuery);
            }
            finally
            {
                if (hasTranslationAsCaption)
                {
                    _conn.Properties.Add("XL3_USE_TABULAR_TRANSLATION_AS_CAPTION", translationAsCaption);
                }
            }

            return preferredCaptionQuery.RetrievedUniqueName;
        }

        /// <summary>
        /// Reads axis members in the order they are reported. The first member whose caption is in
        /// its level's preferred set wins. Otherwise the first member seen is kept as a fallback,
        /// and nothing changes once a preferred member is found.
        /// </summary>
        private class PreferredCaptionQueryReaderHandler : QueryReaderHandler
        {
            private List<HashSet<string>> _preferredCaptionByLevel;
            private string _preferredUniqueName;
            private string _matchedUniqueName;

            internal PreferredCaptionQueryReaderHandler(List<HashSet<string>> preferredCaptionByLevel)
            {
                _preferredCaptionByLevel = preferredCaptionByLevel;
            }

            /// <summary>
            /// The preferred match wins over the fallback; both null means no member was returned.
            /// </summary>
            internal string RetrievedUniqueName => _preferredUniqueName ?? _matchedUniqueName;

            public override bool ReadAxes => true;

            public override void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties)
            {
                if(_preferredUniqueName == null)
                {
                    if(_preferredCaptionByLevel[LevelNumber].Contains(Caption))
                    {
                        _preferredUniqueName = UniqueName;
                    }
                    else
                    {
                        if(_matchedUniqueName == null)
                            _matchedUniqueName = UniqueName;
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites a caption search over a translated hierarchy into a per-level search on the raw
        /// values. Each backed level in range gets its caption column queried with the original
        /// pattern, and the matching values become an exact, case-sensitive search. Unbacked levels
        /// keep a copy of the original search. Only MEMBER_CAPTION searches qualify, and the method
        /// returns false when no level in range is backed or no level search survives.
        /// </summary>
        internal bool TryConvertSearch(string hierarchy, Search search, out SearchMultipleCriteria multiSearch)
        {
            if(search.Property != "MEMBER_CAPTION")
            {
                multiSearch = null;
                return false;
            }

            multiSearch = new SearchMultipleCriteria();
            
            // An empty bound leaves that side open, so int.MinValue or int.MaxValue admits every
            // level number.
            int minLevel = search.MinimumLevel.IsNullOrEmpty() ? int.MinValue : 
                int.Parse(_de.GetLevelProp(_conn, search.MinimumLevel, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

            int maxLevel = search.MaximumLevel.IsNullOrEmpty() ? int.MaxValue :
                int.Parse(_de.GetLevelProp(_conn, search.MaximumLevel, "LEVEL_NUMBER"), CultureInfo.InvariantCulture);

            var searchType = search.SearchStringType;
            var isNotSearch = searchType.IsNotSearch();

            // A negated search is run as its positive form against the caption column; the
            // resulting values are then excluded by combining "not equal" tests with And.
            SearchStringTypes transSearchType = isNotSearch ? searchType.Negate() : searchType;
            // For example, "not contains rouge" runs "contains rouge" against the caption column.
            // If that returns "Red" and "Dark Red", the level search becomes NotExact on both
            // values combined with And, so captions equal to either are excluded.
            SearchStringTypes translatedSearchType = isNotSearch ? SearchStringTypes.NotExact : SearchStringTypes.Exact;

            var queries = new List<TabularReport>();
            var translators = new List<RowsetReader>();
            var tblColLevels = new List<string>();

            // hold per-level querying metadata so that we only need to
            // access the metadata once for each level
            var tableColumnsByLevel = new List<(
                Dictionary<string, string> valueCol,
                Dictionary<string, string> captionCol,
                Dictionary<string, string> keyCol)>();

            // These aren't reused (memoised by DE)
            // and this has proved to be only slightly quicker than constructing
            // the search parameter up front.
            // The search filters could be optimised by querying with a break on the translation
            // table but this ruins it for e.g. wildcard querying. Don't see how to accomodate that.
            foreach (Dictionary<string, string> levelToSearch in _de.GetHierLevels(_conn, hierarchy)
                .OrderBy(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture)))
            {
                string lvlUniqueName = levelToSearch["LEVEL_UNIQUE_NAME"];

                int lvlNumber = int.Parse(levelToSearch["LEVEL_NUMBER"],
                    CultureInfo.InvariantCulture);

                if (lvlNumber < minLevel || lvlNumber > maxLevel)
                {
                    continue;
                }

                // note: the search of the base table may not get pushed down so it should be self contained

                // Find the key and the "translation" column that performs the caption -> key mapping
                var translatedColumns = GetLevelColumnInfo(lvlUniqueName);

                // This gets memoised by DE
                if (translatedColumns.valueCol == null)
                {
                    // no table backing, we cannot perform the translation
                    var levelSearch = new Search
                    {
                        Property = search.Property,
                        CaseSensitivity = search.CaseSensitivity,
                        SearchStringType = search.SearchStringType,
                        MinimumLevel = lvlUniqueName,
                        MaximumLevel = lvlUniqueName,
                        Text = search.Text,
                        Texts = search.Texts,
                        TextsCombinator = search.TextsCombinator
                    };

                    multiSearch.Searches.Add(levelSearch);
                }
                else
                {
                    // Use single table query for exact matches
                    var query = transSearchType == SearchStringTypes.Exact
                        ? CreateSingleTableQuery()
                        : CreateStandardTableQuery();

                    var valueCol = translatedColumns.valueCol;
                    var captionCol = translatedColumns.captionCol;

                    string table = valueCol["XL3_TABLE_NAME"];

                    string valCol = valueCol["XL3_COLUMN_NAME"];
                    string capCol = captionCol["XL3_COLUMN_NAME"];
                    
                    var valueColRef = new TableColumn(table, valCol);
                    var captionColRef = new TableColumn(table, capCol);

                    query.SelectColumns.Add(valueColRef);
                    query.SelectColumns.Add(captionColRef);

                    IStringFilterItem criteria;
                    // Texts takes precedence over Text; the search type and comparison operator
                    // come from the translated search type.
                    if (search.Texts == null)
                        criteria = new StringFilterItem(new StringVariable(search.Text.Value));
                    else
                        criteria = new StringArrayFilterItem(new StringArrayVariable(search.Texts.Value));
                    criteria.SearchType = transSearchType;
                    criteria.Operator = ComparisonOperators.None;

                    captionColRef.Function = new TableFilter { Filter = criteria };

                    queries.Add(query);
                    translators.Add(new RowsetReader());
                    tblColLevels.Add(lvlUniqueName);
                    tableColumnsByLevel.Add(translatedColumns);
                }
            }

            if (queries.Count == 0)
            {
                multiSearch = null;
                return false;
            }

            var mQuery = new MultitpleResultsetQuery(queries);

            MultipleRowsetReaderHandler handler = new MultipleRowsetReaderHandler(translators);
            _de.ExecuteQueryReader(mQuery, handler);

            for (int i = 0; i < translators.Count; i++)
            {
                var rowset = translators[i].Rowset;

                // A positive search with no matches drops the level. A negated one keeps it with
                // an empty list of values to exclude.
                if (rowset.Data.Count == 0 && !isNotSearch)
                {
                    continue;
                }

                // The index i matches tableColumnsByLevel and tblColLevels, because all three were
                // appended together for each queried level.
                var colType = Properties.Column.GetDataType(tableColumnsByLevel[i].valueCol["XL3_COLUMN_DATATYPE"]);
                var onlyParents = new HashSet<string>();
                string lvlUniqueName = tblColLevels[i];
                
                for (int j = 0; j < rowset.Data.Count; j++)
                {
                    object[] row = rowset.Data[j];

                    // Raw values are converted to the caption form the MDX search compares
                    // against, and the HashSet removes duplicate values.
                    string translValue = _de.ToMdxCaption(row[0], colType);

                    onlyParents.Add(translValue);
                }

                // The search is case-sensitive because the values are the exact stored captions
                // returned by the query.
                Search levelSearch = new Search
                {
                    Property = search.Property,
                    CaseSensitivity = CaseSensitivities.Sensitive,
                    SearchStringType = translatedSearchType,
                    MinimumLevel = lvlUniqueName,
                    MaximumLevel = lvlUniqueName,
                    Texts = new StringArrayVariable(onlyParents.ToArray()),
                    TextsCombinator = isNotSearch ? LogicalTypes.And : LogicalTypes.Or
                };

                multiSearch.Searches.Add(levelSearch);
            }

            if (multiSearch.Searches.Count == 0)
            {
                multiSearch = null;
                return false;
            }
            
            return true;
        }
    }

    internal interface INamingConventionTranslator
    {
        /// <summary>
        /// Given a table and column query name, returns true and a caption column query name when a
        /// rule derives one.
        /// </summary>
        bool TryGetTranslationColumn(string tableName, string columnName, out string captionColumnName);
    }

    /// <summary>
    /// The table name is not used. A column name ending in "_Key", checked first, or "_Name" has
    /// that suffix passed to ReplaceLast with "_Caption", so "Colour_Key" is expected to become
    /// "Colour_Caption". Any other name returns false with a null output.
    /// </summary>
    internal class LordanorNamingConventionTranslator : INamingConventionTranslator
    {
        public bool TryGetTranslationColumn(string originalTableQueryName, string originalColumnQueryName, out string captionColumnQueryName)
        {
            captionColumnQueryName = null;

            var value = originalColumnQueryName;

            var qnames = new[] { "_Key", "_Name" };

            foreach (string paramQName in qnames)
            {
                if (value.EndsWith(paramQName))
                {
                    captionColumnQueryName = value.ReplaceLast(paramQName, "_Caption", StringComparison.Ordinal);
                    break;
                }
            }

            return captionColumnQueryName != null;
        }
    }
}
