using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Resources;

// 
// This file supports MDX merging by being a collection of small classes.
// There is one (or more) class for each type of MDX construct that is of interest or could be generated.
// These classes are used to construct data in memory and then output it all as MDX either concurrently or after processing 
// such as removing duplicates or merging within or between entities. 
// The idea is that the data model should be extensible meaning 
//   - it should be easy to add new types of functions or sets/objects (but not expected to happen too often)
//   - it therefore shoudl be hard to mistakenly output functions/sets/objects with unknown handling during a merge 
//     (therefore we keep some Overrides minimising functions with abstract instances. 
//      That way we cause compile time errors rather than runtime bugs)
// 

namespace TalmeVio.Data.AnalysisServices.Mdx
{

  /// <summary>
  /// Base class for MDX that take a MDXSet and then do something with it.
  /// </summary>
  internal abstract class MdxSetFunction : MdxSet
  {
    private MdxSet m_InnerSet;

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="query">The <see cref="Query"/> against which this <see cref="MdxSet"/> is being used.</param>
    internal MdxSetFunction(Query query) : base(query) { }

    /// <summary>
    /// Gets or sets the inner set.
    /// </summary>
    public MdxSet InnerSet
    {
      get { return m_InnerSet; }
      set { m_InnerSet = value; }
    }
  }

  /// <summary>
  /// Base class for MDX that take two MDX Sets such as Union, Crossjoin.
  /// </summary>
  internal abstract class MdxTwoSetFunction : MdxSet
  {
    protected string m_FunctionName;
    private MdxSet m_Set1;
    private MdxSet m_Set2;

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="query">The <see cref="Query"/> against which this <see cref="MdxSet"/> is being used.</param>
    /// <param name="FunctionName">The name of the MDX function required for writing the entire clause.</param>
    internal MdxTwoSetFunction(Query query, string FunctionName) : base(query)
    {
      m_FunctionName = FunctionName;
    }

    /// <summary>
    /// Gets or sets the first set.
    /// </summary>
    public MdxSet Set1
    {
      get { return m_Set1; }
      set { m_Set1 = value; }
    }
    /// <summary>
    /// Gets or sets the second set.
    /// </summary>
    public MdxSet Set2
    {
      get { return m_Set2; }
      set { m_Set2 = value; }
    }

    /// <summary>
    /// Writes 2 child sets in a function between open and close brackets.
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to</param>
    protected override void WriteSet(StringBuilder sbMdx)
    {
      // Emits "Name ( set1 , set2 [trailing] ) ". Set1 and Set2 must both be assigned before
      // writing, because neither is checked for null here.
      sbMdx.Append(m_FunctionName + " ( ");

      Set1.WriteMdx(sbMdx);

      sbMdx.Append(" , ");

      Set2.WriteMdx(sbMdx);

      // This is the hook where subclasses append extra positional arguments. Anything written here
      // must begin with its own " , " separator, because only the two sets are separated here.
      WriteTrailingArguments(sbMdx);

      sbMdx.Append(" ) ");
     }

    /// <summary>
    /// Override to enable the writer to add any additional arguments after the second set positionally.
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to.</param>
    protected virtual void WriteTrailingArguments(StringBuilder sbMdx)
    { }
  }

  /// <summary>
  /// Shared base for rank and non-empty style functions that may need the report slicer dimensions
  /// merged with the set's own dimensions.
  /// </summary>
  internal abstract class RankOrFilterFunction : MdxSetFunction
  {
    private bool m_IncludeReportSlicers;
    private string m_InnerSetDimensionUniqueName;

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="query">The <see cref="Query"/> against which this <see cref="MdxSet"/> is being used.</param>
    internal RankOrFilterFunction(Query query) : base(query) { }

    public bool IncludeReportSlicers
    {
      get { return m_IncludeReportSlicers; }
      set { m_IncludeReportSlicers = value; }
    }

    public string InnerSetDimensionUniqueName
    {
      get { return m_InnerSetDimensionUniqueName; }
      set { m_InnerSetDimensionUniqueName = value; }
    }

