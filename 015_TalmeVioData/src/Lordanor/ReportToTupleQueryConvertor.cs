/*
 * Adapts the generic report-to-tuple-query conversion to the Lordanor data accessor, which
 * identifies members by integer keys. The overrides give hierarchy member lookup, unique-name
 * building and key parsing, and declare which query features the engine supports. Named sets come
 * from one of two sources: caption tags resolved through the accessor, or stored subsets whose
 * JSON lists member names. Calculated members get keys from a counter set in the constructor, and
 * the accessor is told when calculations have been created.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.Access;

using Newtonsoft.Json;
using TalmeVio.Data.Lordanor.Connect.Web;

namespace TalmeVio.Data.Lordanor
{
	class ReportToTupleQueryConvertor : ReportToTupleQueryConvertor<MemberInfo, int>
	{
		/// <summary>
		/// Next key to hand out for a calculated member; it starts just above the accessor's
		/// reserved keys.
		/// </summary>
		private int _calcMemKey;
		/// <summary>
		/// Unique names of every hierarchy whose dimension has the LORDANOR_TIME_BASED schema flag
		/// set.
		/// </summary>
		private HashSet<string> _timeBasedHiers;

		public ReportToTupleQueryConvertor(DataAccessor accessor, Report rep)
			: base(accessor, rep, null)
		{
			_calcMemKey = LordanorDataAccessor.ReservedMemberKeys.Max() + 1;
			_timeBasedHiers = Accessor.GetDimensions(Connection)
				.Where(d => DataAccessorBase.SchemaStringToBool(d["LORDANOR_TIME_BASED"]))
				.SelectMany(d => Accessor.GetDimHiers(Connection, d["DIMENSION_UNIQUE_NAME"]))
				.Select(h => h["HIERARCHY_UNIQUE_NAME"])
				.ToHashSet();
		}

		private DataAccessor LordanorDataAccessor
		{
			get { return (DataAccessor)Accessor; }
		}

		/// <summary>
		/// Swaps a key that is not current for this report for the key of the current member with
		/// the same name. If no such current member exists, the key is returned unchanged.
		/// </summary>
		private int GetCurrentKey(string hierUn, int key)
		{
			HierarchyMembers<MemberInfo, int> hierMems = GetHierarchyMembers(hierUn);
			MemberInfo mem;
			MemberInfo currentMem;
			if (hierMems.memberLookupByKey.TryGetValue(key, out mem) && !LordanorDataAccessor.IsCurrent(Report, mem) && hierMems.memberLookupByName.TryGetValue(mem.Name, out currentMem) && LordanorDataAccessor.IsCurrent(Report, currentMem))
			{
				return currentMem.Key;
			}
			return key;
		}

		/// <summary>
		/// Resolves a member key from a unique name. When isKey is set and the last name part is an
		/// integer, such as "42", that value is used directly. Otherwise the full unique name is
		/// looked up.
		/// </summary>
		protected override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out int key)
		{
			if(isKey && Int32.TryParse(unParts[unParts.Length - 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out key))
			{
				return true;
			}
			try
			{
				key = GetKeyFromUniqueName(hierUn, memUn);
				return true;
			}
			catch
			{
				// Any failure of the lookup is reported as false rather than thrown.
				key = 0;
				return false;
			}
		}

		protected override string GetUniqueNameFromMember(string hierarchy, MemberInfo member)
		{
			return LordanorDataAccessor.GetMemberUniqueName(Report.Connection, hierarchy, member);
		}

		protected override HierarchyMembers<MemberInfo, int> RetrieveHierarchyMembers(string hierarchy)
		{
			return LordanorDataAccessor.GetHierarchyMembers(Connection, hierarchy);
		}

		public override bool TreatZeroAsEmpty { get { return false; } }
		public override bool SupportsMoreThanTwoAxes { get { return true; } }
		public override bool SupportsMultipleFilterSelections { get { return true; } }
		public override bool SupportsNonEmptyAxes { get { return true; } }
		public override bool SupportsTupleSetOnAxes { get { return true; } }
		public override bool SupportsNativeCalculatedMembers { get { return false; } }
		public override bool SupportsDrillDown { get { return true; } }
		public override bool HierarchiesShowAllMembersIfNoSelections { get { return false; } }
		public override bool AllowDuplicateTuplesInCellset { get { return true; } }

		/// <summary>
		/// int.MinValue serves as the key meaning that nothing is selected.
		/// </summary>
		public override bool IsNoSelection(int key)
		{
			return key == int.MinValue;
		}

		/// <summary>
		/// A new instance is returned on each access; only its key is set.
		/// </summary>
		public override MemberInfo NoSelectionMember { get { return new MemberInfo { Key = int.MinValue }; } }

		public override string GetDefaultMemberForEmptySelections(Axes axis, string hierarchy)
		{
			string defMemUn = base.GetDefaultMemberForEmptySelections(axis, hierarchy);
			// On the column axis, a default member named "*" is treated as no default at all.
			// Other axes keep the base default.
			if(axis == Axes.COLUMNS && Accessor.GetMemberProp(Connection, defMemUn, "MEMBER_NAME") == "*")
			{
				return null;
			}
			else
			{
				return defMemUn;
			}
		}

		/// <summary>
		/// Caption tags count as named sets without any lookup.
		/// </summary>
		protected override bool IsNamedSet(string hierarchy, string caption, out string setName)
		{
			if (DataAccessor.IsCaptionTag(caption))
			{
				setName = Accessor.FixAttributeName(caption, hierarchy);
				return true;
			}

			// Set names are matched ordinally and captions culture-sensitively, both ignoring
			// case; the first match wins.
			Dictionary<string, string> namedSet = Accessor.GetNamedSets(Connection, hierarchy).FirstOrDefault(s => String.Equals(s["SET_NAME"], caption, StringComparison.OrdinalIgnoreCase) || String.Equals(s["SET_CAPTION"], caption, StringComparison.CurrentCultureIgnoreCase));
			if (namedSet != null)
			{
				setName = namedSet["SET_NAME"];
				return true;
			}

			setName = null;
			return false;
		}

		protected override IEnumerable<MemberSelection> GetMemberSelections(NamedSet set)
		{
			string[] parts;
			// A three-part unique name whose last part is a caption tag denotes a tag set on the
			// hierarchy that the first two parts give.
			if (MdxParser.TryParseUniqueNameParts(set.UniqueName, out parts, true) && parts.Length == 3
				&& DataAccessor.IsCaptionTag(parts[2]))
			{
				string hier = FixUniqueNameParts(parts[0], parts[1]);
				string tagCaption = parts[2];
				return GetTagMemberSelections(hier, tagCaption);
			}
			else
			{
				return GetNamedSetMemberSelections(set);
			}
		}

		private IEnumerable<MemberSelection> GetTagMemberSelections(string hier, string tag)
		{
			List<Dictionary<string, string>> tagMembers = Accessor.GetTagMembers(Connection, hier, tag);
			foreach(Dictionary<string, string> tagMember in tagMembers)
			{
				Member mem = Accessor.InitMember(Connection, tagMember["MEMBER_UNIQUE_NAME"]);
				yield return new MemberSelection(mem, MemberSelectionType.Member, 0);
			}
		}

		/// <summary>
		/// The set's DIMENSIONS property names the hierarchy, and its JSON property holds the
		/// member names. This method is an iterator, so nothing is fetched until the result is
		/// enumerated.
		/// </summary>
		private IEnumerable<MemberSelection> GetNamedSetMemberSelections(NamedSet set)
		{
			Dictionary<string, string> setProps = Accessor.GetNamedSetProps(Connection, set.UniqueName);
			string hier = setProps["DIMENSIONS"];
			SubsetInfo subset = JsonConvert.DeserializeObject<SubsetInfo>(setProps["JSON"]);
			HierarchyMembers<MemberInfo, int> hierMems = GetHierarchyMembers(hier);
			foreach (string mUn in subset.members)
			{
				MemberInfo memberInfo;
				// Names that are not found in the hierarchy are skipped without error.
				if (hierMems.memberLookupByName.TryGetValue(mUn, out memberInfo))
				{
					string memberUniqueName = LordanorDataAccessor.GetMemberUniqueName(Report.Connection, hier, memberInfo);
					Member mem = Accessor.InitMember(Connection, memberUniqueName);
					yield return new MemberSelection(mem, MemberSelectionType.Member, 0);
				}
			}
		}

		/// <summary>
		/// Each call uses up one key from the counter. A root member gets level 1, and a child of a
		/// level-2 parent gets level 3.
		/// </summary>
		protected override MemberInfo CreateCalculatedMember(string caption, MemberInfo parent)
		{
			int key = _calcMemKey++;
			return new MemberInfo { Key = key, Caption = caption, parent = parent, Level = parent == null ? 1 : parent.Level + 1 };
		}

		/// <summary>
		/// Forwards the event so that the accessor's subscribers are notified.
		/// </summary>
		protected override void CalculationsCreated(CalculationsCreatedEventArgs e)
		{
			LordanorDataAccessor.FireCalculationsCreated(e);
		}
	}
}
