/*
 * Turns a JSON array of member objects into HierarchyMembers for one hierarchy, indexing each
 * member by key, name and caption as its object closes. The private Read walks the tokens and
 * fills one MemberInfo per object. It can resolve the caption through level aliases, then
 * validates the member and either keeps it in a top-level list or attaches it to an already-read
 * parent. Read then computes hierarchize order on that tree, while ReadToFlatList keeps every
 * member at the top level. ReadMembersIntoQueryReaderHandler replays a flat read to a
 * QueryReaderHandler as a single axis.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Diagnostics;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// A Reader that can turn JSON into a dimension
    /// </summary>
    internal class DimensionQueryReader : QueryReaderBase
    {
        private DataAccessor _accessor;
        private Connection _conn;
        private string _hierarchy;
        /// <summary>
        /// Taken from the service provider at construction and used for the missing-base-key
        /// warning and the duplicate-name error.
        /// </summary>
        private TalmeVioLogger _logger;
        /// <summary>
        /// First part of the hierarchy unique name after FixUniqueNamePart; it is used only to look
        /// up the dimension's time-based property.
        /// </summary>
        private string _dimension;
        /// <summary>
        /// Set from the dimension's LORDANOR_TIME_BASED property. It decides whether duplicate
        /// names are tolerated and whether the name lookup prefers current rows.
        /// </summary>
        private bool _timeBased;

        /// <summary>
        /// Create from a json reader
        /// </summary>
        /// <param name="accessor"></param>
        /// <param name="conn"></param>
        /// <param name="hierarchy"></param>
        /// <param name="reader"></param>
        public DimensionQueryReader(DataAccessor accessor, Connection conn, string hierarchy, JsonTextReader reader) : base(reader)
        {
            _accessor = accessor;
            _conn = conn;
            _hierarchy = hierarchy;
            _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
            // An unparseable hierarchy name stops construction, because its first part is needed
            // to find the dimension.
            if (!MdxParser.TryParseUniqueNameParts(hierarchy, out var pieces, true))
                throw new InvalidOperationException("Invalid unique name " + hierarchy);
            _dimension = DataAccessorBase.FixUniqueNamePart(pieces[0]);
            _timeBased = DataAccessorBase.SchemaStringToBool(_accessor.GetDimProp(_conn, _dimension, "LORDANOR_TIME_BASED"));
            HierarchyMembers = new HierarchyMembers();
            // The key lookup is a plain dictionary, so a second member with the same key fails the
            // read.
            HierarchyMembers.memberLookupByKey = new Dictionary<int, MemberInfo>();
            HierarchyMembers.memberLookupByName = new Dictionary<string, MemberInfo>(DataAccessor.NameComparer);  // Names are not always unique for time based hierarchies, which may hold several rows that differ only in StartDate or EndDate.
            HierarchyMembers.memberLookupByCaption = new Dictionary<string, MemberInfo>(DataAccessor.CaptionComparer); // Captions are not necessarily unique.
        }


        /// <summary>
        /// Returns the generated hierarchy members
        /// </summary>
        public HierarchyMembers HierarchyMembers { get; private set; }

        /// <summary>
        /// Do the read, also doing the Hierarchize Order calculation.
        /// </summary>
        internal void Read()
        {
            // Hierarchize order needs the parent/child links, which only the non-flat read builds.
            Read(false);
            this.HierarchyMembers.members.CalculateHierarchizeOrder();
        }

        /// <summary>
        /// Read the stream into a simple flat list
        /// </summary>
        internal void ReadToFlatList()
        {
            Read(true);
        }

        private void Read(bool readFlatList)
        {
            // Keeps the first 19 characters and parses them with the invariant culture in the
            // exact seconds-precision format. A value with a fractional part is cut to 19
            // characters and parses, while a date-only string, other text or null gives null
            // rather than an error.
            DateTime? DateTimeFromString(string s)
            {
                if (s == null)
                    return null;
                if (s.Length > 19)
                    s = s.Substring(0, 19);  // Trailing chars are fractions of a second.  No need for us to do something with this information.
                if (DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                    return result;
                return null;
            }

            // Used only to build the member unique name passed to alias resolution below.
            var useDimensionKeys = DataAccessor.UseDimensionKeys(_conn, _timeBased);
            // On initial read only use the "flat" list
            var flatList = new List<MemberInfo>();

            // Shared with the local functions: the member being filled and the last property name
            // seen. Scalar tokens are expected only inside a member object, where info is set.
            MemberInfo info = null;
            string currentProperty = null;
            // Stores every scalar value under the last property name, including values also copied
            // into typed fields. It creates the dictionary on first use, and a repeated property
            // name overwrites the earlier value.
            void AddProperty(object value)
            {
                if (info.properties == null)
                    info.properties = new Dictionary<string, object>();
                info.properties[currentProperty] = value;
            }

            // Runs after the whole stream is read, so a base key may point at a member that
            // appears later. properties is non-null here because BaseKey was also recorded through
            // AddProperty. An unknown base key is only logged.
            void FixupMembers()
            {
                foreach (var memberInfo in this.HierarchyMembers.memberLookupByKey.Values.Where(ci => ci.BaseKey != null))
                {
                    if (!this.HierarchyMembers.memberLookupByKey.TryGetValue(memberInfo.BaseKey.Value, out var parent))
                        _logger.Warning("Could not find base key {BaseKey} for member {MemberKey} - {MemberName}", memberInfo.BaseKey, memberInfo.Key, memberInfo.Name);
                    else
                    {
                        memberInfo.properties["BaseName"] = parent.Name;
                        memberInfo.properties["BaseCaption"] = parent.Caption;
                    }
                }
            }

            // seenStart marks being inside the member array. seenEnd stops the loop at that
            // array's closing bracket, so tokens after it stay unread.
            var seenStart = false;
            var seenEnd = false;

            // Aliases apply only when the connection has member aliases and they are level-based.
            // Otherwise captions stay as read.
            SchemaAliasByLevel aliases = null;
            if (this._accessor.Aliases.TryGetAliases(this._conn, Schemas.Members, out var alias) && alias.HasAliases)
                aliases = alias as SchemaAliasByLevel;

            while (!seenEnd && _reader.Read())
            {
                // Read each "Member Json" and call the appropriate On*** methods.
                JsonToken tokenType = _reader.TokenType;
                switch (tokenType)
                {
                    case JsonToken.StartArray:
                        // Only the first array is the member list; any array met inside it, such
                        // as an array-valued property, is handed to Skip instead.
                        if (seenStart)
                            Skip();
                        else 
                            seenStart = true;
                        break;
                    case JsonToken.EndArray:
                        // Because inner arrays are skipped, the first EndArray seen while
                        // seenStart is set closes the member list.
                        if (seenStart)
                        {
                            seenStart = false;
                            seenEnd = true;
                        }
                        break;
                    case JsonToken.StartObject:
                        info = new MemberInfo();
                        break;
                    case JsonToken.EndObject:
                        // The caption is resolved before validation and indexing, so the
                        // null-caption check and the caption lookup see the aliased caption. The
                        // resolver's property map carries the raw caption and everything read for
                        // this member.
                        if (aliases != null)
                        {
                            var memberUn = DataAccessor.GetMemberUniqueName(useDimensionKeys, _hierarchy, info);
                            var realLevel = info.LevelNumber;
                            var levelUn = DataAccessor.GetLevelUniqueName(_hierarchy, realLevel);
                            var props = GetMemberProperties(info, memberUn, realLevel, levelUn);
                            info.Caption = aliases.Resolve(memberUn, info.Caption, _hierarchy, levelUn, props);
                        }

                        // Only Name and Caption are checked. Key, level and parent key are taken
                        // as read.
                        ValidateMember(info);

                        try
                        {
                            // A repeated key aborts the whole read, with the error rewrapped to
                            // name the key and hierarchy.
                            HierarchyMembers.memberLookupByKey.Add(info.Key, info);
                        }
                        catch (ArgumentException ex)
                        {
                            throw new ArgumentException("Duplicate Key found: " + info.Key + " in hierarchy " + _hierarchy, ex);
                        }

                        // Time based hierarchy, which may have multiple rows with the same date with the only difference is the EndDate or StartDate properties. 
                        // Only the current one is kept in the name lookup.
                        if (_timeBased)
                        {
                            // The first row with a name is kept until a later row with that name
                            // is current, which then replaces it. For example, rows A (not
                            // current), B (current) and C (current) leave C.
                            if (!HierarchyMembers.memberLookupByName.ContainsKey(info.Name))
                                HierarchyMembers.memberLookupByName.Add(info.Name, info);
                            else if (_accessor.IsCurrent(_conn, info))
                                HierarchyMembers.memberLookupByName[info.Name] = info;
                        }
                        // None time based hierarchy, which do not repeat any names.
                        else
                        {
                            try
                            {
                                // Outside time-based hierarchies a repeated name is logged and
                                // then aborts the read.
                                HierarchyMembers.memberLookupByName.Add(info.Name, info);
                            }
                            catch (ArgumentException ex)
                            {
                                _logger.Error(ex, "Duplicate Name found: {name} in hierarchy {hierarchy}", info.Name, _hierarchy);
                                throw new ArgumentException("Duplicate Name found: " + info.Name + " in hierarchy " + _hierarchy, ex);
                            }
                        }

                        // Captions are not unique.
                        if (!HierarchyMembers.memberLookupByCaption.TryGetValue(info.Caption, out var m))
                            HierarchyMembers.memberLookupByCaption.Add(info.Caption, info);
                        // Same case as in the Name index, time based hierarchies may have the same date with difference EndDate or StartDate property. Need to use the current one.
                        else if (!_accessor.IsCurrent(_conn, m) && _accessor.IsCurrent(_conn, info))
                            HierarchyMembers.memberLookupByCaption[info.Caption] = info;


                        // Flat reads and root members go to the top-level list. Otherwise the
                        // parent must already have been read, so parents must come before their
                        // children in the stream.
                        if (readFlatList || info.ParentKey == null)
                            flatList.Add(info);
                        else
                        {
                            if (!HierarchyMembers.memberLookupByKey.TryGetValue(info.ParentKey.Value, out var parentMember))
                            {
                                throw new InvalidOperationException($"Could not find parent {info.ParentKey.Value} for {info.Name}.");
                            }
                            info.parent = parentMember;
                            if (parentMember.children == null)
                                parentMember.children = new List<MemberInfo>();
                            parentMember.children.Add(info);
                        }
                        info = null;
                        break;
                    case JsonToken.PropertyName:
                        currentProperty = (string)_reader.Value;
                        break;
                    case JsonToken.Integer:
                        {
                            // The JSON reader boxes integers as long, so they are unboxed to long
                            // before narrowing to int.
                            var value = (int)(long)_reader.Value;
                            switch (currentProperty)
                            {
                                case "Key":
                                    info.Key = value;
                                    break;
                                case "Level":
                                    info.Level = value;
                                    break;
                                case "ParentKey":
                                    info.ParentKey = value;
                                    break;
                                case "BaseKey":
                                    info.BaseKey = value;
                                    break;
                                case "IsLeaf":
                                    // Only the value 1 counts as true here and for CanSelect; 0, 2
                                    // or any other integer gives false.
                                    info.IsLeaf = value == 1;
                                    break;
                                case "Operator":
                                    info.Operator = value;
                                    break;
                                case "CanSelect":
                                    info.CanSelect = value == 1;
                                    break;
                            }
                            // Every integer, known or not, is also stored in properties, so Key
                            // and Level appear there too.
                            AddProperty(value);
                        }
                        break;
                    case JsonToken.String:
                        {
                            var value = (string)_reader.Value;
                            DateTime? dateValue = null;
                            bool isDateTime = false;
                            switch (currentProperty)
                            {
                                case "Name":
                                    info.Name = value;
                                    break;
                                case "Caption":
                                    info.Caption = value;
                                    break;
                                case "StartDate":
                                    info.StartDate = dateValue = DateTimeFromString(value);
                                    isDateTime = true;
                                    break;
                                case "EndDate":
                                    info.EndDate = dateValue = DateTimeFromString(value);
                                    isDateTime = true;
                                    break;
                            }
                            // For StartDate and EndDate the parsed value goes into properties,
                            // which is null when parsing failed. Other strings are stored as they
                            // are.
                            if (isDateTime)
                                AddProperty(dateValue);
                            else
                                AddProperty(value);
                        }
                        break;
                    case JsonToken.Null:
                        // A JSON null clears only the matching nullable field and is stored as a
                        // null property. Key, Level, BaseKey and the flags keep their previous
                        // values.
                        switch (currentProperty)
                        {
                            case "Name":
                                info.Name = null; break;
                            case "Caption":
                                info.Caption = null; break;
                            case "StartDate":
                                info.StartDate = null; break;
                            case "EndDate":
                                info.EndDate = null; break;
                            case "Operator":
                                info.Operator = null; break;
                            case "ParentKey":
                                info.ParentKey = null; break;
                        }
                        AddProperty(null);
                        break;
                    case JsonToken.Date:
                        {
                            // Used when the JSON reader has already parsed a date; the DateTime is
                            // taken as is, without the 19-character trimming.
                            var value = (DateTime)_reader.Value;
                            switch (currentProperty)
                            {
                                case "StartDate":
                                    info.StartDate = value;
                                    break;
                                case "EndDate":
                                    info.EndDate = value;
                                    break;

                            }
                            AddProperty(value);
                        }
                        break;
                    case JsonToken.Boolean:
                    // Booleans and floats only go into properties. A boolean IsLeaf, for example,
                    // leaves info.IsLeaf unset.
                    case JsonToken.Float:
                        {
                            var value = _reader.Value;
                            AddProperty(value);
                        }
                        break;
                }
            }

            // Base names can only be filled once every key is indexed.
            FixupMembers();

            // Holds roots only after a hierarchical read, or every member in stream order after a
            // flat read.
            this.HierarchyMembers.members = flatList.ToArray();
        }

        /// <summary>
        /// Make sure the member property values are non null that aren't supposed to be
        /// </summary>
        /// <param name="info"></param>
        private void ValidateMember(MemberInfo info)
        {
            // Throws for the first missing value, checking Name before Caption.
            if (info.Name == null)
                throw new ApplicationException($"Item {info.Key} in {_hierarchy} has a null {nameof(info.Name)}.");
            if (info.Caption == null)
                throw new ApplicationException($"Item {info.Key} in {_hierarchy} has a null {nameof(info.Caption)}.");
        }

        /// <summary>
        /// Builds the string map handed to alias resolution: six fixed entries, then each read
        /// property under its MDX name. A converted name equal to a fixed key overwrites that
        /// entry, and null values stay null.
        /// </summary>
        Dictionary<string, string> GetMemberProperties(MemberInfo info, string un, int lvlno, string lvlname)
        {
            var d = new Dictionary<string, string>();
            d["MEMBER_UNIQUE_NAME"] = un;
            // Invariant formatting keeps numbers free of culture-specific digits or separators.
            d["LEVEL_NUMBER"] = lvlno.ToString(System.Globalization.CultureInfo.InvariantCulture);
            d["LEVEL_UNIQUE_NAME"] = lvlname;
            d["MEMBER_CAPTION"] = info.Caption;
            d["MEMBER_NAME"] = info.Name;
            d["MEMBER_KEY"] = info.Key.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (info.properties != null)
                foreach (var p in info.properties)
                {
                    var propname = _accessor.ConvertLordanorPropertyNameToMdx(p.Key, _hierarchy);
                    d[propname] = p.Value?.ToString();
                }
            return d;
        }

        /// <summary>
        /// Emits a single-axis result between OnBegin and OnEnd. Each of the axes info, axis
        /// members and the empty cell section is sent only if the handler asks for it.
        /// </summary>
        internal void ReadMembersIntoQueryReaderHandler(Connection conn, string hierarchy, QueryReaderHandler handler)
        {
            // Flat read: no hierarchize order is computed and all members are top-level in stream
            // order.
            Read(true);

            var dimension = _accessor.GetHierProp(conn, hierarchy, "DIMENSION_UNIQUE_NAME");
            // Levels are sorted by numeric LEVEL_NUMBER so that array index n holds level number
            // n. Level "10" therefore sorts after "2", not between "1" and "2".
            var levels = _accessor.GetHierLevels(conn, hierarchy).OrderBy(l => Int32.Parse(l["LEVEL_NUMBER"], System.Globalization.CultureInfo.InvariantCulture)).Select(l => l["LEVEL_UNIQUE_NAME"]).ToArray();

            handler.OnBegin();

            // Axes Info
            if (handler.ReadAxesInfo)
            {
                handler.OnBeforeAxesInfo();
                handler.OnAxesInfo(0, hierarchy, null);
                handler.OnAfterAxesInfo();
            }

            if (handler.ReadAxes)
            {
                handler.OnBeforeAxes();
                ReadMembersIntoQueryReaderHandler(this.HierarchyMembers.members, dimension, hierarchy, levels, handler);
                handler.OnAfterAxes();
            }

            if (handler.ReadCellData)
            {
                // Just so that we meet the requirements of the protocol
                handler.OnBeforeCells();
                handler.OnAfterCells();
            }

            handler.OnEnd();
        }

        private void ReadMembersIntoQueryReaderHandler(IEnumerable<MemberInfo> members, string dimension, string hierarchy, string[] levels, QueryReaderHandler handler)
        {
            // Here the key mode is asked of the accessor for the hierarchy, whereas Read derives
            // it from the time-based flag for alias resolution.
            var useDimensionKeys = _accessor.UseDimensionKeys(_conn, hierarchy);

            foreach (var m in members)
            {
                // m.LevelNumber must be a valid index into the sorted level names, or this throws.
                var level = levels[m.LevelNumber];

                var member = _accessor.CreateMember(level, hierarchy, dimension, m, useDimensionKeys);

                // Leaves are reported as natural members and all other members as assignable
                // aggregates.
                var memberType = m.IsLeaf ? MemberDisplayInfo.IsNatural : MemberDisplayInfo.IsAssignableAggregate;
                // Every member goes to axis 0, tuple 0, and is emitted before its children, giving
                // a depth-first pre-order whenever children are attached.
                handler.OnAxes(0, 0, member["MEMBER_UNIQUE_NAME"], member["MEMBER_CAPTION"], level, m.LevelNumber, memberType, null);

                if (m.children != null)
                {
                    ReadMembersIntoQueryReaderHandler(m.children, dimension, hierarchy, levels, handler);
                }
            }
        }
    }
}