    /// <summary>
    /// Returns the input dimensions unchanged when slicers are excluded. Otherwise it returns a
    /// de-duplicated union keyed by UniqueName: the passed dimensions that need writing come first,
    /// then qualifying slicer dimensions. When the first loop's dims has two entries with the same
    /// UniqueName, Dictionary.Add throws.
    /// </summary>
    protected IEnumerable<Dimension> MergeDimensions(DimensionCollection dims, bool MergeMeasures)
    {
      //If not including report slicers then simply use the supplied dimesions (for instance when ordering the selected measures)
      if (!IncludeReportSlicers) return dims;

      //Normally we just use the supplied dimensions (those used to define the MDX Set) which would be the Axis dimensions
      //But we need to merge for Non Empty or rank where they consider the report context
      Dictionary<string, Dimension> mergedDimensions = new Dictionary<string, Dimension>();

      //First add all the correct sort of dimensions that were passed in
      foreach (Dimension d in dims)
      {
        if (MdxSet.RequiresWriting(d, false))
        {
          mergedDimensions.Add(d.UniqueName, d);
        }
      }


      //Then add any from the report slicers not already include, not a CalculationSet and not used in the innerset function
      foreach (Dimension d in m_Query.Report.Axes[ReportDefinition.Axes.Filters].Dimensions)
      {
        // Because '|' binds tighter than '&&', this reads as notInMerged && requiresWriting &&
        // (notMeasures | MergeMeasures). A measures slicer is therefore added only when
        // MergeMeasures is true.
        if ((!mergedDimensions.ContainsKey(d.UniqueName)) &&
            (MdxSet.RequiresWriting(d, false, InnerSetDimensionUniqueName)) &&
            (d.DimensionType != DimensionTypes.Measures) | MergeMeasures)
        {
          mergedDimensions.Add(d.UniqueName, d);
        }
      }

      return mergedDimensions.Values;
    }
  }

  /// <summary>
  /// Abstract version for reuse in either a Set or Tuple.
  /// </summary>
  internal abstract class MemberList : MdxSet
  {
    private List<string> m_Members;
    /// <summary>
    /// Opening characters.
    /// </summary>
    protected abstract string Opener { get; }
    /// <summary>
    /// Closing characters.
    /// </summary>
    protected abstract string Closer { get; }

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="query">The <see cref="Query"/> against which this <see cref="MdxSet"/> is being used.</param>
    internal MemberList(Query query) : base(query) { }

    /// <summary>
    /// List of member names to return.
    /// </summary>
    public List<string> Members
    {
      get { return m_Members; }
      set { m_Members = value; }
    }

    /// <summary>
    /// Writes all the members the user added between particular opening and closing characters (braces or parentheses depending on tupes or set).
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to.</param>
    protected override void WriteSet(StringBuilder sbMdx)
    {
      // The separator starts empty so that only the second and later members get " , ". For
      // example, members A, B, C become " { A , B , C } ". An empty list writes just Opener plus
      // Closer, and a null list throws.
      string strSeparator = "";

      sbMdx.Append(Opener);

      foreach (string strUniqueName in Members)
      {
        sbMdx.Append(strSeparator + strUniqueName);
        strSeparator = " , ";
      }

      sbMdx.Append(Closer);
    }
  }

  internal class MemberListSet : MemberList
  {
    internal MemberListSet(Query query) : base(query)
    { }

    protected override string Opener
    {
      get { return " { "; }
    }

    protected override string Closer
    {
      get { return " } "; }
    }
  }

  internal class MemberListTuple : MemberList
  {
    internal MemberListTuple(Query query) : base(query)
    { }

    protected override string Opener
    {
      get { return " ( "; }
    }

    protected override string Closer
    {
      get { return " ) "; }
    }
  }

  /// <summary>
  /// A selection of non-aggregated members from the one specified dimension.
  /// </summary>
  internal class MemberSet : MdxSet
  {
    internal MemberSet(Query query) : base(query) { }

    public Dimension Dimension { get; set; }
    public MemberSelectionCollection MemberSelections { get; set; }
    public bool ExcludeCalculatedMembers { get; set; }

    protected override void WriteSet(StringBuilder sbMdx)
    {
      AddMembersClause(sbMdx, false, ExcludeCalculatedMembers);
    }

