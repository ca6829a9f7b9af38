/*
 * Streams a JSON array of member objects from a Newtonsoft JsonTextReader into a HierarchyMembers
 * structure with lookups by key, name and caption, plus either a parent/child tree or a flat list.
 * The constructor splits the hierarchy unique name to find the dimension and whether it is time
 * based. Read, ReadToFlatList and ReadMembersIntoQueryReaderHandler all run the private Read(bool)
 * token loop. That loop builds one MemberInfo per object, applies caption aliases, validates and
 * indexes it, and links it to its parent; FixupMembers then runs over the indexed members.
 * ReadMembersIntoQueryReaderHandler replays the result to a handler as axis 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.Mdx;
using System.Globalization;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.Alias;
using Serilog;

namespace TalmeVio.Data.Lordanor
{
	/// <summary>
	/// Read JSON results from API call
	/// </summary>
	internal class DimensionQueryReader : QueryReaderBase
	{
		private readonly LordanorDataAccessor _accessor;
		private readonly Connection _conn;
		private readonly string _hierarchy;
		private readonly TalmeVioLogger _logger;

		private readonly string _dimension;
		private readonly bool _timeBased;

		public DimensionQueryReader(LordanorDataAccessor accessor, Connection conn, string hierarchy, Newtonsoft.Json.JsonTextReader reader) : base(reader)
		{
			_accessor = accessor;
			_conn = conn;
			_hierarchy = hierarchy;
			_logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

			if (!MdxParser.TryParseUniqueNameParts(hierarchy, out var parts, true))
				throw new InvalidOperationException("Invalid unique name " + hierarchy);
			// The first part of the parsed unique name is taken as the dimension; it is the key
			// for the time-based property lookup just below.
			_dimension = AccessorBase.FixUniqueNamePart(parts[0]);
			_timeBased = AccessorBase.SchemaStringToBool(_accessor.GetDimProp(_conn, _dimension, "LORDANOR_TIME_BASED"));
			// All three lookups start empty. The name and caption dictionaries use the accessor's
			// comparers, so whether two names or captions count as duplicates depends on those
			// comparers.
			HierarchyMembers = new HierarchyMembers
			{
				memberLookupByKey = new Dictionary<int, MemberInfo>(),
				memberLookupByName = new Dictionary<string, MemberInfo>(LordanorDataAccessor.NameComparer),
				memberLookupByCaption = new Dictionary<string, MemberInfo>(LordanorDataAccessor.CaptionComparer)
			};
		}

		public HierarchyMembers HierarchyMembers { get; private set; }

		internal void Read()
		{
			// The hierarchize order is calculated only here, after a tree read. In that case
			// members holds just the root members.
			Read(false);

			HierarchyMembers.members.CalculateHierarchizeOrder<int>();
		}

		internal void ReadToFlatList()
		{
			Read(true);
		}

		/// <summary>
		/// A single forward pass over the tokens. info is the member being built and
		/// currentProperty is the last property name seen, so every scalar token is routed by those
		/// two captured variables.
		/// </summary>
		private void Read(bool readFlatList)
		{
			DateTime? DateTimeFromString(string v)
			{
				// A JSON null gives null, and so does any string that fails the exact format
				// below, so a bad date is never an error.
				if (v == null)
				{
					return null;
				}

				// New Ponder API format
				if (v.Length > 19)
				{
					// The format below is exactly 19 characters long, so anything after the
					// seconds (fractions or an offset) is cut off before parsing.
					v = v.Substring(0, 19);
				}

				if (DateTime.TryParseExact(v, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
				{
					return dt;
				}

				return null;
			}

			var useDimKeys = LordanorDataAccessor.UseDimensionKeys(_conn, _timeBased);

			var memberList = new List<MemberInfo>();

			MemberInfo info = null;
			string currentProperty = null;
			// Every scalar value is also kept raw under its property name, including Key, Name and
			// the dates. FixupMembers and GetMemberProperties depend on this.
			void AddProperty(object value)
			{
				if (info.properties == null)
				{
					info.properties = new Dictionary<string, object>();
				}
				info.properties[currentProperty] = value;
			}

			// skipKeyword is true while inside the top-level array. skipTotalMember ends the loop
			// once that array closes, so any tokens after it are not read.
			var skipTotalMember = false;
			var skipKeyword = false;

			SchemaAlias schemaAlias;
			var aliases = _accessor.Aliases.TryGetAliases(_conn, Schemas.Members, out schemaAlias) && schemaAlias.HasAliases ? schemaAlias as SchemaAliasByLevel : null;

			while (!skipTotalMember && _reader.Read())
			{
				switch (_reader.TokenType)
				{
					case Newtonsoft.Json.JsonToken.StartArray:
						if (skipKeyword)
						{
							// An array that starts inside the top-level array is handed to Skip
							// rather than parsed as members.
							Skip();
						}
						else
						{
							skipKeyword = true;
						}
						break;
					case Newtonsoft.Json.JsonToken.EndArray:
						if (skipKeyword)
						{
							skipKeyword = false;
							skipTotalMember = true;
						}
						break;
					case Newtonsoft.Json.JsonToken.StartObject:
						info = new MemberInfo();
						break;
					case Newtonsoft.Json.JsonToken.EndObject:
						// Aliases are resolved before validation and indexing, so the caption
						// lookup below is keyed by the aliased caption.
						if (aliases != null)
						{
							var dimensionUniqueName = LordanorDataAccessor.GetMemberUniqueName(useDimKeys, _hierarchy, info);
							var levelNumber = info.LevelNumber;
							var levelUniqueName = LordanorDataAccessor.GetLevelUniqueName(_hierarchy, levelNumber);

							var properties = GetMemberProperties(info, dimensionUniqueName, levelNumber, levelUniqueName);
							info.Caption = aliases.Resolve(dimensionUniqueName, info.Caption, _hierarchy, levelUniqueName, properties);
						}

						ValidateMember(info);

						try
						{
							// Dictionary.Add throws on a repeated key. It is rethrown with the key
							// and hierarchy so the message names the duplicate.
							HierarchyMembers.memberLookupByKey.Add(info.Key, info);
						}
						catch (ArgumentException ex)
						{
							throw new ArgumentException("Duplicate Key found: " + info.Key.ToString() + " in hierarchy " + _hierarchy, ex);
						}

						// Time-based members may share a name. The first one is kept unless a
						// later one is current according to IsCurrent, in which case the later one
						// replaces it. In any other hierarchy a repeated name is logged and
						// rethrown.
						if (_timeBased)
						{
							if (!HierarchyMembers.memberLookupByName.ContainsKey(info.Name))
							{
								HierarchyMembers.memberLookupByName.Add(info.Name, info);
							}
							else
							{
								if (_accessor.IsCurrent(_conn, info))
								{
									HierarchyMembers.memberLookupByName[info.Name] = info;
								}
							}
						}
						else
						{
							try
							{
								HierarchyMembers.memberLookupByName.Add(info.Name, info);
							}
							catch (ArgumentException ex)
							{
								_logger.Error(ex, "Duplicate Name found: {name} in hierarchy {hierarchy}", info.Name, _hierarchy);
								throw new ArgumentException("Duplicate Name found: " + info.Name + " in hierarchy " + _hierarchy, ex);
							}

						}

						// Captions never cause an error. The first member with a caption keeps it,
						// and only a current member can take it over from one that is not current.
						if (!HierarchyMembers.memberLookupByCaption.TryGetValue(info.Caption, out var ex1))
						{
							HierarchyMembers.memberLookupByCaption.Add(info.Caption, info);
						}
						else if (!_accessor.IsCurrent(_conn, ex1) && _accessor.IsCurrent(_conn, info))
						{
							HierarchyMembers.memberLookupByCaption[info.Caption] = info;
						}

						if (readFlatList || !info.ParentKey.HasValue)
						{
							memberList.Add(info);
						}
						else
						{
							// Parents are looked up among members already read, so a child must
							// come after its parent in the stream, or this throws.
							if (!HierarchyMembers.memberLookupByKey.TryGetValue(info.ParentKey.Value, out var parentInfo))
							{
								throw new InvalidOperationException($"Could not find parent {info.ParentKey.Value} for {info.Name}.");
							}

							info.parent = parentInfo;
							if (parentInfo.children == null)
							{
								parentInfo.children = new List<MemberInfo>();
							}
							parentInfo.children.Add(info);
						}

						// Clearing info means a scalar token outside any object would dereference
						// null.
						info = null;
						break;
					case Newtonsoft.Json.JsonToken.PropertyName:
						currentProperty = (string)_reader.Value;
						break;
					case Newtonsoft.Json.JsonToken.Integer:
						// Newtonsoft reports JSON integers as boxed Int64, so the value is unboxed
						// as long before it is narrowed to int. IsLeaf and CanSelect are true only
						// for the value 1.
						int v = (int)(Int64)_reader.Value;
						switch (currentProperty)
						{
							case "Key": info.Key = v; break;
							case "Level": info.Level = v; break;
							case "ParentKey": info.ParentKey = v; break;
							case "BaseKey": info.BaseKey = v; break;
							case "IsLeaf": info.IsLeaf = v == 1; break;
							case "Operator": info.Operator = v; break;
							case "CanSelect": info.CanSelect = v == 1; break;
						}
						AddProperty(v);
						break;
					case Newtonsoft.Json.JsonToken.String:
						string s = (string)_reader.Value;
						bool isDate = false;
						DateTime? d = null;
						switch (currentProperty)
						{
							case "Name": info.Name = s; break;
							case "Caption": info.Caption = s; break;
							// Date properties are stored in properties as the parsed DateTime? (or
							// null), not as the raw string.
							case "StartDate": info.StartDate = d = DateTimeFromString(s); isDate = true; break;
							case "EndDate": info.EndDate = d = DateTimeFromString(s); isDate = true; break;
						}
						if (isDate)
						{
							AddProperty(d);
						}
						else
						{
							AddProperty(s);
						}
						break;
					case Newtonsoft.Json.JsonToken.Null:
						switch (currentProperty)
						{
							case "Name": info.Name = null; break;
							case "Caption": info.Caption = null; break;
							case "StartDate": info.StartDate = null; break;
							case "EndDate": info.EndDate = null; break;
							case "Operator": info.Operator = null; break;
							case "ParentKey": info.ParentKey = null; break;
						}
						AddProperty(null);
						break;
					// Date tokens appear when the reader itself parses date strings, so StartDate
					// and EndDate can arrive either as strings or as dates.
					case Newtonsoft.Json.JsonToken.Date:
						var dt = (DateTime)_reader.Value;
						switch (currentProperty)
						{
							case "StartDate": info.StartDate = dt; break;
							case "EndDate": info.EndDate = dt; break;
						}
						AddProperty(dt);
						break;
					case Newtonsoft.Json.JsonToken.Boolean:
					case Newtonsoft.Json.JsonToken.Float:
						var value = _reader.Value;
						AddProperty(value);
						break;
				}
			}

			// This runs after every member is indexed, so a base member can come later in the
			// stream than the members that refer to it.
			FixupMembers();

			// Commit
			HierarchyMembers.members = memberList.ToArray();
		}

		/// <summary>
		/// Gets the base member lookup caption and name for ponder dimensions
		/// </summary>
		/// <remarks>If the base member of a member cannot be found, then log it and do not try and get the member lookup caption or name</remarks> 
		private void FixupMembers()
		{
			// BaseKey is only set from an Integer token, which also calls AddProperty. So every
			// member selected here already has a non-null properties dictionary.
			var members = from id in HierarchyMembers.memberLookupByKey.Values where id.BaseKey != null select id;
			foreach (var member in members)
			{
				if (!HierarchyMembers.memberLookupByKey.TryGetValue(member.BaseKey.Value, out var baseMember))
				{
					_logger.Warning("Could not find base key {BaseKey} for member {MemberKey} - {MemberName}", member.BaseKey, member.Key, member.Name);
					continue;
				}
				member.properties["BaseName"] = baseMember.Name;
				member.properties["BaseCaption"] = baseMember.Caption;
			}
		}

		/// <summary>
		/// Checks the mandatory values that this code needs
		/// </summary>
		/// <param name="info"></param>
		private void ValidateMember(MemberInfo info)
		{
			if (info.Name == null)
			{
				throw new ApplicationException(string.Format("Item {0} in {1} has a null {2}.", info.Key, _hierarchy, "Name"));
			}
			if (info.Caption == null)
			{
				throw new ApplicationException(string.Format("Item {0} in {1} has a null {2}.", info.Key, _hierarchy, "Caption"));
			}
		}

		/// <summary>
		/// The fixed MDX properties are written first. Raw properties are then added under their
		/// converted MDX names and overwrite any fixed entry whose name they convert to. This
		/// dictionary is what the alias resolver receives.
		/// </summary>
		private Dictionary<string, string> GetMemberProperties(MemberInfo info, string un, int lvlno, string lvlname)
		{
			var properties = new Dictionary<string, string>();

			properties["MEMBER_UNIQUE_NAME"] = un;
			properties["LEVEL_NUMBER"] = lvlno.ToString(CultureInfo.InvariantCulture);
			properties["LEVEL_UNIQUE_NAME"] = lvlname;
			properties["MEMBER_CAPTION"] = info.Caption;
			properties["MEMBER_NAME"] = info.Name;
			// Key is formatted with the invariant culture, so for example 1234 becomes "1234" with
			// no group separator.
			properties["MEMBER_KEY"] = info.Key.ToString(CultureInfo.InvariantCulture);


			if (info.properties != null)
			{
				foreach (var kvp in info.properties)
				{
					var mdxProperty = _accessor.ConvertLordanorPropertyNameToMdx(kvp.Key, _hierarchy);
					properties[mdxProperty] = kvp.Value?.ToString();
				}
			}

			return properties;
		}

		internal void ReadMembersIntoQueryReaderHandler(Connection conn, string hierarchy, QueryReaderHandler handler)
		{
			// The members are read as a flat list, so this call gives no member a parent or
			// children.
			Read(true);

			var dimension = _accessor.GetHierProp(conn, hierarchy, "DIMENSION_UNIQUE_NAME");

			// Levels are sorted numerically by LEVEL_NUMBER, so index n in the array is the unique
			// name of level n.
			var levels = _accessor.GetHierLevels(conn, hierarchy).OrderBy(l => int.Parse(l["LEVEL_NUMBER"], CultureInfo.InvariantCulture)).Select(l => l["LEVEL_UNIQUE_NAME"]).ToArray();

			// Events come in this order: begin, optional axes info, optional axes, optional cells,
			// end. The cell section is always empty.
			handler.OnBegin();
			if (handler.ReadAxesInfo)
			{
				handler.OnBeforeAxesInfo();
				handler.OnAxesInfo(0, hierarchy, null);
				handler.OnAfterAxesInfo();
			}
			if (handler.ReadAxes)
			{
				handler.OnBeforeAxes();
				ReadMembersIntoQueryReaderHandler(HierarchyMembers.members, dimension, hierarchy, levels, handler);
				handler.OnAfterAxes();
			}
			if (handler.ReadCellData)
			{
				handler.OnBeforeCells();
				handler.OnAfterCells();
			}
			handler.OnEnd();
		}

		private void ReadMembersIntoQueryReaderHandler(IEnumerable<MemberInfo> members, string dimension, string hierarchy, string[] levels, QueryReaderHandler handler)
		{
			var useDimKeys = _accessor.UseDimensionKeys(_conn, hierarchy);

			foreach (var member in members)
			{
				// member.LevelNumber is used directly as an index into levels. A member whose
				// level number is not among the hierarchy's levels throws
				// IndexOutOfRangeException.
				string levelUN = levels[member.LevelNumber];

				var properties = _accessor.CreateMember(levelUN, hierarchy, dimension, member, useDimKeys);
				var displayInfo = member.IsLeaf ? MemberDisplayInfo.None : MemberDisplayInfo.HasChildren;

				handler.OnAxes(0, 0, properties["MEMBER_UNIQUE_NAME"], properties["MEMBER_CAPTION"], levelUN, member.LevelNumber, displayInfo, null);
				// The walk is depth-first, with each member reported before its children.
				if (member.children != null)
				{
					ReadMembersIntoQueryReaderHandler(member.children, dimension, hierarchy, levels, handler);
				}
			}
		}
	}
}
