/*
 * Turns a report definition into a tuple query, specialising the generic convertor for integer
 * member keys and MemberInfo members. Unique names are resolved to keys through the accessor. A
 * key whose member is not current for the report is swapped for a current member with the same
 * name. Named sets are resolved either as caption tags listed by the accessor, or as server sets
 * whose JSON lists member names. Calculated members get keys counting up from above the reserved
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.ReportDefinition;
using MDXParser = TalmeVio.Data.Mdx.MdxParser;
using TalmeVio.Data.Mdx;
using System.Data;

using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.Lordanor {
  class ReportToTupleQueryConvertor : TalmeVio.Data.MultidimensionalQuery.ReportToTupleQueryConvertor<MemberInfo, int> {
    
    /// <summary>
    /// Each CreateCalculatedMember call takes this value and adds one, so calculated keys stay
    /// above the reserved ones.
    /// </summary>
    private int _calcMemKey;
    /// <summary>
    /// Holds the unique names of every hierarchy in a dimension flagged LORDANOR_TIME_BASED,
    /// gathered once at construction.
    /// </summary>
    private readonly HashSet<string> _timeBasedHiers;

    public ReportToTupleQueryConvertor(LordanorDataAccessor accessor, ReportDefinition.Report rep) : base(accessor, rep, null) {
      // For example, with reserved keys up to 5, the first calculated member gets key 6 and the
      // next gets 7.
      _calcMemKey = LordanorDataAccessor.ReservedMemberKeys.Max() + 1;
      _timeBasedHiers = Accessor.GetDimensions(Connection)
                            .Where(d => AccessorBase.SchemaStringToBool(d["LORDANOR_TIME_BASED"]))
                            .SelectMany(d => Accessor.GetDimHiers(Connection, d["DIMENSION_UNIQUE_NAME"]))
                            .Select(h => h["HIERARCHY_UNIQUE_NAME"]).ToHashSet();

    }

    private LordanorDataAccessor LordanorDataAccessor => (LordanorDataAccessor)Accessor;

    /// <summary>
    /// If the key's member is not current for the report and a member with the same name is, that
    /// member's key is returned. For example, key 12 named X is not current while the X member with
    /// key 30 is, so the result is 30. In all other cases the input key comes back unchanged.
    /// </summary>
    private int GetCurrentKey(string hierUn, int key) {
      var hierMembers = GetHierarchyMembers(hierUn);
      if (hierMembers.memberLookupByKey.TryGetValue(key, out var calcMember)) {
        if (!LordanorDataAccessor.IsCurrent(Report, calcMember)) {
          if (hierMembers.memberLookupByName.TryGetValue(calcMember.Name, out var member)) {
            if (LordanorDataAccessor.IsCurrent(Report, member)) {
              return member.Key;
            }
          }
        }
      }
      return key;
    }

    protected internal override int GetKeyFromUniqueName(string hierUn, string un) {
      return GetCurrentKey(hierUn, LordanorDataAccessor.GetKeyFromUniqueName(Connection, un));
    }

    protected internal override bool TryGetKeyFromString(string hierUn, string memUn, string[] unParts, bool isKey, out int key) {
      // A numeric last part is used as the key directly, skipping the current-member swap.
      if (isKey && int.TryParse(unParts[unParts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out key)) return true;

      try {
        key = GetKeyFromUniqueName(hierUn, memUn);
        return true;
      } catch {
        key = 0;
        return false;
      }
    }

    protected internal override string GetUniqueNameFromMember(string hierarchy, MemberInfo member) {
      return LordanorDataAccessor.GetMemberUniqueName(Report.Connection, hierarchy, member);
    }
    protected override HierarchyMembers<MemberInfo, int> RetrieveHierarchyMembers(string hierarchy) {
      return LordanorDataAccessor.GetHierarchyMembers(Connection, hierarchy);
    }

    public override bool TreatZeroAsEmpty => false;

    /// <summary>
    /// Whether this convertor supports more than two axes
    /// </summary>
    public override bool SupportsMoreThanTwoAxes => true;

    /// <summary>
    /// Whether this report convertor supports filters that select multiple values on all axes
    /// </summary>
    public override bool SupportsMultipleFilterSelections => true;

    /// <summary>
    /// Whether this convertor supports non-empty axes
    /// </summary>
    public override bool SupportsNonEmptyAxes => true;

    /// <summary>
    /// Whether the convertor supports specific members on the axes (other than for measures)
    /// </summary>
    public override bool SupportsTupleSetOnAxes => true;

    /// <summary>
    /// Whether this convertor supports user calculations
    /// </summary>
    public override bool SupportsNativeCalculatedMembers => false;

    public override bool SupportsDrillDown => true;

    public override bool HierarchiesShowAllMembersIfNoSelections => false;

    public override bool AllowDuplicateTuplesInCellset => true;

    /// <summary>
    /// int.MinValue is the no-selection marker, matching NoSelectionMember.
    /// </summary>
    public override bool IsNoSelection(int key) => key == int.MinValue;

    public override MemberInfo NoSelectionMember => new MemberInfo{Key = int.MinValue};

    public override string GetDefaultMemberForEmptySelections(Axes axis, string hierarchy) {
      var per = base.GetDefaultMemberForEmptySelections(axis, hierarchy);
      // On the column axis, a default member named "*" is dropped and null is returned instead.
      if (axis == Axes.Columns && Accessor.GetMemberProp(Connection, per, "MEMBER_NAME") == "*")
        return null;
      return per;
    }

    protected internal override bool IsServerNamedSet(string hierarchy, string caption, out string setName) {
      if (LordanorDataAccessor.IsCaptionTag(caption)) {
        setName = Accessor.FixAttributeName(caption, hierarchy);
        return true;
      }

      // Only named sets carrying a JSON property count. The first set whose name matches ignoring
      // case, or whose caption matches ignoring case under the current culture, wins.
      var s = Accessor.GetNamedSets(Connection, hierarchy).Where(set => set.ContainsKey("JSON")).FirstOrDefault(s => string.Equals(s["SET_NAME"], caption, StringComparison.OrdinalIgnoreCase) || string.Equals(s["SET_CAPTION"], caption, StringComparison.CurrentCultureIgnoreCase));
      if (s is not null) {
        setName = s["SET_NAME"];
        return true;
      }

      setName = null;
      return false;
    }

    protected internal override IEnumerable<MemberSelection> GetMemberSelections(NamedSet set) {
      if (MDXParser.TryParseUniqueNameParts(set.UniqueName, out var parts, true)) {
        // A three-part name that ends in a caption tag denotes a tag set, and its hierarchy is
        // rebuilt from the first two parts.
        if (parts.Length == 3 && LordanorDataAccessor.IsCaptionTag(parts[2])) {
          var hier = FixUniqueNameParts(new[] { parts[0], parts[1] });
          var tag = parts[2];
          return GetTagMemberSelections(hier, tag);
        }
      }

      return GetNamedSetMemberSelections(set);
    }

    /// <summary>
    /// The accessor is queried only when the caller enumerates, and each returned row becomes one
    /// selection.
    /// </summary>
    private IEnumerable<MemberSelection> GetTagMemberSelections(string hier, string tag) {
      var rows = Accessor.GetTagMembers(Connection, hier, tag);
      foreach (var row in rows) {
        var member = Accessor.InitMember(Connection, row["MEMBER_UNIQUE_NAME"]);
        yield return new MemberSelection(member);
      }
    }

    private IEnumerable<MemberSelection> GetNamedSetMemberSelections(NamedSet set) {
      var setInfoRow = Accessor.GetNamedSetProps(Connection, set.UniqueName);
      var hier = setInfoRow["DIMENSIONS"];
      var setInfo = JsonConvert.DeserializeObject<SubsetInfo>(setInfoRow["JSON"]);
      var hierMems = GetHierarchyMembers(hier);
      // Members are listed by name in the JSON, and names not found in the hierarchy are skipped
      // without error.
      foreach (var member in setInfo.members) {
        if (hierMems.memberLookupByName.TryGetValue(member, out var mi)) {
          var memberUn = LordanorDataAccessor.GetMemberUniqueName(Report.Connection, hier, mi);
          var m = Accessor.InitMember(Connection, memberUn);
          yield return new MemberSelection(m);
        }
      }
    }

    /// <summary>
    /// A root calculation gets level 1; any other sits one level below its parent.
    /// </summary>
    protected internal override MemberInfo CreateCalculatedMember(string caption, MemberInfo parent) {
      var key = _calcMemKey++;
      var member = new MemberInfo {
        Key = key,
        Name = caption,
        Caption = caption,
        parent = parent,
        Level = parent == null ? 1 : parent.Level + 1
      };
      return member;
    }

    protected override void CalculationsCreated(CalculationsCreatedEventArgs e) {
      LordanorDataAccessor.FireCalculationsCreated(e);
    }
  }
}