    /// <summary>
    /// The MDX clauses required for returning members, for instance in pieces of sets or tuples.
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to.</param>
    /// <param name="InWithMember">Whether or not we're writing MDX in a With Member section for instance for a Calculation Set measure.</param>
    protected void AddMembersClause(StringBuilder sbMdx, bool InWithMember, bool ExcludeCalculatedMembers)
    {
      // Use the explicitly given set of selections, otherwise use the dimension's full set of selections.
      MemberSelectionCollection memberSelections = MemberSelections ?? Dimension.MemberSelections;

      string strDelimiter = "";
      // Use all members at the base level in the hierarchy if no MemberSelections are defined for this dimension
      if (memberSelections.Count == 0)
      {
        // The empty-selection path: this branch only handles an explicitly supplied empty
        // collection with no dimension. It writes an empty set literal instead of failing.
        if (Dimension == null)
        {
          // No dimension -> no selection
          sbMdx.Append("{ }");          
        }
        else if (!string.IsNullOrEmpty(Dimension.MdxOverride) && (Dimension.MdxOverrideMethod != MdxOverrideMethods.None))
        {
          sbMdx.Append(Dimension.MdxOverride);
        }
        else
        {
          sbMdx.Append("{ " + GetDefaultMemberMdx(Dimension) + " }");
        }
        return;
      }

      // If we use the calculated members set function we need to have first a regular clause, terminated by "}" - let's decide according to dimension type or selection types
      bool needsCMFunction = false;
      if (!ExcludeCalculatedMembers)
      {
        if (Dimension != null && Dimension.DimensionType == DimensionTypes.Measures)
        {
          needsCMFunction = memberSelections.Any(sel =>
                                                           sel.SelectionType == MemberSelectionType.UDA ||
                                                           sel.Item is HierarchyMembers);
        }
        else
        {
          needsCMFunction = memberSelections.Any(sel =>
                                                           sel.SelectionType != MemberSelectionType.Bookmark ||
                                                           sel.Item is HierarchyMembers);
        }
      }

      // When wrapping, the selections are collected in a separate builder so the finished "{...}"
      // text can be handed to the AddCalculatedMembers function as its inner set. Otherwise the
      // text is written straight to the output.
      var sbSelectionMdx = needsCMFunction ? new StringBuilder() : sbMdx;
      // Add a separator between members
      // Loop round writing the selection clause for each member
      // We want a real set - not a superset with our own default member thrown in.
      sbSelectionMdx.Append(@"{");
      foreach (MemberSelection memberSelection in memberSelections)
      {
        sbSelectionMdx.Append(strDelimiter);
        AddGroupingClause(sbSelectionMdx, Dimension, memberSelection);

        // Make sure we now have a delimiter
        strDelimiter = ",";
      }
      sbSelectionMdx.Append(@"}");

      if (needsCMFunction)
      {
        var calcMembClause = new AddCalculatedMembersFunction(m_Query);
        var set = new StringFunction(m_Query);
        set.SetDefinition = sbSelectionMdx.ToString();
        calcMembClause.InnerSet = set;

        // Only this call writes the wrapped form to sbMdx. Nothing from sbSelectionMdx reaches the
        // output any other way when needsCMFunction is true.
        calcMembClause.WriteMdx(sbMdx);
      }
    }

  }

  /// <summary>
  /// Single member from the one specified dimension (possibly aggregated if applicable).
  /// </summary>
  class MemberSetAggregate : MdxSet
  {
    internal MemberSetAggregate(Query query) : base(query) { }

    public Dimension Dimension { get; set; }    

    protected override void WriteSet(StringBuilder sbMdx)
    {
      // Delegate to the public set clause that uses the merger function
      AddTupleSet(sbMdx, Dimension, false, false, true);
    }
  }

  /// <summary>
  /// NonEmpty( Set, Slice ) undocumented function to return the non-empty tuple set out of the given set in the cube context of the given intersection.
  /// </summary>
  class NonEmptyFunction : MdxSetFunction
  {
    internal NonEmptyFunction(Query query) : base(query) { }

    internal NonEmpty NonEmpty { get; set; }

    protected override void WriteSet(StringBuilder sbMdx)
    {
      // For MSOLAP the inner set is written bare with no NonEmpty wrapper, and any NonEmpty slice
      // is not written. On every other server, "NonEmpty( set[, slice] )" is written.
      if (m_Query.ServerType != ServerTypes.AS2008)
      {
        sbMdx.Append("NonEmpty( ");

        InnerSet.WriteMdx(sbMdx);

        // The second argument is written only when there is a slice with at least one entry.
        // Otherwise the result is "NonEmpty( set )".
        if (NonEmpty != null && NonEmpty.Slice.Count > 0)
        {
          //Some servers need this extra curly braces
          string opening, closing;
          if (SecondArgumentMustBeSet)
          {
            opening = "{(";
            closing = ")}";
          }
          else
          {
            opening = "(";
            closing = ")";
          }
          // Let's write a premerged slice since the server may use the exact syntax sent to it
          AddTupleClause(sbMdx, NonEmpty.Slice, ", " + opening, closing, false, false, false);
        }
        //Close the function
        sbMdx.Append(" )");
      }
      else
      {
        InnerSet.WriteMdx(sbMdx);
      }      
    }

