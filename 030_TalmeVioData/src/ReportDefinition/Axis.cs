using System;

namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// One axis of the report with its dimensions, drills, set functions and MDX options. Its child
  /// collections point back to it as Parent.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ID}")]
  public class Axis : ReportObject, IDrillable
  {
    /// <summary>
    /// Filters first, then the query axes in position order. Unused and User are left out.
    /// </summary>
    public static Axes[] ReportAxes = new Axes[] { TalmeVio.Data.ReportDefinition.Axes.Filters, TalmeVio.Data.ReportDefinition.Axes.Columns, TalmeVio.Data.ReportDefinition.Axes.Rows, TalmeVio.Data.ReportDefinition.Axes.Pages, TalmeVio.Data.ReportDefinition.Axes.Sections, TalmeVio.Data.ReportDefinition.Axes.Chapters, TalmeVio.Data.ReportDefinition.Axes.Axis5 };

    /// <summary>
    /// In position order from 0 to 5. GetNextAxis depends on this order.
    /// </summary>
    public static Axes[] QueryAxes = new Axes[] { TalmeVio.Data.ReportDefinition.Axes.Columns, TalmeVio.Data.ReportDefinition.Axes.Rows, TalmeVio.Data.ReportDefinition.Axes.Pages, TalmeVio.Data.ReportDefinition.Axes.Sections, TalmeVio.Data.ReportDefinition.Axes.Chapters, TalmeVio.Data.ReportDefinition.Axes.Axis5 };

    public Axis()
    {
      Dimensions = new DimensionCollection("dimensions");
      MemberSets = new MemberSetCollection("membersets");
      SetFunctions = new SetFunctionCollection();
      Paging = new Paging();
      DrilledMembers = new DrilledMemberCollection("drilledmembers");
      DrilledMembersAsym = new DrilledMemberAsymmetricCollection("drilledmembersasym");
      DrillAndReplaceMembers = new MemberSet();
      MemberProperties = new MemberPropertyCollection("memberproperties");
      NonEmptySlice = new DimensionCollection("nonemptyslice");
      // Parent is set so children can find this axis through Closest. MemberSets and Paging are
      // given no parent here.
      Dimensions.Parent = this;
      SetFunctions.Parent = this;
      DrillAndReplaceMembers.Parent = this;
      DrilledMembers.Parent = this;
      DrilledMembersAsym.Parent = this;
      MemberProperties.Parent = this;
      NonEmptySlice.Parent = this;

      SetCombinationMode = AxisSetCombinationModes.LinkedThroughAxis;
    }

    public Axis(Axes id)
      : this()
    {
      ID = id;
    }

    public override string ToString()
    {
      return ID.ToString();
    }

    /// <summary>
    /// Maps an axis to its query position. Filters, Unused, User and unknown values give -1,
    /// meaning the axis is not a query axis.
    /// </summary>
    public static int GetAxisPosition(Axes AxisID)
    {
      switch (AxisID)
      {
        case TalmeVio.Data.ReportDefinition.Axes.Filters:
          return -1;
        case TalmeVio.Data.ReportDefinition.Axes.Columns:
          return 0;
        case TalmeVio.Data.ReportDefinition.Axes.Rows:
          return 1;
        case TalmeVio.Data.ReportDefinition.Axes.Pages:
          return 2;
        case TalmeVio.Data.ReportDefinition.Axes.Unused:
        case TalmeVio.Data.ReportDefinition.Axes.User:
          return -1;
        case TalmeVio.Data.ReportDefinition.Axes.Sections:
          return 3;
        case TalmeVio.Data.ReportDefinition.Axes.Chapters:
          return 4;
        case TalmeVio.Data.ReportDefinition.Axes.Axis5:
          return 5;
        default:
          return -1;
      }
    }

    /// <summary>
    /// This is used to declaratively set the axes for the grid.
    /// </summary>
    /// <param name="Position">The position of the axis.</param>
    /// <returns></returns>
    public static Axes GetAxisEnum(int Position)
    {
      // Inverse of GetAxisPosition for 0 to 5. Any other position gives Unused, never Filters or
      // User.
      switch (Position)
      {
        case 0:
          return TalmeVio.Data.ReportDefinition.Axes.Columns;
        case 1:
          return TalmeVio.Data.ReportDefinition.Axes.Rows;
        case 2:
          return TalmeVio.Data.ReportDefinition.Axes.Pages;
        case 3:
          return TalmeVio.Data.ReportDefinition.Axes.Sections;
        case 4:
          return TalmeVio.Data.ReportDefinition.Axes.Chapters;
        case 5:
          return TalmeVio.Data.ReportDefinition.Axes.Axis5;
        default:
          return TalmeVio.Data.ReportDefinition.Axes.Unused;
      }
    }

    /// <summary>
    /// Convert a string axis to the enum equivalent.
    /// </summary>
    /// <param name="Axis"></param>
    /// <returns></returns>
    public static Axes AxisFromInt(string Axis)
    {
      // Parses with Convert.ToInt32, so a null string gives 0 and a non-numeric string throws.
      return AxisFromInt(Convert.ToInt32(Axis));
    }

    /// <summary>
    /// Converts the axis from an integer.
    /// </summary>
    /// <param name="Axis"></param>
    public static Axes AxisFromInt(int Axis)
    {
      // The cast does no range check, so an undefined integer passes through unchanged.
      return (Axes)Axis;
    }

    /// <summary>
    /// The collection of axes in the report.
    /// </summary>
    public AxisCollection Axes
    {
      get
      {
        return Parent as AxisCollection;
      }
    }

    /// <summary>
    /// Clears all the current member selections and drills from this axis.
    /// </summary>
    public void Clear()
    {
      ClearMemberSelections();
      ClearDrills();
      MemberProperties.Clear();
    }

    /// <summary>
    /// Clears all the member selections, and set functions.
    /// </summary>
    /// <remarks>Moves the dimensions of this axis to the unused axis.</remarks>
    public void ClearMemberSelections()
    {
      // The override is cleared first so that UsingDimensionSelections can become true again.
      MdxOverride = null;

      // On the Unused axis the dimensions stay put, because moving them to the same axis would not
      // empty the list.
      if (ID != TalmeVio.Data.ReportDefinition.Axes.Unused)
      {
        // Each Move is expected to take Dimensions[0] out of this collection. If it does not, this
        // loop never ends.
        while (Dimensions.Count > 0)
        {
          Dimensions[0].Move(TalmeVio.Data.ReportDefinition.Axes.Unused);
        }
      }
      MemberSets.Clear();

      ClearDrills();
      SetFunctions.Clear();
      NonEmpty = false;
    }

    /// <summary>
    /// Remove all the drill downs on the axis.
    /// </summary>
    public void ClearDrills()
    {
      ReportExtensions.ClearDrills(this);
    }

    public void DrillMember(DrilledMember MemToDrill)
    {
      ReportExtensions.DrillMember(this, MemToDrill);
    }

    /// <summary>
    /// Drill in the dimension selections that are not yet in the cube.  Use this to get quick lists of
    /// "Other" members that are not in the hierachy drilled.
    /// </summary>
    /// <param name="MemToDrill"></param>
    public void DrillMember(DrilledMemberAsymmetric MemToDrill)
    {
      ReportExtensions.DrillMember(this, MemToDrill);
    }

    #region Properties

    /// <summary>
    /// The axis value.  
    /// </summary>
    public Axes ID { get; internal set; }

    /// <summary>
    /// Determines how sets/calculations on this axis are combined:
    /// Standard: linked through axis
    /// Standalone: linked individually to the calcs that referenced them
    /// </summary>
    public AxisSetCombinationModes SetCombinationMode
    {
      get;
      set;
    }

    /// <summary>
    /// Whether the axis is marked with non-empty. This setting is typically
    /// ignored, and the Grid's setting is used.
    /// </summary>
    public bool NonEmpty { get; set; }

    /// <summary>
    /// Whether the crossjoin to be used on this axis must be a NonEmptyCrossjoin
    /// instead of just a CrossJoin. If this is false, then a NonEmptyCrossjoin 
    /// will be issued for 2 or less dimensions, and a CrossJoin for 3 or more.
    /// </summary>
    /// <remarks>
    /// There are some occassions one would want to force this setting.
    /// First, if your server is not SP2 or later, NonEmptyCrossjoin supports only
    /// two dimensions. Second, NonEmptyCrossjoins only take effect if the datasource
    /// has the NON_EMPTY_BEHAVIOR with value "NonEmptyCrossJoin" (set in connection sttring).
    /// </remarks>
    public bool ForceNonEmptyCrossjoin { get; set; }

    /// <summary>
    /// Whether to put the next-to-last dimension before the last dimension in a Crossjoin
    /// or NonEmptyCrossjoin.
    /// </summary>
    /// <remarks>
    /// For best performance they should be the same type of dimension; e.g,. the last could
    /// be a measures dimension and the next-to-last could be a locations dimension.
    /// </remarks>
    public bool CrossjoinOuterDimensionsFirst { get; set; }

    /// <summary>
    /// This dimension is used to factor into the NonEmpty calculation of the axis during execution.
    /// This dimension is not actually ever crossjoined with the axis, so no new columns/rows are
    /// ever added.
    /// </summary>
    public DimensionCollection NonEmptySlice { get; private set; }

    /// <summary>
    /// Whether the axis excludes calculated members.
    /// </summary>
    public bool ExcludeCalcMembers { get; set; }

    /// <summary>
    /// This variable, if specified, replaces the normal behaviour of the axis for the values.
    /// when calling MdxRow/Any.
    /// </summary>
    public IVariable<string> MdxOverride { get; set; }

    /// <summary>
    /// This variable returns whether the axis is using the dimensions and their selections
    /// to decude the axis.
    /// </summary>
    /// <remarks>
    /// Axis contents can also be populated by MemberSets.
    /// </remarks>
    public bool UsingDimensionSelections
    {
      get
      {
        // True when dimensions exist, or when there are neither dimensions nor member sets, and no
        // override is set. For example, 0 dimensions with 2 member sets gives false.
        return (Dimensions.Count > 0 || MemberSets.Count == 0)
        && MdxOverride == null;
      }
    }

    /// <summary>
    /// The collection of dimensions and member selections on this axis.
    /// </summary>
    public DimensionCollection Dimensions { get; private set; }

    /// <summary>
    /// The member selections of the axis' outer dimension, whose Dimension is that dimension; null
    /// when the axis has no dimension.
    /// </summary>
    public MemberSelectionCollection Expression
    {
      get { return Dimensions.Count == 0 ? null : Dimensions[0].MemberSelections; }
    }

    /// <summary>
    /// Collection of Member selections without a dimension.
    /// </summary>
    /// <remarks>
    /// This is a parsing object, not used when running reports.
    /// </remarks>
    public MemberSetCollection MemberSets { get; private set; }

    /// <summary>
    /// Collection of Set functions applied to the axis.
    /// </summary>
    public SetFunctionCollection SetFunctions { get; private set; }

    /// <summary>
    /// Paging on the axis (disabled).
    /// </summary>
    public Paging Paging { get; private set; }

    /// <summary>
    /// This collection defines the drilling that is collected on the axis.
    /// </summary>
    public DrilledMemberCollection DrilledMembers { get; private set; }

    /// <summary>
    /// Drilling members from the selected dimensions.
    /// </summary>
    public DrilledMemberAsymmetricCollection DrilledMembersAsym { get; private set; }

    /// <summary>
    /// The members used to and will reset the EffectiveMembers when reset.
    /// </summary>
    public MemberSet DrillAndReplaceMembers { get; private set; }

    /// <summary>
    /// Whether Set functions are applied before drilling on the on the axis.
    /// The default is after.
    /// </summary>
    public bool DrillMembersBeforeApplyingSetFunctions { get; set; }

    /// <summary>
    /// This determines whether drilldowns on THIS axis are drilled backwards.
    /// 
    /// When a drilldown is drilled backwards, the structure is reversed. Typical
    /// pyramid shapes become an inverse pyramid.
    /// </summary>
    /// <remarks>
    /// This flag is added for when the hierarchy has already been flattened, for
    /// example in a table, so reducing the flatten the hierarchy by 1 doesn't produce
    /// what one expects.
    /// </remarks>
    public bool DrillHierarchyReversed { get; set; }

    /// <summary>
    /// The collection of MemberProperties that need to be retrieved for the axis in the cells (regional > languages).
    /// </summary>
    public MemberPropertyCollection MemberProperties { get; private set; }

    /// <summary>
    /// Forces a hard limit on the number of cross join items that will be produced on this axis (even to 1, so is not just 0), after any
    /// Distinct but before any applying any other axis functions.
    /// </summary>
    public int? MaximumSize { get; set; }

    #endregion

    #region SerialisableObject Members

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      writer.WriteStartElement("axis");
      // The axis id is written as its integer value.
      writer.WriteElementString("id", XmlVbConversion.ToXml(ID));

      if (MdxOverride != null)
      {
        MdxOverride.WriteXml(writer, "mdxoverride");
      }

      writer.WriteElementString("nonempty", XmlVbConversion.ToXml(NonEmpty));
      writer.WriteElementString("forcenonempty", XmlVbConversion.ToXml(ForceNonEmptyCrossjoin));
      writer.WriteElementString("crossjoinouterfirst", XmlVbConversion.ToXml(CrossjoinOuterDimensionsFirst));
      // The non-empty slice is written even when empty.
      NonEmptySlice.WriteXml(writer);
      writer.WriteElementString("ExcludeCalcMembers", XmlVbConversion.ToXml(ExcludeCalcMembers));
      writer.WriteElementString("SetCombinationMode", XmlVbConversion.ToXml(SetCombinationMode));
      foreach (Dimension d in Dimensions)
      {
        d.WriteXml(writer);
      }
      MemberSets.WriteXml(writer);
      SetFunctions.WriteXml(writer);
      DrilledMembers.WriteXml(writer);
      DrilledMembersAsym.WriteXml(writer);
      writer.WriteElementString("drillmembersbeforesetfunctions", BoolToString(DrillMembersBeforeApplyingSetFunctions));
      writer.WriteElementString("drillhierarchyreversed", BoolToString(DrillHierarchyReversed));
      MemberProperties.WriteXml(writer);

      // Omitted when there is no value, so reading the file back leaves MaximumSize null.
      if (MaximumSize.HasValue)
      {
        writer.WriteElementString("maximumsize", MaximumSize.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
      }

      writer.WriteEndElement();
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      if (reader.LocalName != "axis")
      {
        throw new Exception("Unexpected Node");
      }

      // Dimensions are cleared before reading so that each "dimension" element appends to an empty
      // list.
      Dimensions.Clear();

      if (reader.IsEmptyElement)
      {
        reader.Read();
        return;
      }
      else
      {
        reader.Read();
      }

      while (true)
      {
        switch (reader.LocalName)
        {
          case "axis":
            reader.Read();
            return;
          case "id":
            ID = (Axes)reader.ReadElementContentAsInt();
            break;
          case "nonempty":
#pragma warning disable CA1062
            NonEmpty = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
#pragma warning restore CA1062
            break;
          case "forcenonempty":
            ForceNonEmptyCrossjoin = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
            break;
          case "crossjoinouterfirst":
            CrossjoinOuterDimensionsFirst = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
            break;
          case "nonemptyslice":
            NonEmptySlice.ReadXml(reader);
            break;
          case "ExcludeCalcMembers":
            ExcludeCalcMembers = XmlVbConversion.BoolFromXml(reader.ReadElementContentAsString());
            break;
          case "SetCombinationMode":
            SetCombinationMode = (AxisSetCombinationModes)reader.ReadElementContentAsInt();
            break;
          // Older files kept the mode as an integer, where 1 meant standalone. Any other value
          // keeps the current mode.
          case "FilterCombinationType":
            // Support version 2 report files.  The filter on the filters axis is always standalone, the other
            // axes linked through axis.
            if (reader.ReadElementContentAsInt() == 1)
            {
              SetCombinationMode = AxisSetCombinationModes.Standalone;
            }
            break;
          case "dimension":
            Dimension d = new Dimension();
            d.ReadXml(reader);
            Dimensions.Add(d);
            break;
          // This legacy element is ignored.
          case "Filtersv3":
            reader.Skip();
            break;
          case "membersets":
            MemberSets.ReadXml(reader);
            break;
          case "sets":
            SetFunctions.ReadXml(reader);
            break;
          case "drilledmembers":
            DrilledMembers.ReadXml(reader);
            break;
          case "drilledmembersasym":
            DrilledMembersAsym.ReadXml(reader);
            break;
          case "drillmembersbeforesetfunctions":
            DrillMembersBeforeApplyingSetFunctions = IsTrue(reader.ReadElementContentAsString());
            break;
          case "drillhierarchyreversed":
            DrillHierarchyReversed = IsTrue(reader.ReadElementContentAsString());
            break;
          case "memberproperties":
            MemberProperties.ReadXml(reader);
            break;
          case "maximumsize":
            MaximumSize = reader.ReadElementContentAsInt();
            break;
          default:
            // Unrecognised elements may be variables. Only one named "mdxoverride" of type
            // IVariable<string> is kept, and anything else is discarded.
            IVariable v = ReadUnknownElement(reader) as IVariable;
            if (v != null)
            {
              switch (v.Name)
              {
                case "mdxoverride":
                  MdxOverride = v as IVariable<string>;
                  break;
              }
            }
            break;
        }
      }
    }
    #endregion

    #region Dynamic Pagemember Query

    /// <summary>
    /// Get the next axis greater in value to the current axis.
    /// </summary>
    /// <param name="axis">The current axis</param>
    /// <returns>The next axis.</returns>
    public static Axes GetNextAxis(Axes axis)
    {
      // Valid only for query axes. Filters, Unused, User and the last axis, Axis5, throw.
      int index = Array.IndexOf(QueryAxes, axis);
      // Cannot find the axis in the array, or is the last axis is the array.
      if (index == -1 || index == QueryAxes.Length - 1)
      {
        throw new ArgumentOutOfRangeException("Can not get next axis for " + axis.ToString());

      }

      return QueryAxes[index + 1];
    }
    #endregion
  }
}
