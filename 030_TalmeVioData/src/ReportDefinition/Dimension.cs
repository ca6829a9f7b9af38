using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// This class is the representation of an MS Analysis Services Dimension in the client
    /// In multidrags a list of Dimensions is allowed
    /// </summary>
    [DebuggerDisplay("{UniqueName}")]
    public class Dimension : OlapObject, IDrillable
    {
        #region Properties

        /// <summary>
        /// Every child collection gets this dimension as Parent, so code that walks up from a
        /// member set, drill or subtotal can reach the dimension and its axis.
        /// </summary>
        public Dimension()
        {
            MemberSets = new MemberSetCollection("membersets");
            SetFunctions = new SetFunctionCollection();
            ServerCalculatedMembers = new ServerCalculatedMemberCollection("servercalculatedmembers");
            MemberProperties = new MemberPropertyCollection("memberproperties");
            Subtotal = new Subtotal();
            DrilledMembers = new DrilledMemberCollection("drilledmembers");
            DrilledMembersAsym = new DrilledMemberAsymmetricCollection("drilledmembersasym");
            DrillAndReplaceMembers = new MemberSet();

            MemberSets.Parent = this;
            SetFunctions.Parent = this;
            ServerCalculatedMembers.Parent = this;
            MemberProperties.Parent = this;
            Subtotal.Parent = this;
            DrillAndReplaceMembers.Parent = this;
            DrilledMembers.Parent = this;
            DrilledMembersAsym.Parent = this;

            HiddenLevels = new List<string>();

            Visible = true;
            NonEmpty = false;
            // -1 means no drill level limit; IsEmpty and WriteXml both test for exactly -1, so any
            // other default would always be written out.
            DrillLevelLimit = -1;

            // By default the element is written even when nothing is set; when cleared, empty
            // dimensions are left out of the saved XML.
            WriteIfEmpty = true;
        }

        /// <summary>
        /// Gets/Sets the provider id of the dimension
        /// </summary>
        public string ProviderId { get; set; }

        /// <summary>
        /// Gets/Sets the default member
        /// </summary>
        public string DefaultMember { get; set; }

        /// <summary>
        /// Gets/Sets the dimension's all member.
        /// </summary>
        public string AllMember { get; set; }

        /// <summary>
        /// Gets the Dimension uniquename, this is the string for the cube dimension
        /// </summary>
        public string DimensionUniqueName { get; set; }

        public bool Visible { get; set; }

        public bool NonEmpty { get; set; }

        public bool IsParentChild { get; set; }

        public bool IsAttribute { get; set; }

        /// <summary>
        /// A dimension counts as a user hierarchy only when it is neither parent-child nor
        /// attribute.
        /// </summary>
        public bool IsUser { get { return !IsParentChild && !IsAttribute; } }

        public bool SingleMembersOnFilters { get; set; }

        public bool SingleMembers
        {
            get
            {
                // The single-member rule applies only while the dimension sits on the Filters
                // axis; a dimension not yet in a collection, or in one with no axis, returns
                // false.
                return SingleMembersOnFilters && Dimensions != null && Dimensions.Axis != null && Dimensions.Axis.ID == Axes.Filters;
            }
        }

        public DimensionTypes DimensionType { get; set; }

        public DrilledMemberCollection DrilledMembers { get; private set; }

        public DrilledMemberAsymmetricCollection DrilledMembersAsym { get; private set; }

        // Members to drill and replace with.
        public MemberSet DrillAndReplaceMembers { get; private set; }

        public bool DrillMembersBeforeApplyingSetFunctions { get; set; }

        public bool DrillHierarchyReversed { get; set; }

        public int DrillLevelLimit { get; set; }

        public MemberSetCollection MemberSets { get; private set; }

        /// <summary>
        /// A getter with a side effect: if there are no member sets, an empty one is added so
        /// callers always get the first set's selections.
        /// </summary>
        public MemberSelectionCollection MemberSelections
        {
            get
            {
                if (MemberSets.Count == 0)
                {
                    MemberSets.Add(new MemberSet());
                }
                return MemberSets[0].MemberSelections;
            }
        }

        public MemberPropertyCollection MemberProperties { get; private set; }

        /// <summary>
        /// The selections of every member set, in set order (old-format readers look members up here).
        /// </summary>
        public List<MemberSelection> CombinedMemberSelections => MemberSets.SelectMany(set => set.MemberSelections).ToList();

        private List<MemberSelection> _defaultMembers;

        /// <summary>
        /// Selections that stand for the members the dimension defaults to: at first its default
        /// member (when it has one), then those added, in order.
        /// </summary>
        public List<MemberSelection> DefaultMembers
        {
            get
            {
                if (_defaultMembers == null)
                {
                    _defaultMembers = new List<MemberSelection>();
                    if (!string.IsNullOrEmpty(DefaultMember))
                        _defaultMembers.Add(new MemberSelection(new Member { UniqueName = DefaultMember }, MemberSelectionType.Member, 0));
                }
                return _defaultMembers;
            }
        }

        /// <summary>
        /// Attribute named by an old (V5) book's parents attribution for this dimension.
        /// </summary>
        public string ParentsAttr { get; set; }

        /// <summary>
        /// Attribute named by an old (V5) book's ordering attribution for this dimension.
        /// </summary>
        public string OrderingAttr { get; set; }

        /// <summary>
        /// Measures an old (V5) book's sort measure is looked up in, by position or path.
        /// </summary>
        public List<Element> ReportMeasures { get; } = new List<Element>();

        /// <summary>
        /// Indicates if dimension selections should be fed into Filters
        /// </summary>
        public bool FeedInToFilters { get; set; }

        public bool FilterAfterDrill { get; set; }

        /// <summary>
        /// Gets/Sets the mdx selections for this Dimension overriding standard
        /// generation from set selections. Ignored if empty
        /// </summary>
        public string MdxOverride { get; set; }

        /// <summary>
        /// Gets/Sets the  method of handling which way the mdx override will be applied
        /// to the underlying selections.  See MdxOverrideMethods
        /// </summary>
        public MdxOverrideMethods MdxOverrideMethod { get; set; }

        /// <summary>
        /// Gets server calculated members that are specific to this report.
        /// </summary>
        public ServerCalculatedMemberCollection ServerCalculatedMembers { get; private set; }

        /// <summary>
        /// Gets/Sets SetFunctions
        /// </summary>
        public SetFunctionCollection SetFunctions { get; private set; }

        public AggregateTypes AggregateFunction { get; set; }

        /// <summary>
        /// Gets Subtotal object.
        /// </summary>
        public Subtotal Subtotal { get; private set; }

        /// <summary>
        /// Returns true if the dimension as any members selected which are custom.
        /// </summary>
        /// <remarks>
        /// Ignores specified members as these can be replaced with selection of all existing members.
        /// </remarks>
        public bool HasCustomSelectionItems
        {
            get
            {
                // True as soon as any selection in any member set is custom; members in the same
                // set that are not custom do not matter.
                return MemberSets.SelectMany(set => set.MemberSelections, (set, sel) => new { set, sel }).Where(a => a.sel.IsCustom).Select(a => a.sel).FirstOrDefault() != null;
            }
        }

        public List<string> HiddenLevels { get; private set; }

        /// <summary>
        /// Null until the dimension is added to a DimensionCollection, so axis-related members need
        /// a parent before they can be used.
        /// </summary>
        public DimensionCollection Dimensions
        {
            get { return Parent as DimensionCollection; }
        }

        #endregion

        #region ToString

        /// <summary>
        /// If no caption, will return the unique name.  The caption should be taken off
        /// the connection in the first instance, but if it is null (as is the case with
        /// the currency cubes) then it will return the unique name.
        /// </summary>
        public override string ToString()
        {
            return Caption ?? UniqueName;
        }

        #endregion

        #region ClearSelection

        /// <summary>
        /// Clears the selected members, properties and clears hierarchy.
        /// </summary>
        public void Clear()
        {
            ClearMemberSelections();
            MemberProperties.Clear();

            Subtotal.Clear();

            HiddenLevels.Clear();
        }

        /// <summary>
        /// Clears selections, drills, set functions, server calculated members, NonEmpty and the
        /// MDX override. Properties, subtotal and hidden levels stay, and so do DrillLevelLimit,
        /// AggregateFunction and the visibility flags.
        /// </summary>
        public void ClearMemberSelections()
        {
            MemberSets.Clear();
            ClearDrills();

            SetFunctions.Clear();
            ServerCalculatedMembers.Clear();
            NonEmpty = false;
            MdxOverride = null;
        }

        public void ClearDrills()
        {
            ReportExtensions.ClearDrills(this);
        }

        /// <summary>
        /// Adds a member to the collection of members to drill into
        /// </summary>
        /// <param name="MemToDrill">Member</param>
        public void DrillMember(DrilledMember MemToDrill)
        {
            ReportExtensions.DrillMember((IDrillable)this, MemToDrill);
        }

        public void DrillMember(DrilledMemberAsymmetric MemToDrill)
        {
            ReportExtensions.DrillMember((IDrillable)this, MemToDrill);
        }

        #endregion ClearSelection

        #region Move dimensions between axes

        /// <summary>
        /// Moves this from its current axis to the specified axis, to the end of the list
        /// </summary>
        /// <param name="Axis">Axis to move to</param>
        public void Move(Axes Axis)
        {
            // An empty string means insert at the end of the target axis.
            Move(Axis, string.Empty);
        }

        public void Move(Axes axis, Dimension insertBefore)
        {
            // Null is also treated as insert at the end, because the string overload checks
            // IsNullOrEmpty.
            Move(axis, (insertBefore == null) ? null : insertBefore.UniqueName);
        }

        /// <summary>
        /// Moves this from its current axis to the specified axis
        /// </summary>
        /// <param name="axis">Axis to move to</param>
        /// <param name="insertBeforeUniqueName">UniqueName of dimension to insert before, or empty string to insert at end.</param>
        public void Move(Axes axis, string insertBeforeUniqueName)
        {
            // The target collection is looked up before removal, because Remove clears the link to
            // this axis through Dimensions.
            DimensionCollection otherAxisDims = Dimensions.Axis.Axes[axis].Dimensions;

            // Remove from this axis
            Dimensions.Remove(this);

            if (string.IsNullOrEmpty(insertBeforeUniqueName))
            {
                otherAxisDims.Add(this);
            }
            else
            {
                // The name is searched for after this dimension has been removed, so the index is
                // correct even when moving within the same axis.
                int idx = otherAxisDims.FindIndex(d => d.UniqueName == insertBeforeUniqueName);
                // An unknown insert-before name falls back to appending instead of throwing.
                if (idx == -1)
                {
                    otherAxisDims.Add(this);
                }
                else
                {
                    otherAxisDims.Insert(idx, this);
                }
            }
        }

        /// <summary>
        /// Swap this dimension with another.
        /// </summary>
        /// <remarks>
        /// This preserves the hierarchical position of the key within the report, while swapping the actual positions.
        /// </remarks>
        public void Swap(Dimension dim)
        {
            // Both dimensions must belong to a collection on an axis, otherwise this throws a
            // NullReferenceException.
            DimensionCollection thisAxisCollection = Dimensions;
            DimensionCollection otherAxisCollection = dim.Dimensions;
            Axes thisAxis = thisAxisCollection.Axis.ID;
            Axes otherAxis = otherAxisCollection.Axis.ID;
            int thisIndex = thisAxisCollection.IndexOf(this);
            int otherIndex = otherAxisCollection.IndexOf(dim);

            thisAxisCollection.Remove(this);
            otherAxisCollection.Remove(dim);

            // On the same axis, removing both items shifts indexes, so the lower index is filled
            // first. For example, indexes 1 and 3 on a list of 5: after both removals the list has
            // 3 items, inserting at 1 and then at 3 puts each item back in the other's position.
            if (thisAxis == otherAxis)
            {
                if (thisIndex > otherIndex)
                {
                    otherAxisCollection.Insert(otherIndex, this);
                    thisAxisCollection.Insert(thisIndex, dim);
                }
                else
                {
                    thisAxisCollection.Insert(thisIndex, dim);
                    otherAxisCollection.Insert(otherIndex, this);
                }
            }
            else
            {
                thisAxisCollection.Insert(thisIndex, dim);
                otherAxisCollection.Insert(otherIndex, this);
            }
        }

        #endregion

        /// <summary>
        /// Get the next KPI selection type in a recommended order PriorValue ActualValue IsGood then Trend.  Returns None if complete
        /// </summary>
        /// <param name="strKpiUniqueName">Unique name of the KPI to check</param>
        /// <returns>Next KPI type or None if complete.</returns>
        public KpiParts? GetNextKpiSelectionType(string strKpiUniqueName)
        {
            // One flag per KpiParts value, indexed by the enum's integer value, so the enum must
            // have exactly four values numbered 0 to 3.
            bool[] selected = new bool[4];
            foreach (MemberSelection sel in MemberSelections)
            {
                if (sel.Item is Kpi rsKpi && rsKpi.UniqueName == strKpiUniqueName)
                {
                    selected[(int)rsKpi.Part] = true;
                }
            }

            // The first part not yet selected is returned, in enum order.
            for (int i = 0; i < selected.Length; i++)
            {
                if (!selected[i])
                {
                    return (KpiParts)i;
                }
            }

            // Null means every part of this KPI is already selected.
            return default(KpiParts?);
        }

        /// <summary>
        /// Single-letter codes used in the saved XML. An unknown or empty code reads as None, and
        /// ValidateVariables may then change it.
        /// </summary>
        private MdxOverrideMethods MdxOverrideMethodFromString(string method)
        {
            switch (method)
            {
                case "E":
                    return MdxOverrideMethods.WholeDimension;
                case "N":
                    return MdxOverrideMethods.InnerSet;
                case "S":
                    return MdxOverrideMethods.SingleMember;
                default:
                    return MdxOverrideMethods.None;
            }
        }

        /// <summary>
        /// Must stay the inverse of MdxOverrideMethodFromString; None is written as an empty
        /// string.
        /// </summary>
        private string MdxOverrideMethodToString(MdxOverrideMethods method)
        {
            switch (method)
            {
                case MdxOverrideMethods.WholeDimension:
                    return "E";
                case MdxOverrideMethods.InnerSet:
                    return "N";
                case MdxOverrideMethods.SingleMember:
                    return "S";
                case MdxOverrideMethods.None:
                    return "";
                default:
                    throw new ArgumentException("Invalid MdxOverrideMethods");
            }
        }

        internal bool WriteIfEmpty { get; set; }

        public bool IsEmpty
        {
            get
            {
                // Empty means there is nothing worth saving. An MDX override counts only when both
                // its method and its text are set, the same test WriteXml uses. Visible, NonEmpty
                // and the flag properties are not checked.
                return !(MemberSets.SelectMany(set => set.MemberSelections, (set, sel) => sel).Any()) &&
                        !MemberProperties.Any() &&
                        !SetFunctions.Any() &&
                        !DrilledMembers.Any() &&
                        !DrillAndReplaceMembers.MemberSelections.Any() &&
                        !DrillAndReplaceMembers.SetFunctions.Any() &&
                        !DrilledMembersAsym.Any() &&
                        !ServerCalculatedMembers.Any() &&
                        (MdxOverrideMethod == MdxOverrideMethods.None || MdxOverride.IsNullOrEmpty()) &&
                        (AggregateFunction == AggregateTypes.Default &&
                        Subtotal.AggregateFunction == AggregateTypes.Default &&
                        !HiddenLevels.Any() &&
                        DrillLevelLimit == -1);
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            // Only dimensions that were explicitly marked as not written when empty are skipped.
            if (!WriteIfEmpty && IsEmpty)
            {
                return;
            }

            writer.WriteStartElement("dimension");

            if (!ProviderId.IsNullOrEmpty())
                writer.WriteElementString("providerId", ProviderId);

            writer.WriteElementString("uniquename", UniqueName);
            writer.WriteElementString("FeedInToFilters", FeedInToFilters.ToXml());
            writer.WriteElementString("filterafterdrill", FilterAfterDrill.ToXml());

            // Aggregate function is explicit
            if (AggregateFunction != AggregateTypes.Default)
            {
                // Written as the enum's integer value; ReadXml also accepts the enum name.
                writer.WriteElementString("aggregatetype", ((int)AggregateFunction).ToString());
            }
               
            // write the visible flag
            writer.WriteElementString("visible", SerialisableObject.BoolToString(Visible));

            // write nonempty
            writer.WriteElementString("nonempty", SerialisableObject.BoolToString(NonEmpty));

            ServerCalculatedMembers.WriteXml(writer);

            // Method and text are written only as a pair. The element names use the spelling
            // "overide", and ReadXml must match it.
            if (MdxOverrideMethod != MdxOverrideMethods.None && !string.IsNullOrEmpty(MdxOverride))
            {
                writer.WriteElementString("mdxoveridemethod", MdxOverrideMethodToString(MdxOverrideMethod));
                writer.WriteElementString("mdxoveride", MdxOverride);
            }

            DrilledMembers.WriteXml(writer);
            DrilledMembersAsym.WriteXml(writer);

            // Wrapper element; ReadXml steps into it and out of it with a plain Read before and
            // after the inner member set.
            writer.WriteStartElement("drillandreplacemembers");
            DrillAndReplaceMembers.WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteElementString("drillmembersbeforesetfunctions", SerialisableObject.BoolToString(DrillMembersBeforeApplyingSetFunctions));
            writer.WriteElementString("drillhierarchyreversed", SerialisableObject.BoolToString(DrillHierarchyReversed));
            if (DrillLevelLimit != -1)
            {
                writer.WriteElementString("drilllevellimit", DrillLevelLimit.ToString());
            }

            writer.WriteElementString("singlememonfilt", SerialisableObject.BoolToString(SingleMembersOnFilters));

            SetFunctions.WriteXml(writer);
            MemberSets.WriteXml(writer);
            MemberProperties.WriteXml(writer);

            Subtotal.WriteXml(writer);

            HiddenLevels.WriteXml(writer, "hiddenlevels", "hiddenlevel");

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // Clear down existing configuration
            Clear();

            if (reader.LocalName != "dimension") throw new Exception("Unexpected Node");

            // empty element? exit
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();

            // The loop stops only on the closing dimension element. Every case must move the
            // reader forward, or this loops forever.
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "dimension":
                        reader.Read();
                        // Makes the override method agree with the override text after everything
                        // has been read, because the two elements can come in either order.
                        ValidateVariables();
                        return;
                    case "providerId":
                        ProviderId = reader.ReadElementContentAsString();
                        break;
                    case "uniquename":
                        UniqueName = reader.ReadElementContentAsString();
                        break;
                    case "FeedInToFilters":
                        FeedInToFilters = reader.ReadElementContentAsString().BoolFromXml();
                        break;
                    case "filterafterdrill":
                        FilterAfterDrill = reader.ReadElementContentAsString().BoolFromXml();
                        break;
                    // Older "tag" element: any tag containing HIDDEN makes the dimension
                    // invisible.
                    case "tag":
                        string tag = reader.ReadElementContentAsString();
                        Visible = string.IsNullOrEmpty(tag) || !tag.Contains("HIDDEN");
                        break;
                    case "visible":
                        Visible = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "nonempty":
                        NonEmpty = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "servercalculatedmembers":
                        ServerCalculatedMembers.ReadXml(reader);
                        break;
                    case "mdxoveridemethod":
                        MdxOverrideMethod = MdxOverrideMethodFromString(reader.ReadElementContentAsString());
                        break;
                    case "drilledmembers":
                        DrilledMembers.ReadXml(reader);
                        break;
                    case "drilledmembersasym":
                        DrilledMembersAsym.ReadXml(reader);
                        break;
                    case "drillandreplacemembers":
                        reader.Read();
                        DrillAndReplaceMembers.ReadXml(reader);
                        reader.Read();
                        break;
                    case "drillmembersbeforesetfunctions":
                        DrillMembersBeforeApplyingSetFunctions = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "drillhierarchyreversed":
                        DrillHierarchyReversed = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "drilllevellimit":
                        // Throws if the content is not an integer.
                        DrillLevelLimit = reader.ReadElementContentAsInt();
                        break;
                    case "singlememonfilt":
                        SingleMembersOnFilters = SerialisableObject.IsTrue(reader.ReadElementContentAsString());
                        break;
                    // Set functions are saved under the "sets" element name, not "setfunctions".
                    case "sets":
                        SetFunctions.ReadXml(reader);
                        break;
                    case "membersets":
                        MemberSets.ReadXml(reader);
                        break;
                    case "memberproperties":
                        MemberProperties.ReadXml(reader);
                        break;
                    case "mdxoveride":
                        MdxOverride = reader.ReadElementContentAsString();
                        break;
                    case "aggregatetype":
                        string functionType = reader.ReadElementContentAsString();
                        if (!string.IsNullOrEmpty(functionType))
                        {
                            int typeInt;
                            if (int.TryParse(functionType, out typeInt))
                            {
                                this.AggregateFunction = (AggregateTypes)typeInt;
                            }
                            else
                            {
                                this.AggregateFunction = Enum.ParseEnum<AggregateTypes>(functionType, true);
                            }
                        }
                        break;
                    case "subtotal":
                        Subtotal.ReadXml(reader);
                        break;
                    case "hiddenlevels":
                        HiddenLevels.ReadXml(reader, "hiddenlevels", "hiddenlevel");
                        break;
                    default:
                        ReadUnknownElement(reader);
                        break;
                }
            }
        }

        private void ValidateVariables()
        {
            // An override with no text is switched off. Any text with a method other than InnerSet
            // becomes WholeDimension, so SingleMember is never kept after loading.
            if (string.IsNullOrEmpty(MdxOverride))
            {
                MdxOverrideMethod = MdxOverrideMethods.None;
            }
            else
            {
                if (MdxOverrideMethod != MdxOverrideMethods.InnerSet)
                    MdxOverrideMethod = MdxOverrideMethods.WholeDimension;
            }
        }

        /// <summary>
        /// Copies only member sets, drills, drill-and-replace members and NonEmpty. Set functions,
        /// properties, subtotal and flags stay as they were on the target.
        /// </summary>
        public void CopyFrom(Dimension oSourceDim)
        {
            MemberSets.Clear();

            // Each set is added before being filled so it has its parent when CopyFrom runs.
            foreach (MemberSet sourceSet in oSourceDim.MemberSets)
            {
                MemberSet ms = new MemberSet();
                MemberSets.Add(ms);
                ms.CopyFrom(sourceSet);
            }

            DrilledMembers.Clear();
            // New drill objects are created so the two dimensions share no drill instances; the
            // OuterMembers array is still shared.
            DrilledMembers.AddRange(oSourceDim.DrilledMembers.Select(sourceMem => new DrilledMember(sourceMem.Level, sourceMem.UniqueName)));

            DrilledMembersAsym.Clear();
            DrilledMembersAsym.AddRange(oSourceDim.DrilledMembersAsym.Select(sourceMem => new DrilledMemberAsymmetric(sourceMem.Level, sourceMem.UniqueName, sourceMem.OuterMembers)));

            DrillAndReplaceMembers.CopyFrom(oSourceDim.DrillAndReplaceMembers);

            NonEmpty = oSourceDim.NonEmpty;
        }

        /// <summary>
        /// Get all the Set Functions (on the dimension and on each set within the dimension).  Does recursively (eg got to a set within a set).
        /// </summary>
        /// <param name="match">Predicate to filter them by</param>
        /// <returns>Iteratable of the functions</returns>
        public IEnumerable<SetFunction> FindAllSetsRecursive(Predicate<SetFunction> match)
        {
            // Functions inside member sets are yielded before the dimension-level functions.
            foreach (MemberSet set in MemberSets)
            {
                foreach (SetFunction sf in set.SetFunctions.FindAllRecursive(match))
                {
                    yield return sf;
                }
            }
            foreach (SetFunction sf in SetFunctions.FindAllRecursive(match))
            {
                yield return sf;
            }
        }

        /// <summary>
        /// Get the dimension immediately outside this one within the same axis if present.
        /// </summary>
        /// <param name="outerDim">Outer dimension</param>
        /// <returns>True if there is an outer dimension</returns>
        public bool TryGetOuterDimension(out Dimension outerDim)
        {
            DimensionCollection parentCollection = Dimensions;

            if (parentCollection != null)
            {
                int index = parentCollection.IndexOf(this);

                // Index 0 is the outermost position; a dimension not found in its parent (-1)
                // would throw here.
                if (index != 0)
                {
                    outerDim = parentCollection[index - 1];
                }
                else
                {
                    outerDim = null;
                }
            }
            else
            {
                outerDim = null;
            }

            return outerDim != null;
        }

        /// <summary>
        /// Get the dimension immediately inside this one within the same axis if present.
        /// </summary>
        /// <param name="innerDim">Inner dimension</param>
        /// <returns>True if there is an inner dimension</returns>
        public bool TryGetInnerDimension(out Dimension innerDim)
        {
            DimensionCollection parentCollection = Dimensions;

            if (parentCollection != null)
            {
                int index = parentCollection.IndexOf(this);

                // The last index is the innermost position on the axis.
                if (index != parentCollection.Count - 1)
                {
                    innerDim = parentCollection[index + 1];
                }
                else
                {
                    innerDim = null;
                }
            }
            else
            {
                innerDim = null;
            }

            return innerDim != null;
        }
    }
}