    bool SecondArgumentMustBeSet { get { return m_Query.ServerType == ServerTypes.TM1;  } }
  }

  /// <summary>
  /// Introducer for functions that return a sets, such the reserved words 'NON EMPTY' of 'DISTINCT'
  /// </summary>
  class NonEmptyStatement : MdxSetFunction
  {
    internal NonEmptyStatement(Query query) : base(query) { }

    /// <summary>
    /// Writes the innerset expression, see also <see cref="MdxSet.WriteAsWithSet"/>.
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to.</param>    
    protected override void WriteSet(StringBuilder sbMdx)
    {
      // Only the introducer keyword is written here. Whatever the inner set writes becomes the
      // axis expression it applies to.
      sbMdx.Append("Non Empty ");
      InnerSet.WriteMdx(sbMdx);
    } 
  }

  /// <summary>
  /// Order( Set, SortKey [, Number ] ) orders a set. can be a transparent function or for TM1 or just used to get Hierarchize by using Post value for Direction in <see cref="Sorting"/>.
  /// </summary>
  class OrderFunction : RankOrFilterFunction
  {
    /// <summary>
    /// This factory is the only way to build an instance, since the constructor is private. TM1
    /// gets the subclass whose reversal syntax differs.
    /// </summary>
    internal static OrderFunction Create(Query query)
    {
      if (query.ServerType == ServerTypes.TM1)
      {
        return new TM1OrderFunction(query);
      }
      else
      {
        return new OrderFunction(query);
      }
    }

    private OrderFunction(Query query) : base(query) { }

    public Sorting Sorting { get; set; }

    /// <summary>
    /// When doing a hierarchical sort we'll get multiple.
    /// </summary>
    public string[] HierarchyUniqueNames { get; set; }


    /// <summary>
    /// Outputs the sort clauses around the inner set.
    /// </summary>
    /// <param name="sbMdx">StringBuilder that writes the MDX</param>
    protected override void WriteSet(StringBuilder sbMdx)
    {
      AddSortStartClause(sbMdx);
      
      InnerSet.WriteMdx(sbMdx);

      AddSortEndClause(sbMdx);
    }

    /// <summary>
    /// Outputs the start of the sort expression.
    /// </summary>
    /// <param name="sbMdx">StringBuilder that writes the MDX</param>
    protected virtual void AddSortStartClause(StringBuilder sbMdx)
    {
      switch (Sorting.Type)
      {
        case SortingType.Caption:
        case SortingType.MemberKey:
          // Caption and key sorts nest one Order per hierarchy. For example, 2 hierarchies give
          // "Order ( Order ( ", and AddSortEndClause must close exactly the same number.
          sbMdx.Append(StringExtensions.Repeat("Order ( ", HierarchyUniqueNames.Length));
          break;

        case SortingType.Property:
          if (MemberProperty.IsSystemProperty(Sorting.Property.Value))
          {
            sbMdx.Append(StringExtensions.Repeat("Order ( ", HierarchyUniqueNames.Length));
          }
          else
          {
            // A non-system property uses a single Order. The end clause also writes one closing
            // argument list for it, keyed to the first hierarchy that has the property.
            sbMdx.Append("Order ( ");
          }
          break;

        case SortingType.Value:
          sbMdx.Append("Order ( ");
          break;

        case SortingType.Hierarchize:
          sbMdx.Append("Hierarchize ( ");
          break;

        case SortingType.Reverse:
          if (m_Query.ServerType != ServerTypes.AS2008)
          {
            // Reversal opens Generate here. The matching end clause names the set and indexes it
            // backwards. MSOLAP writes nothing for reversal at either end.
            sbMdx.Append("Generate ( ");

            if (m_Query.ServerType == ServerTypes.Atoti)
            {
              // Let's say we're a set function since it's tricky for us to know if we're a tuple or set in this context.
              // (in Ordered sets we're used both in the set and within the tuple in some other MDX functions).
              InnerSet.WriteAsWithSet = true;
            }
          }
          break;

        // Unknown sort types throw. None writes nothing, so the inner set passes through
        // unchanged.
        default:
          throw new NotImplementedException();
        case SortingType.None:
          break;
      }
    }

    /// <summary>
    /// Manages the end of sort expression set and direction.
    /// </summary>
    /// <param name="sbMdx">The <see cref="StringBuilder"/> to write the MDX to.</param>
    protected virtual void AddSortEndClause(StringBuilder sbMdx)
    {
      switch (Sorting.Type)
      {
        case SortingType.Caption:
        case SortingType.MemberKey:
          string propertyToSort;
          if (Sorting.Type == SortingType.Caption)
          {
            propertyToSort = "Member_Caption";
          }
          else
          {
            // For caption sorts, MSOLAP and other servers both use Member_Caption. For key sorts,
            // MSOLAP uses Properties("Key") and other servers use Member_Key.
            propertyToSort =
              m_Query.ServerType == ServerTypes.AS2008 ? "Properties(\"Key\")" : "Member_Key";
          }
          

          if (UsePropertiesForCaptionAndKey)
          {
            propertyToSort = "Properties(\"" + propertyToSort + "\")";
          }

          // Loop round outputting a sort clause for each hierarchy            
          for (int i = (HierarchyUniqueNames.Length - 1); i >= 0; i--)
          {
            //TM1 Swaps the 3rd and 4th paramters so need to output in reverse order (MSOLAP doesn't care).
            sbMdx.Append(", " + HierarchyUniqueNames[i] + ".CurrentMember." + propertyToSort + ", " + GetMdxSortString(Sorting) + ")");
          }
          break;

        case SortingType.Property:
          {
            // IsPropertyTyped is read through .Value, so it must have a value for property sorts.
            // For example, a typed property writes Properties("X", TYPED).
            string strPropertyName = "Properties(\"" + Sorting.Property.Value + "\"" + (Sorting.IsPropertyTyped.Value ? ", TYPED" : "") + ")";

            if (MemberProperty.IsSystemProperty(Sorting.Property.Value))
            {

              for (int i = (HierarchyUniqueNames.Length - 1); i >= 0; i--)
              {
                //TM1 Swaps the 3rd and 4th paramters so need to output in reverse order (MSOLAP doesn't care).

                sbMdx.Append(", " + HierarchyUniqueNames[i] + ".CurrentMember." + strPropertyName + ", " + GetMdxSortString(Sorting) + ")");
              }
              break;
            }
            else
            {
              string hierarchyUniqueName = null;
              List<string> properties = null;

              //Find first hierarchy that has this property
              foreach (string strUniqueName in HierarchyUniqueNames)
              {
                // Only the first hierarchy that holds the property is used. If none does, the sort
                // key is the literal NULL.
                properties = LevelsForProperty(strUniqueName, Sorting.Property.Value);

                if (properties.Count > 0)
                {
                  hierarchyUniqueName = strUniqueName;
                  break;
                }
              }

              string strLevelsSorted = hierarchyUniqueName == null ? "NULL" : hierarchyUniqueName + ".CurrentMember." + strPropertyName;

              // If there is not a isLevel clause for this property then just output as before.
              if (hierarchyUniqueName != null)
              {
                //Allow any properties to be sorted (see TASK 1363). By identifying levels/hierarchies that properties are at
                string levelClauses = "(";
                string sep = "";

                foreach (string strStoredPropLevel in properties)
                {
                  // Each level where the property is stored becomes an OR term, for example
                  // "(H.CurrentMember.Level IS L1 OR H.CurrentMember.Level IS L2)". Members on
                  // other levels sort as NULL through the Iif.
                  levelClauses = levelClauses + sep + hierarchyUniqueName + ".CurrentMember.Level IS " + strStoredPropLevel;
                  sep = " OR ";
                }
                levelClauses += ")";

                strLevelsSorted = "Iif(" + levelClauses + ", " + strLevelsSorted + ", NULL)";
              }

              
              sbMdx.Append( ", " + strLevelsSorted + ", " + GetMdxSortString(Sorting) + ")" );
              break;
            }
          }

        case SortingType.Value:
          sbMdx.Append(", ");
          if (Sorting.Slice.Count == 0)
          {
            // With no slice, the sort key falls back to the measures dimension's default member,
            // written as a tuple.
            sbMdx.Append( "(" + GetDefaultMemberMdx(m_Query.Report.MeasuresDimension) + ")");
          }
          else
          {
            // Adds the measure selected, and a tuple if required
            // Output as a tuple so that any Hierarchize and Order functions we've already written works.
            AddTupleClause(sbMdx, Sorting.Slice, "(", ")", false, false, true);
          }

          sbMdx.Append(", " + GetMdxSortString(Sorting) + " ) ");
          break;

        case SortingType.Hierarchize:

          // An ascending direction gives a plain Hierarchize. Any other direction adds Post, so
          // children come before their parents.
          if (Sorting.Direction.Value == SortingDirection.Ascending)
          {
            sbMdx.Append(")");
          }
          else
          {
            sbMdx.Append(", Post)");
          }

          break;

        case SortingType.Reverse:
          if (m_Query.ServerType != ServerTypes.AS2008)
          {
            // Take the Last N members from an ordered set, and select each member again so the result is not hierarchical (no parent members).
            // We've already written out an Order function to get the first part.
            // Remember to use this.m_Query.ReportDefinition for the count not ReportContext.ReportDefinition because we might get the Slicer sets for
            // MDX for the context members for rank etc and then .
            string withSetString, endSetExpression;
            // When the inner set was forced to a WITH SET, its existing name is reused with no
            // inline alias. Otherwise a fresh set name is generated and aliased inline with " as
            // ".
            if (InnerSet.WriteAsWithSet)
            {
              // Atoti needs to render as the WITH SET expression
              endSetExpression = InnerSet.WithSetName;
              withSetString = null;
            }
            else
            {
              // Normal MDX rendering as inline SET expression
              endSetExpression = m_Query.GetWithSetName();
              withSetString = " as " + endSetExpression;
            }
            
            // The Item index is Count minus CurrentOrdinal, which walks the set backwards. For
            // example, with a 3-member set and ordinals 0, 1, 2, the indexes are 3, 2, 1. This
            // relies on how the server numbers Item and CurrentOrdinal.
            sbMdx.Append(withSetString + ", { " +  
              endSetExpression + ".Item(" + endSetExpression + 
              ".Count - " + endSetExpression + ".CurrentOrdinal) } )");
            break;
          }
          break;

        default:
          throw new NotImplementedException();
        case SortingType.None:
          break;
      }      
    }

    /// <summary>
    /// Translate a sort order string into MDX, including preservation.
    /// </summary>
    /// <param name="Sort">The Sort object to use as an input</param>
    private static string GetMdxSortString(Sorting Sort)
    {
      // Validation runs only when the direction implements the validating interface. A failure
      // throws with the validation message.
      var variableWithValidation = (Sort.Direction as IVariableWithValidation<TalmeVio.SortingDirection>);
      if (variableWithValidation != null) // not a mocked variable
      {
        SortingDirection direction;
        string message;
        if (!variableWithValidation.TryValidateValue(out direction, out message))
        {
          throw new Exception(message);
        }
      }
      // When the hierarchy is not preserved, the prefix is B, giving BASC or BDESC. When it is
      // preserved, the result is ASC or DESC.
      var strMdx = Sort.PreserveHierarchy ? "" : "B";

      switch (Sort.Direction.Value)
      {
        case SortingDirection.Ascending:
          strMdx += "ASC";
          break;
        case SortingDirection.Descending:
          strMdx += "DESC";
          break;
        default:
          throw new ArgumentException("DimensionSortOrders");
      }

      return strMdx;
    }


    private bool UsePropertiesForCaptionAndKey
    {
      get
      {
        return m_Query.ServerType == ServerTypes.TM1;
      }
    }

    /// <summary>
    /// Wrapper that outputs in reverse order due to TM1 having the measure and then hiez/asc in reverse order to AS.
    /// </summary>
    private class TM1OrderFunction : OrderFunction
    { 
      internal TM1OrderFunction(Query query) : base(query) { }

      protected override void AddSortStartClause(StringBuilder sbMdx)
      {
        // TM1 reversal replaces the Order/Generate form with TM1SORTBYINDEX( set, DESC ). All
        // other sort types use the base output.
        if (Sorting.Type == SortingType.Reverse)
        {
          sbMdx.Append("TM1SORTBYINDEX ( ");
        }
        else
        {
          base.AddSortStartClause(sbMdx);
        }
      }

      protected override void AddSortEndClause(StringBuilder sbMdx)
      {
        if (Sorting.Type == SortingType.Reverse)
        {
          sbMdx.Append(", DESC ) ");
        }
        else
        {
          base.AddSortEndClause(sbMdx);
        }
      }
    }
  }
}
