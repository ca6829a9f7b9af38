/*
 * Turns a multidimensional report definition into a flat tabular query. It reads measures, row and
 * column fields, filters and a row limit from the report's axes, and resolves each one through the
 * data accessor's metadata lookups. GenerateQuery drives the process: it swaps rows and columns
 * for the duration of the call when measures sit on rows, builds the parts, adds hierarchy level
 * fields, then validates. Validation may move columns to rows and choose a different reader type.
 * Filter building records hierarchy depth ranges in _hierMaxLevels, and AddHierarchyFields reads
 * them, so filters must be materialized before hierarchy expansion. User-hierarchy selections
 * become formula filters built from key paths that share merged prefixes.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using TalmeVio.Collections;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.Access;
using TalmeVio.Data.Mdx;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Resources;

namespace TalmeVio.Data.Britevio
{
  /// <summary>
  /// Holds state for each call: GenerateQuery sets _report and _conn, and filter building fills
  /// _hierMaxLevels. Most other members read that state, so they are only meaningful during or
  /// after a GenerateQuery call.
  /// </summary>
  internal class MultidimensionalQueryGenerator : QueryGenerator
  {
    /// <summary>
    /// Tells the caller how to read the result. GenerateQuery starts at PivotTable and switches to
    /// PivotTablePivoted when measures were on rows. ValidateLayout can then replace either with
    /// ColumnMembers or PivotTablePivotedColumnsOnly after moving columns into rows.
    /// </summary>
    public enum ReaderTypes
    {
      PivotTable,
      PivotTablePivoted,             // By XL3
      PivotTablePivotedColumnsOnly,  // By WEB
      ColumnMembers,                 // By BW source
    }
    /// <summary>
    /// The accessor goes to the base class; the logger is used only when a sort property's
    /// hierarchy cannot be found.
    /// </summary>
    public MultidimensionalQueryGenerator( BritevioDataAccessor accessor, ITalmeVioLogger logger ) : base( accessor )
    {
      _logger = logger;
    }

    /// <summary>
    /// An axis driven by dimension selections is empty when it has no dimensions; an overridden
    /// axis is empty when its override text is "{}" after all whitespace is removed, so "{ }" also
    /// counts.
    /// </summary>
    private bool IsEmpty( Axis ax )
    {
      if( ax.UsingDimensionSelections )
      {
        if( ax.Dimensions.Count == 0 )
          return true;
      }
      else
      {
        if( ax.MdxOverride != null && ax.MdxOverride.Value.RemoveWhiteSpace() == "{}" )
          return true;
      }

      return false;
    }
    /// <summary>
    /// Builds the query and reports through readerType how the result should be read. The report's
    /// axes are swapped for the duration of the call only.
    /// </summary>
    public Query GenerateQuery( Report report, out ReaderTypes readerType )
    {
      readerType = ReaderTypes.PivotTable;


      _report = report;
      _conn = report.Connection;
      bool swapped = false;

      try
      {
        if( report.WhichAxis( report.MeasuresHierarchyUniqueName ) == Axes.Rows )
        {
          readerType = ReaderTypes.PivotTablePivoted;
          // Swap rows and columns, then we can treat everything the same.
          report.Axes.Swap( Axes.Columns, Axes.Rows );
          swapped = true;
        }

        Query query = CreateBlankQuery();

        query.formatted = true;
        query.colTotal = false;

        // The row axis size limit sets both the row cap and the page size, so a MaximumSize of 500
        // gives maxRowsLimit 500 and pageSize 500; without a limit, both keep whatever
        // CreateBlankQuery set.
        if( report.Axes[Axes.Rows].MaximumSize.HasValue )
          query.maxRowsLimit = query.pageSize = report.Axes[Axes.Rows].MaximumSize.Value;

        var ms = GetMeasures( report.MeasuresDimension ).ToArray();
        query.measures = ms;
        // Columns and rows are read after the swap, so when measures were on rows the original row
        // dimensions end up in query.columns.
        query.columns = GetAxis( report.Axes[Axes.Columns] ).ToArray();
        query.rows = GetAxis( report.Axes[Axes.Rows] ).ToArray();

        // Takes every dimension of every report axis, including those also placed on rows or
        // columns, so axis dimensions can both show as fields and restrict data. The sequence
        // stays lazy until ToArray below.
        IEnumerable<Filter> filters = Axis.ReportAxes.Select( ax => report.Axes[ax] ).SelectMany( axis => axis.Dimensions ).Select( GetFilter );
        if( _report is TalmeVio.Data.MultidimensionalQuery.TupleQuery<string> tupQry )
        {
          filters = filters.Concat( tupQry.NativeFilters.Select( GetFilter ) );
        }
        // GetFilter returns null when a dimension needs no restriction, and those entries are
        // dropped here.
        filters = filters.Where(f => f != null);
        // Materializing the filters runs GetMemberFilter, which fills _hierMaxLevels.
        // AddHierarchyFields reads that map, so this must come first.
        query.filters = filters.ToArray();

        AddHierarchyFields(query);

        // Validation runs last because ValidateHierarchies must see the hierarchy levels just
        // added, and ValidateLayout may still move fields.
        ValidateQuery( report, query, ref readerType );

        return query;
      }
      finally
      {
        // The swap is undone whenever it was made, even if ValidateLayout changed readerType.
        if( swapped )
        {
          // Swap back
          report.Axes.Swap( Axes.Columns, Axes.Rows );
        }
      }
    }

    /// <summary>
    /// Order matters: the layout step can empty query.columns by moving it to rows, and the
    /// hierarchy check inspects only columns afterwards.
    /// </summary>
    private void ValidateQuery( Report report, Query query, ref ReaderTypes readerType )
    {
      ValidateQuery( query );
      ValidateLayout( report, query, ref readerType );
      ValidateHierarchies( report, query );
    }

    /// <summary>
    /// Picks the reader type from the shape of the query. It is called while GenerateQuery's swap
    /// is still in place, and it throws DataException for layouts it cannot serve.
    /// </summary>
    void ValidateLayout( Report report, Query query, ref ReaderTypes readerType )
    {
      if( IsColumnMembers(query) )
      {
        // No measure selected, BW source is asking for only column members
        SwapQueryAxes( query );
        // Rows are non-empty here because IsColumnMembers required columns and SwapQueryAxes just
        // moved them, so AddDummyMeasure can take the last row field.
        AddDummyMeasure( query );
        readerType = ReaderTypes.ColumnMembers;
      }
      else if( IsColumnDataQuery(report, query) )
      {
        // No row membersm, BW source is asking for column members and a measure selection
        SwapQueryAxes( query );
        readerType = ReaderTypes.PivotTablePivotedColumnsOnly;
      }
      else
      {
        bool pivot = false;
        Dimension measDim = report.MeasuresDimension;
        // Measures on Filters allow exactly one measure and measures on Columns allow several; any
        // other axis throws.
        switch ( measDim.Dimensions.Axis.ID )
        {
          case Axes.Filters:
            pivot = false;
            break;
          case Axes.Columns:
            pivot = true;
            break;
          default:
            throw new DataException( "Measures must be on Headers or Columns" );
        }

        if( query.measures.Length == 0 )
          throw new DataException( "No measure selected" );

        // For example, two measures on the Filters axis are rejected, while two measures on
        // Columns pass.
        if( !pivot && query.measures.Length > 1 )
          throw new DataException( "Multiple measures selected" );
      }
    }


    /// <summary>
    /// Only parent-child expansion in AddHierarchyFields, or a copy of such a field, sets a field's
    /// hierarchy. Any such field left on columns is refused, and the message names the hierarchy's
    /// caption and axis when its unique name is known.
    /// </summary>
    void ValidateHierarchies( Report report, Query query )
    {
      SelectField hierFld = query.columns.FirstOrDefault( c => c.hierarchy != null );
      if( hierFld != null )
      {
        string message = "Cannot have a parent-child hierarchy on this axis.";
        if( hierFld.hierarchyUniqueName != null )
        {
          string caption = _accessor.GetHierProp( _conn, hierFld.hierarchyUniqueName, "HIERARCHY_CAPTION" );
          message += Environment.NewLine + $"Found {caption} on {_report.WhichAxis( hierFld.hierarchyUniqueName )}.";
        }

        throw new DataException( message );
      }
    }

    /// <summary>
    /// Columns only, with no rows and no measures: the source wants the column members themselves.
    /// </summary>
    static bool IsColumnMembers( Query query )
    {
      return query.columns.Length > 0 && query.rows.Length == 0 && query.measures.Length == 0;
    }

    /// <summary>
    /// Columns only with exactly one measure, where the measures dimension is not on a query axis.
    /// </summary>
    static bool IsColumnDataQuery( Report report, Query query )
    {
      return
        query.columns.Length > 0 &&
        query.rows.Length == 0 &&
        query.measures.Length == 1 &&
        !Axis.QueryAxes.Contains( report.WhichAxis( report.MeasuresDimensionUniqueName ) );
    }
    /// <summary>
    /// Moves the column fields to rows and leaves an empty column array; any existing rows are
    /// overwritten, which the callers allow because they require rows to be empty.
    /// </summary>
    static void SwapQueryAxes(Query query )
    {
      query.rows = query.columns;
      query.columns = new SelectField[0];
    }

    /// <summary>
    /// Builds one CountA measure over the same field or formula as the last row field, so the query
    /// carries a measure even though none was selected.
    /// </summary>
    private static void AddDummyMeasure( Query query )
    {
      // Add a dummy measure to pass NszReportController.CheckTable test
      SelectField fld = query.rows.Last();
      query.measures = new Measure[]
      {
        new Measure
        {
          aggregation = GetAggregation( TabularAggregateTypes.CountA ),
          @field = fld.@field,
          formula = fld.formula,
          label = "__xl3dummy__",
        }
      };
    }

    /// <summary>
    /// Wraps GetAxisFields lazily and marks every field to show empty groups unless the axis is
    /// non-empty only.
    /// </summary>
    IEnumerable<SelectField> GetAxis( Axis axis )
    {
      foreach ( SelectField f in GetAxisFields( axis ) )
      {
        f.showEmptyGroups = !axis.NonEmpty;
        yield return f;
      }
    }

    /// <summary>
    /// An axis override carries its fields as a JSON array of SelectField, used as is; a null or
    /// empty override value yields no fields. Without an override, each non-measures dimension
    /// becomes a field, because measures go to query.measures.
    /// </summary>
    IEnumerable<SelectField> GetAxisFields( Axis axis )
    {
      if( axis.MdxOverride != null )
      {
        string s = axis.MdxOverride.Value;
        if( !s.IsNullOrEmpty() )
        {
          SelectField[] fields = JsonConvert.DeserializeObject<SelectField[]>( s );
          foreach ( SelectField f in fields )
          {
            yield return f;
          }
        }
      }
      else
      {
        foreach ( Dimension dim in axis.Dimensions )
        {
          if( dim.DimensionType != DimensionTypes.Measures )
            yield return CreateSelectField( axis, dim);
        }
      }
    }

    /// <summary>
    /// Uses the properties of the dimension's first level (index 0), marks a subtotal only for an
    /// aggregate that is computed on the client, and attaches any sorting from the dimension's set
    /// functions.
    /// </summary>
    SelectField CreateSelectField(Axis axis, Dimension dim)
    {
      var levelProps = _accessor.GetLevelProps(_conn, dim.UniqueName, 0);
      var selField = CreateSelectField(levelProps);

      if (dim.Subtotal.AggregateFunction != AggregateTypes.None &&
        dim.Subtotal.CalculationLocation == Subtotal.CalculationLocations.Client)
      {
        selField.subTotal = true;
      }

      ApplySetFunctions(dim, selField);

      return selField;
    }

    /// <summary>
    /// A level without an expression maps to a physical column looked up by table and column name.
    /// A level with an expression becomes a date-part formula field labelled with the level
    /// caption. Both record the hierarchy unique name so AddHierarchyFields can find the field
    /// later.
    /// </summary>
    SelectField CreateSelectField(Dictionary<string, string> lvlProps)
    {
      string tableName = lvlProps["INC_TABLENAME"];
      string columnName = lvlProps["INC_COLUMNNAME"];
      string incFormula = lvlProps["INC_EXPRESSION"];

      SelectField selField;
      if (incFormula == null)
      {
        // This fails for user hierarchies and Formula or Property dims.
        var colProps = _accessor.GetTableColumn(_conn, tableName, columnName);
        selField = new SelectField
        {
          field = colProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"],
          label = colProps["XL3_COLUMN_CAPTION"],
        };
      }
      else
      {
        selField = new SelectField
        {
          datePart = true,
          formula = incFormula,
          label = lvlProps["LEVEL_CAPTION"],
        };
      }
      selField.hierarchyUniqueName = lvlProps["HIERARCHY_UNIQUE_NAME"];
      return selField;
    }


    /// <summary>
    /// Depth range of the selected members of one hierarchy, as recorded by the filter builders;
    /// AddHierarchyFields reads only MaxLevel.
    /// </summary>
    class HierarchyInfo
    {
      public int MinLevel;
      public int MaxLevel;
      public bool HasDataMembers;
    }

    /// <summary>
    /// For each hierarchy recorded in _hierMaxLevels that has a field on columns or rows, inserts
    /// extra fields for the deeper levels right after that field. Hierarchies without a field are
    /// skipped.
    /// </summary>
    private void AddHierarchyFields(Query query)
    {
      // Internal functions
      (bool, Axes, int) GetPosition(string un)
      {
        // Columns are searched before rows, and the first field with a matching hierarchy unique
        // name wins.
        foreach (Axes axs in new Axes[] { Axes.Columns, Axes.Rows })
        {
          SelectField[] flds = query.axes[axs];
          for (int i = 0; i < flds.Length; i++)
          {
            if (flds[i].hierarchyUniqueName == un)
            {
              return (true, axs, i);
            }
          }
        }
        return (false, Axes.Unused, -1);
      }

      HierarchyInfo hierInfo;
      SelectField originalField;
      // This local function and NewUserHierLevelChildField read hierInfo and originalField, which
      // change on each loop pass. It works only because InsertRange below enumerates the lazy
      // Range before the next pass.
      SelectField NewChildField(int lvl)
      {
        // Copy makes a deep copy, so setting the level on one child does not touch the original or
        // the other children.
        SelectField f = Copy(originalField);
        f.hierarchy.level = lvl;
        if (lvl < hierInfo.MaxLevel) f.subTotal = true;
        return f;
      };
      // End of internal functions

      foreach (var pair in _hierMaxLevels)
      {
        string hierName = pair.Key;
        hierInfo = pair.Value;

        // Position is looked up each time because earlier insertions may have shifted indexes on
        // the same axis.
        var (found, axis, index) = GetPosition(hierName);
        if (!found) continue;

        SelectField[] defs = query.axes[axis];
        originalField = defs[index];

        HierOrigin hierOrigin = _accessor.GetHierOrigin(_conn, hierName);
        IEnumerable<SelectField> newFields = null;
        // Parent-child: the original becomes level 0 with a subtotal. With MaxLevel 2, copies for
        // levels 1 and 2 are added; level 1 gets a subtotal and the deepest level 2 does not.
        if (hierOrigin.IsParentChild)
        {
          originalField.hierarchy = new SelectFieldHierarchy { level = 0 };
          originalField.subTotal = true;
          if (hierInfo.MaxLevel > 0)
          {
            newFields = Enumerable.Range(1, hierInfo.MaxLevel)
              .Select(NewChildField);
          }
        }
        else if (hierOrigin.IsUser && hierInfo.MaxLevel > 0)
        {
          // For a user hierarchy, the new fields come from the ordered level list, indexes 1 to
          // MaxLevel, with level 0 being the original field. The list must have more than MaxLevel
          // entries.
          originalField.subTotal = true;
          List<Dictionary<string, string>> levels = _accessor.GetHierLevelsOrdered(_conn, hierName);

          SelectField NewUserHierLevelChildField(int lvl)
          {
            Dictionary<string, string> lvlProps = levels[lvl];
            SelectField f = this.CreateSelectField(lvlProps);
            if (lvl < hierInfo.MaxLevel) f.subTotal = true;
            return f;
          }

          newFields = Enumerable.Range(1, hierInfo.MaxLevel)
          .Select(NewUserHierLevelChildField);
        }

        // newFields stays null for hierarchies that are neither parent-child nor user, or for a
        // user hierarchy at depth 0, and the axis is then left unchanged.
        if (newFields != null)
        {
          var newFieldsList = new List<SelectField>(defs);
          newFieldsList.InsertRange(index + 1, newFields);
          query.axes[axis] = newFieldsList.ToArray();
        }
      }
    }

    /// <summary>
    /// Flattens every selection of every member set of the measures dimension into measures, in
    /// order. The result is lazy, so lookups happen when GenerateQuery calls ToArray.
    /// </summary>
    IEnumerable<Measure> GetMeasures( Dimension dim )
    {
      foreach ( MemberSet set in dim.MemberSets )
      {
        foreach ( MemberSelection sel in set.MemberSelections )
        {
          foreach ( Measure m in GetMeasures( sel, sel.Item ) )
          {
            yield return m;
          }
        }
      }
    }



    /// <summary>
    /// Resolves one selection item into zero or more measures, recursing for members, aggregate
    /// measures and custom selections.
    /// </summary>
    IEnumerable<Measure> GetMeasures( MemberSelection sel, SelectionItem item )
    {
      // The measures hierarchy name is fetched on every call, including recursive ones; it
      // qualifies the names recorded for native calculations.
      string measHierUn = _accessor.GetCubeProp( _conn, "XL3_MEASURES_HIERARCHY_UNIQUE_NAME" );
      MemberSetSelectionItem<string> hsi = item as MemberSetSelectionItem<string>;
      if( hsi != null)
      {
        // A set of keys is handled only for tuple queries; this direct cast throws
        // InvalidCastException for any other report type.
        TupleQuery<string> tupQry = (TupleQuery<string>)_report;
        foreach ( string key in hsi.Keys )
        {
          Member m;
          try
          {
            // A key that is not known metadata is not an error here; it falls through to the
            // report's native calculations.
            m = _accessor.InitMember( _conn, key );
          }
          catch(TalmeVio.Data.Access.MetadataException)
          {
            m = null;
          }
          if(m != null)
          {
            foreach( Measure f in GetMeasures(sel, m))
            {
              yield return f;
            }
          }
          else
          {
            ReportDefinition.CalculatedMember calcMem;
            // Keys found neither in metadata nor among native calculations are skipped silently.
            if( !tupQry.NativeCalculations.TryGetValue( key, out calcMem ) )
            {
              continue;
            }

            if( calcMem is TabularAggregateMeasure am)
            {
              foreach ( Measure f in GetMeasures( sel, am ) )
              {
                // Each generated measure's label, turned into a measures-hierarchy member name, is
                // mapped back to the calculation key in the tuple query.
                string newCalcUn = _accessor.FixMemberName( f.label, measHierUn );
                tupQry.NativeCalculationUniqueNames[newCalcUn] = key;
                yield return f;
              }
            }
            else if ( calcMem is ServerCalculatedMember scm)
            {
              string caption = scm.Caption ?? "";
              string newCalcUn = _accessor.FixMemberName( caption, measHierUn );
              tupQry.NativeCalculationUniqueNames[newCalcUn] = key;
              // The server calculation's expression is split into an aggregation and a formula; a
              // missing caption becomes the empty string for both the label and the recorded name.
              var (tabAggStr , measDax) = ParseSqlColonMeasure( scm.Mdx );
              yield return new Measure { aggregation = tabAggStr, formula = measDax, label = caption };
            }
          }
        }
      }
      else if ( item is Member member )
      {
        var measProps = _accessor.GetMeasureProps(_conn, member.UniqueName);
        var columnProps = _accessor.GetTableColumn(_conn, measProps["XL3_TABLE_NAME"], measProps["XL3_COLUMN_NAME"]);
        string defAgg = columnProps["XL3_COLUMN_DEF_AGG_FUNC"];
        // The column's own default aggregation wins; when it has none, the aggregation is derived
        // from the column's data type.
        TabularAggregateTypes agg = defAgg == null ? QueryGenerator.GetDefaultAggregationType(columnProps["XL3_COLUMN_DATATYPE"]) : Enum.ParseEnum<TabularAggregateTypes>(defAgg);
        yield return new Measure { aggregation = GetAggregation( agg ), field = columnProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"], label = measProps["MEASURE_CAPTION"], UniqueName = member.UniqueName };
      }
      else if ( item is TabularAggregateMeasure tam )
      {

        Dictionary<string, string> columnProps;
        // An aggregate measure tied to a hierarchy takes the column behind that hierarchy;
        // otherwise it uses its own table and column names.
        if(!tam.HierarchyUniqueName.IsNullOrEmpty())
        {
          var hierProps = _accessor.GetHierProps(_conn, tam.HierarchyUniqueName );
          columnProps = _accessor.GetTableColumn( _conn, hierProps["INC_TABLENAME"], hierProps["INC_COLUMNNAME"] );

        }
        else
        {
          columnProps = _accessor.GetTableColumn( _conn, tam.TableName, tam.ColumnName );

        }

        yield return new Measure
        {
          aggregation = GetAggregation( tam.Aggregate),
          field = columnProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"],
          label = tam.Caption ?? columnProps["XL3_COLUMN_CAPTION"],
        };
      }
      else if ( item is CustomSelectionItem csi )
      {
        // A custom item either expands into nested selection items, which are handled recursively,
        // or into raw member strings, which are resolved one by one below.
        if ( csi.UseSelections )
        {
          foreach ( SelectionItem selItem in csi.GetSelections() )
          {
            foreach( Measure m in GetMeasures( sel, selItem ) )
            {
              yield return m;
            }
          }
        }
        else
        {
          foreach ( string mem in csi.GetMembers() )
          {
            // Colon-style measure text is parsed directly into an aggregation and a formula, with
            // a missing caption set to "".
            if (_accessor.IsDaxColonMeasure(mem, out string caption, out string measDax))
            {
              var (tabAggStr, daxStr) = ParseSqlColonMeasure(measDax);
              caption = caption ?? "";
              yield return new Measure { aggregation = tabAggStr, formula = daxStr, label = caption };
            }
            else
            {
              // XL3 hasn't implemented user measure names yet
              //  -> Lookup by column name or measure name
              var anyMeas = _accessor.GetMeasures( _conn)
                .FirstOrDefault( m =>
                  string.Equals( m["MEASURE_UNIQUE_NAME"], mem, StringComparison.CurrentCultureIgnoreCase ) ||
                  string.Equals( m["MEASURE_NAME"], mem, StringComparison.CurrentCultureIgnoreCase ) ||
                  string.Equals( m["MEASURE_CAPTION"], mem, StringComparison.CurrentCultureIgnoreCase ) );

              // A match on unique name, name or caption, compared case-insensitively under the
              // current culture, takes the first hit and always uses the data-type default
              // aggregation.
              if( anyMeas != null )
              {
                var columnProps = _accessor.GetTableColumn(_conn, anyMeas["XL3_TABLE_NAME"], anyMeas["XL3_COLUMN_NAME"]);
                TabularAggregateTypes agg = QueryGenerator.GetDefaultAggregationType( columnProps["XL3_COLUMN_DATATYPE"] );
                yield return new Measure
                {
                  aggregation = GetAggregation( agg ),
                  field = columnProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"],
                  label = anyMeas["MEASURE_CAPTION"],
                  UniqueName = anyMeas["MEASURE_UNIQUE_NAME"]
                };
              }
              else
              {
                Dictionary<string, string> colProps;
                // The last fallback treats the string as a column name and works only when the
                // accessor finds exactly one such column.
                if( _accessor.TryGetOnlyColumnCalled( _conn, mem, out colProps ) )
                {
                  TabularAggregateTypes agg = QueryGenerator.GetDefaultAggregationType( colProps["XL3_COLUMN_DATATYPE"] );
                  yield return new Measure
                  {
                    aggregation = GetAggregation( agg ),
                    field = colProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"],
                    label = colProps["XL3_COLUMN_CAPTION"],
                  };
                }
                else
                {
                  // Cannot complete the query, so if this is just a filter
                  // to inspect members, this is more critical,
                  // or if it's an actual measure, then it's usually a problem.
                  if( _report.WarnOnInvalidMembers )
                  {
                    // When warnings are off, an unresolved member produces no measure and no
                    // error.
                    throw new Exception( $"Could not find measure {mem}" );
                  }
                }

              }
            }
          }
        }
      }
    }

    /// <summary>
    /// A member selection filter takes precedence. Only when there is none, and the hierarchy is
    /// not a user hierarchy, are set functions such as Search turned into a filter.
    /// </summary>
    Filter GetFilter( Dimension dim )
    {
      Filter incFilter = GetMemberFilter(dim);
      if ( incFilter == null && !dim.IsUser)
      {
        incFilter = GetSetSunctionsFilter( dim );
      }
      return incFilter;
    }


    /// <summary>
    /// Only server calculations become filters, as a formula that must evaluate true; any other
    /// calculation returns null, which GenerateQuery drops.
    /// </summary>
    Filter GetFilter(ReportDefinition.CalculatedMember calc)
    {
      switch (calc)
      {
        case ServerCalculatedMember scm:
          return new Filter
          {
            type = "formulaKey",
            formulaKey = scm.Mdx,
            value = new FilterValue
            {
              op = "IS_TRUE"
            }
          };
      }
      return null;
    }

    /// <summary>
    /// Builds the target of a filter with no value yet: a column key when the hierarchy has no
    /// expression, otherwise a formula key. Callers reach it only for non-user hierarchies, because
    /// user hierarchies throw.
    /// </summary>
    Filter CreateFilterForDimension(Dimension dim)
    {
      if ( dim.IsUser )
      {
        // Must use the Member.UniqueName
        throw new InvalidOperationException("Can not create a simple filter for a user hierarchy.");
      }
      else
      {
        Dictionary<string, string> hierProps = _accessor.GetHierProps(_conn, dim.UniqueName);

        var incFilter = new Filter
        {
          hierarchyUniqueName = dim.UniqueName
        };

        string formula = hierProps["INC_EXPRESSION"];
        if (formula == null)
        {
          var columnProps = _accessor.GetTableColumn(_conn, hierProps["INC_TABLENAME"], hierProps["INC_COLUMNNAME"]);
          incFilter.type = "fieldKey";
          incFilter.fieldKey = columnProps["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
        }
        else
        {
          incFilter.type = "formulaKey";
          incFilter.formulaKey = formula;
        }
        return incFilter;
      }
    }

    /// <summary>
    /// Keyed by hierarchy unique name and written by the filter builders; a later write for the
    /// same hierarchy replaces the earlier one.
    /// </summary>
    private Dictionary<string, HierarchyInfo> _hierMaxLevels = new Dictionary<string, HierarchyInfo>();
    private ITalmeVioLogger _logger;
    /// <summary>
    /// The report passed to the current GenerateQuery call.
    /// </summary>
    private Report _report;

    /// <summary>
    /// Fraction of a level's members that, once exceeded by the selection, makes a user-hierarchy
    /// filter be dropped altogether.
    /// </summary>
    const double RetrieveAllMembersThreshold = 0.75;

    /// <summary>
    /// Turns an explicit key selection into a filter. It returns null when nothing restricts the
    /// data: measures, non-key selections, no keys, or only the default member.
    /// </summary>
    Filter GetMemberFilter( Dimension dim )
    {
      if( dim.DimensionType == DimensionTypes.Measures )
        return null;

      // Only the first member selection is examined; anything other than a key set, such as a
      // custom selection, yields no member filter.
      MemberSetSelectionItem<string> mssi = dim.MemberSelections.FirstOrDefault()?.Item as MemberSetSelectionItem<string>;
      if( mssi == null )
      {
        // Custom selection?
        return null;
      }

      if( mssi.Keys.Count == 0 )
        return null;

      if( mssi.Keys.Count == 1 && mssi.Keys.First() == dim.DefaultMember )
      {
        return null;
      }

      // The default member is removed from the values, so keys {default, A} filter on A alone. The
      // sequence is lazy and is enumerated by each consumer below.
      var filterValues = mssi.Keys.Where( val => val != dim.DefaultMember );

      if( dim.IsUser )
      {
        // The depth range is stored even when no formula comes back, so AddHierarchyFields still
        // expands levels for the selection.
        string filterSql = GenerateUserHierarchyFilterSql(dim, filterValues, out int minLvl, out int maxLvl);
        _hierMaxLevels[dim.UniqueName] = new HierarchyInfo
        {
          MinLevel = minLvl,
          MaxLevel = maxLvl,
        };

        return filterSql == null ? null : new Filter
        {
          hierarchyUniqueName = dim.UniqueName,
          type = "formulaKey",
          formulaKey = filterSql,
          value = new FilterValue { op = "IS_TRUE" },
        };
      }
      else
      {
        Dictionary<string, string> hierProps = _accessor.GetHierProps(_conn, dim.UniqueName);
        string britevioDataType = hierProps["INC_DATATYPE"];

        Filter britevioFilter = CreateFilterForDimension(dim);

        // Parent-child selections become a descendant filter, which may be null; the data type is
        // not used on that path.
        if (dim.IsParentChild)
        {
          britevioFilter = ConfigureParentChildFilter(britevioFilter, filterValues);
          return britevioFilter;
        }
        else
        {
          // Unique names are converted to the source's value format for the hierarchy's data type,
          // while plain captions pass through unchanged.
          IEnumerable<string> filterMemberNames =
            filterValues.Select(mem => MemberStringToBritevioString(mem, britevioDataType));
          britevioFilter.value = new FilterValue
          {
            op = "IN_LIST",
            values = filterMemberNames.ToArray()
          };
          // An empty list after removing the default member means no restriction, so null is
          // returned.
          if (britevioFilter.value.values.Length > 0)
          {
            CleanupFilter(britevioFilter);
            return britevioFilter;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Builds a descendant filter from parent-child member keys and records their depth range.
    /// Members not found in the hierarchy's key lookup are dropped.
    /// </summary>
    private Filter ConfigureParentChildFilter(Filter britevioFilter, IEnumerable<string> filterValues)
    {
      int minDep = int.MaxValue;
      int maxDep = 0;
      bool hasDataMember = false;
      var mems = new List<string>();
      var hierMems = new List<HierarchyMember>();
      HierarchyMembers hierMemData = _accessor.GetHierarchyMembers(_conn, britevioFilter.hierarchyUniqueName, true);
      HierarchyMembersNavigator<HierarchyMember, string> hierMemNav = _accessor.GetHierarchyMemberNavigator(_conn, britevioFilter.hierarchyUniqueName);
      foreach (string mem in filterValues)
      {
        HierarchyMember hierMem;

        // Check for measure selection within a p-c hierarchy
        string lookupKey = mem;
        // A data member is looked up through its parent key but counts one level deeper. A key at
        // depth 2 with the suffix gives MinLevel 2 and MaxLevel 3.
        bool isDataMem = lookupKey.EndsWith(".DataMember");
        if (isDataMem)
        {
          lookupKey = lookupKey.Substring(0, lookupKey.Length - ".DataMember".Length);
          hasDataMember = true;
        }

        string britevioMemberKey = BritevioDataAccessor.GetParentChildMemberKey(lookupKey, out int depth);
        minDep = Math.Min(minDep, depth);
        if (isDataMem)
          depth += 1;
        maxDep = Math.Max(maxDep, depth);

        // A member is skipped when a member kept earlier is its ancestor, because the descendant
        // filter on that ancestor already covers it.
        if (hierMemData.memberLookupByKey.TryGetValue(lookupKey, out hierMem) &&
          !hierMems.Any(p => hierMemNav.IsAncestor(p, hierMem)))
        {
          // Member is neither selected as a children or as a parent of, or any other descendant of an already selected member
          hierMems.Add(hierMem);
          mems.Add(britevioMemberKey);
        }
      }
      // Recorded before the emptiness check, so level expansion happens even when no filter is
      // returned.
      _hierMaxLevels[britevioFilter.hierarchyUniqueName] = new HierarchyInfo
      {
        MinLevel = minDep,
        MaxLevel = maxDep,
        HasDataMembers = hasDataMember
      };

      // If no members are left, all members exist under an already seleted member OR no members were selected
      if (!hierMems.ContainsSameItems(hierMemData.members.AsReadWrite()) && mems.Count > 0)
      {
        // Reached only when some members were kept and they are not the hierarchy's full member
        // set; selecting every member means no restriction.
        britevioFilter.value = new FilterValue { op = "IS_DESCENDANT", values = mems.ToArray() };
        CleanupFilter(britevioFilter);
        return britevioFilter;
      }
      return null;
    }

    /// <summary>
    /// A null key produces an isNull test; otherwise an equality with the value escaped for its
    /// type, for example "col = " followed by the escaped value.
    /// </summary>
    string GetFilterEquals( string val, string columnName, DataTypes dt, string incDt )
    {
      if( val == null )
        return $"isNull({columnName})";

      string str = $"{columnName} = {EscapeTypedValue( val, dt, incDt )}";
      return str;
    }

    /// <summary>
    /// Various set functions result in member filter changes.
    /// Look through the set functions to handle these cases.
    /// </summary>
    private Filter GetSetSunctionsFilter(Dimension dim)
    {
      // The filter starts with an empty value; it is returned only if a Search set function fills
      // in values.
      var britevioFilter = CreateFilterForDimension(dim);
      britevioFilter.value = new FilterValue();

      IEnumerable<SetFunction> filterSetFuncs = dim.SetFunctions;

      // Set functions on the first member set are applied after the dimension's own, so a Search
      // there overrides one on the dimension.
      if (dim.MemberSets.Count > 0)
      {
        filterSetFuncs = filterSetFuncs.Concat(dim.MemberSets[0].SetFunctions);
      }

      ApplySetFunctions( filterSetFuncs, britevioFilter );

      if( britevioFilter.value.values?.Length > 0 )
      {
        CleanupFilter(britevioFilter);
        return britevioFilter;
      }
      return null;
    }


    /// <summary>
    /// Builds a formula selecting the chosen user-hierarchy members and reports their depth range.
    /// Each key array holds two leading entries, then one key per level from index 2, so a member
    /// at depth d has length d + 3. Null means no filter.
    /// </summary>
    string GenerateUserHierarchyFilterSql(Dimension dim, IEnumerable<string> filterValues, out int minDepth, out int maxDepth)
    {
      // Member names split into keys and level-distributed

      StringComparer sc = StringComparer.Ordinal;
      int minDep = int.MaxValue;
      int maxDep = 0;
      // One counter per hierarchy level. Every member depth must be below the level count, or the
      // increment below throws IndexOutOfRangeException.
      int[/*depth*/] levelMemCounts = new int[int.Parse(_accessor.GetHierProp(_conn, dim.UniqueName, "XL3_LEVEL_COUNT"), CultureInfo.InvariantCulture)];

      bool containsNull = false;
      // The Select has side effects (depth range, per-level counts, null flag), and ToArray runs
      // it exactly once before those values are read.
      string[][] filterValKeys = filterValues
        .Select(mem =>
        {
          string[] ret = BritevioDataAccessor.GetUserMemberKey(mem, out int cDep);
          minDep = Math.Min(minDep, cDep);
          maxDep = Math.Max(maxDep, cDep);
          levelMemCounts[cDep]++;
          // Only the deepest key of each member is checked for null; any null disables the IN form
          // for every level.
          containsNull |= (ret[ret.Length - 1] == null);
          return ret;
        })
        .ToArray(); ;

      // The out values are set before any early return, so callers record a depth range even when
      // no formula is built.
      minDepth = minDep;
      maxDepth = maxDep;

      if (filterValKeys.Length == 0)
        return null;

      var tupleQry = _report as TupleQuery<string>;
      if (tupleQry != null)
      {
        var originalReportDim = tupleQry.OriginalQuery.FindDimension(dim.UniqueName);

        // Applies only when the original query still places this dimension on some axis.
        if (originalReportDim.Dimensions.Axis.ID != Axes.Unused)
        {
          if (!originalReportDim.HasSelectionItems() || originalReportDim.GetSelectionCount() == 0)
          {
            // TalmeVio is passing a dimension we have on an axis that currently doesn't have selections.
            //  -> That might be ok if this is for expanding a row/column, otherwise this returns (All).
            //  -> Don't want it for 'Top X' or repopulating selections in Connect4 for instance.
            return null;
          }
        }
      }


      // If the dimension is on a query axis, we must query all levels.
      // If the dimension is on a slicer, we only need to query the level above as users can digrill themselves.

      List<Dictionary<string, string>> levels = _accessor.GetHierLevelsOrdered(_conn, dim.UniqueName);
      // Per level, the formula when the level has one, otherwise the column's query name; index i
      // matches key index i + 2.
      string[] columnNames = levels.Select(lvl => { return lvl.TryGetValue("INC_EXPRESSION", out string formula) && formula != null ? formula : _accessor.GetTableColumn(_conn, lvl["INC_TABLENAME"], lvl["INC_COLUMNNAME"])["XL3_TABLE_AND_COLUMN_QUERY_NAME"]; }).ToArray();
      string[] incTypes = levels.Select(lvl => { return lvl["INC_DATATYPE"]; }).ToArray();
      DataTypes[] dtTypes = incTypes.Select(idt => BritevioDataAccessor.BritevioDataTypeToDataType(idt)).ToArray();

      // Level information supplies member counts and duplicate-name flags for the checks below.
      HierarchyMembers hierMems = _accessor.GetHierarchyMembers(_conn, dim.UniqueName, true);

      // In situations where all of our key paths in the filter are of the same length
      // and we are not missing any members of the deepest level, we can filter the deepest
      // level using IN(colx, "member1", "member2", ...).
      bool FilterLevelUsingIn(int minLvl, int maxLvl)
      {
        // There are no missing levels in the filter and the same amount of levels for each member
        return minLvl == maxLvl && LevelHasNoDuplicatesOrNull(minLvl);
      };

      // True when every path has the same length and that level is free of duplicates and nulls.
      // An empty collection returns false.
      bool IsFilterExpressableByLowestLevelInValue(ICollection<string[]> sqlFilterValues)
      {
        int common = -1;
        foreach (string[] mem in sqlFilterValues)
        {
          if (common == -1)
          {
            common = mem.Length;
          }
          else if (mem.Length != common)
          {
            common = -1;
            break;
          }
        }

        if (common == -1)
        {
          // There are no missing levels in the filter and the same amount of levels for each member
          return false;
        }

        int lvl = common - 3; // Subtract entire name and 2 "All"s -> 1-indexed lowest element level
        return LevelHasNoDuplicatesOrNull(lvl);
      }
      // The IN form matches on one level's keys alone, so it is valid only when no key is null and
      // the level has no duplicate names.
      bool LevelHasNoDuplicatesOrNull(int lvl)
      {
        return !containsNull && !hierMems.levelInfos[lvl].hasDuplicateNames;
      }

      // Filters on the level at minDep: one path gives an equality, several give in(column, v1,
      // v2, ...).
      string ComplexFilterWhereOnlyLeafSelection( ICollection<string[]> sqlFilterValues )
      {
        string columnName = columnNames[minDep];
        DataTypes dt = dtTypes[minDep];
        string incDt = incTypes[minDep];
        if( sqlFilterValues.Count == 1 )
          return GetFilterEquals( sqlFilterValues.First()[2 + minDep], columnName, dt, incDt );

        return $"in({columnName}, {string.Join( ", ", sqlFilterValues.Select( v => EscapeTypedValue( v[2 + minDep], dt, incDt ) ) )})";
      }

      // Sub-optimal filter, just an OR of ANDs. If more than one level in the user hierarchy is filtered, this is what we get.
      // Attempt some optimizations in this form.
      //  -> If there's just one key at a particular level, simplify the AND with the parent to just be an equals instead.
      //  -> If all keys at a particular level are used, omit that level from the filtering - this is optional, but generates a simpler query.
      string WhereFilter(ICollection<string[]> sqlFilterValues)
      {
        // Builds an or() of per-path terms. A path with a single key tests level 0 with equals,
        // and longer paths and() one equality per level. Paths [_, _, A] and [_, _, B, C] give
        // roughly "or(c0 = A, and(c0 = B, c1 = C))"; no paths gives null.
        StringBuilder sb = new StringBuilder();
        int cnt = 0;
        string sep = null;
        foreach (string[] keyEls in sqlFilterValues)
        {
          // "or(" is inserted only once a second path arrives, so a single path is not wrapped.
          if (cnt == 1)
          {
            sb.Insert(0, "or(");
          }

          sb.Append(sep);

          if (keyEls.Length == 3)
          {
            // Single entry
            sb.Append(GetFilterEquals(keyEls[2], columnNames[0], dtTypes[0], incTypes[0]));
          }
          else
          {
            // Multiple contribution, must AND these together
            sb.Append("and(");
            string and = "";
            for (int i = 2; i < keyEls.Length; i++)
            {
              sb.Append(and + GetFilterEquals(keyEls[i], columnNames[i - 2], dtTypes[i - 2], incTypes[i - 2]));
              and = ", ";
            }
            sb.Append(")");
          }

          sep = ", ";
          cnt++;
        }
        if (cnt > 1)
        {
          sb.Append(")");
        }

        if (cnt > 0)
        {
          return sb.ToString();
        }
        return null;
      }

      // Keys compare by array content with ordinal string comparison, so equal paths held in
      // different arrays share an entry.
      Dictionary<string[], string[]> optimizedKeySets = new Dictionary<string[], string[]>(new ArrayEqualityComparer<string[], string>(sc));
      string ret = null;

      // A slicer dimension gets no threshold check or path merging; its filter is built straight
      // from all selected paths.
      if (dim.Dimensions.Axis.ID == Axes.Filters)
      {
        if (FilterLevelUsingIn(minDep, maxDep))
        {
          // Simple filter in a where clause
          ret = ComplexFilterWhereOnlyLeafSelection(filterValKeys);
        }
        else
        {
          ret = WhereFilter(filterValKeys);
        }
        return ret;
      }

      // Calculate number of unique paths at each level
      // if this is 100%, we just need to query that level
      // Could apply generically, but if we're expanding a 2-level drill path we'd end pulling in all values from sql.
      if (levelMemCounts.Zip(hierMems.levelInfos, (count, lvlInfo) => new { count, lvlInfo }).Where(pair => (double)pair.count / pair.lvlInfo.memberCount > RetrieveAllMembersThreshold).Any())
      {
        // We have enough distinct members at level to warrent a simpler query for all values
        return null; // Works as base Filter
      }

      // Find common base paths, if we have more than one of these, the paths must diverge and then be refocused.
      // Only apply this optimization if it will affect filter members
      foreach (string[] mem in filterValKeys)
      {
        // The base path is the level keys from level 0 down to minDep; paths sharing it are
        // merged.
        string[] basePath = new string[minDep + 1];
        Array.Copy(mem, 2, basePath, 0, basePath.Length);

        if (optimizedKeySets.TryGetValue(basePath, out string[] existingKeys))
        {
          // We have seen this path before. Try to compare
          int firstDiff = -1;
          // Comparison starts at the first level below minDep. With minDep 0, existing [_, _, X,
          // Y, P] and new [_, _, X, Y, Q] first differ at index 4, so the entry becomes [_, _, X,
          // Y], which selects all of Y.
          for (int i = 2 + minDep + 1; i < mem.Length && i < existingKeys.Length; i++)
          {
            if (!sc.Equals(mem[i], existingKeys[i]))
            {
              firstDiff = i;
              break;
            }
          }

          // With no difference over the common length, the shorter path wins because it already
          // covers the longer one.
          if (firstDiff == -1)
          {
            // The existing path ends earlier than the current path
            if (mem.Length < existingKeys.Length)
            {
              optimizedKeySets[basePath] = mem;
            }
          }
          else
          {
            // Existing path diverges at some point earlier discovered - replace with this path
            string[] shorterKeys = new string[firstDiff];
            Array.Copy(existingKeys, shorterKeys, firstDiff);
            optimizedKeySets[basePath] = shorterKeys;
          }
        }
        else
        {
          // New path
          optimizedKeySets.Add(basePath, mem);
        }
      }

      // After merging, the IN form is used only if all merged paths have the same length and that
      // level is clean; otherwise the or/and form is used.
      if (IsFilterExpressableByLowestLevelInValue(optimizedKeySets.Values))
      {
        ret = ComplexFilterWhereOnlyLeafSelection(optimizedKeySets.Values);
      }
      else
      {
        ret = WhereFilter(optimizedKeySets.Values);
      }
      return ret;
    }

    /// <summary>
    /// Lists every member string of every selection as a unique name qualified by this dimension's
    /// hierarchy; lazy.
    /// </summary>
    public IEnumerable<string> GetMemberUniqueNames(Dimension dim)
    {
      return dim.MemberSets.SelectMany(set => set.MemberSelections)
        .SelectMany(sel => GetMemberStrings(sel, sel.Item))
        .Select(mem => MemberStringToUniqueName(dim.UniqueName, mem));
    }

    /// <summary>
    /// Custom items expand recursively or to their raw member strings; default-member, all-members
    /// and level items contribute nothing, and any other item gives its unique name.
    /// </summary>
    IEnumerable<string> GetMemberStrings(MemberSelection sel, SelectionItem item)
    {
      if (item is CustomSelectionItem csi)
      {
        if (csi.UseSelections)
        {
          foreach (SelectionItem selItem in csi.GetSelections())
          {
            foreach (string mem in GetMemberStrings(sel, selItem))
            {
              yield return mem;
            }
          }
        }
        else
        {
          foreach (string mem in csi.GetMembers())
          {
            yield return mem;
          }
        }
      }
      else if(!(
        item is TalmeVio.Data.ReportDefinition.DefaultMember ||
        item is TalmeVio.Data.ReportDefinition.HierarchyMembers ||
        item is TalmeVio.Data.ReportDefinition.Level
        ))
      {
        // The rest are hopefully compliant
        yield return item.UniqueName;
      }
    }

    /// <summary>
    /// A string that is already a unique name is returned unchanged; anything else is turned into a
    /// member name of the given hierarchy.
    /// </summary>
    string MemberStringToUniqueName( string hier, string mem )
    {
      // The user may enter a unique name even when they normally work
      // with captions, so don't assume a map from sqx caption to unique names.
      return _accessor.IsMemberUniqueName(mem ) ? mem : _accessor.FixMemberName( mem, hier );
    }

    /// <summary>
    /// Only unique names are converted; a caption is passed on as the filter value unchanged.
    /// </summary>
    string MemberStringToBritevioString( string mem, string britevioDataType )
    {
      // The user may enter a unique name even when they normally work
      // with captions, so don't assume a map from sqx caption to unique names.
      return _accessor.IsMemberUniqueName(mem) ? UniqueNameToBritevioString( mem, britevioDataType) : mem;
    }
    /// <summary>
    /// Converts the last part of a unique name into the source's value format for the given data
    /// type. Text that does not parse as that type is returned as the raw caption; a name that
    /// cannot be parsed throws MetadataException.
    /// </summary>
    string UniqueNameToBritevioString( string un, string britevioDataType )
    {
      if( !MdxParser.TryParseUniqueNameParts( un, out string[] unParts, true ) )
      {
        throw new TalmeVio.Data.Access.MetadataException( "Invalid member name" );
      }
      // Assume the member corresponds to the hierarchy specified rather than the cube.
      string memberNameFormatString = BritevioDataAccessor.GetMemberNameFormatString( britevioDataType );
      string britevioQueryFormat = BritevioDataAccessor.GetBritevioQueryFormatString( britevioDataType );

      string memCaption = unParts[unParts.Length - 1];
      if( memCaption.IsNullOrEmpty() )
      {
        // This is "[#Unspecified]"
        return memCaption;
      }

      switch( britevioDataType )
      {
        case "integer":
        case "long":
        case "double":
          {
            // NumberStyles.None accepts only digits, so "42" is reformatted while "-5" or "4.5"
            // fall through and are returned as the caption.
            if( double.TryParse( memCaption, NumberStyles.None, CultureInfo.InvariantCulture, out double num ) )
            {
              return num.ToString( britevioQueryFormat );
            }
            break;
          }

        case "timestamp":
        case "date":
          {
            // Dates are tried first in the member-name format, then as a number read as an OLE
            // Automation date; both are written in the query format.
            if( DateTime.TryParseExact( memCaption, memberNameFormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt ) )
            {
              return dt.ToString( britevioQueryFormat, CultureInfo.InvariantCulture );
            }
            else if( double.TryParse( memCaption, NumberStyles.Any, CultureInfo.InvariantCulture, out double num ) )
            {
              return DateTime.FromOADate( num ).ToString( britevioQueryFormat, CultureInfo.InvariantCulture );
            }

            break;
          }
      }
      return memCaption;
    }
    /// <summary>
    /// Copies Search settings into the filter's value, so a later Search overwrites an earlier one.
    /// Sorting is ignored here, and any other set function throws DataException with its type name.
    /// </summary>
    void ApplySetFunctions( IEnumerable<SetFunction> setFuncs, Filter britevioFilter )
    {
      foreach( SetFunction sf in setFuncs )
      {
        switch( sf )
        {
          case Search search:
            {
              britevioFilter.value.op = GetFilterOp( search.SearchStringType );
              // The multi-text list is preferred; otherwise the single text becomes a one-element
              // list.
              britevioFilter.value.values = search.Texts?.Value ?? new string[] { search.Text.Value };

              break;
            }
          case TalmeVio.Data.ReportDefinition.Sorting sorting:
            {
              break;
            }
          default:
            throw new DataException( $"Function '{sf.GetType().FullName}' not supported" );
        }
      }
    }

    /// <summary>
    /// Turns Sorting set functions, including nested ones, into sort entries on the field, in
    /// encounter order; other set functions are ignored here.
    /// </summary>
    void ApplySetFunctions( Dimension dim, SelectField select )
    {
      IEnumerable<SetFunction> flattenedSetFuncs = dim.SetFunctions.AllRecursive( sf => sf.SetFunctions );
      var sorts = new List<Sorting>();
      foreach( SetFunction sf in flattenedSetFuncs )
      {
        switch( sf )
        {
          case TalmeVio.Data.ReportDefinition.Sorting sort:
            bool good = true;
            // Parent-child dimensions accept only sorts other than by value or by caption; those
            // two are dropped without notice.
            if ( dim.IsParentChild )
            {
              if ( sort.Type == SortingType.Value ||
                   sort.Type == SortingType.Caption )
              {
                good = false;
              }
            }
            if( good )
            {
              Dictionary<string, string> sortHierProps = null;
              try
              {
                // A property sort uses the hierarchy named by the property; every other sort uses
                // the dimension's own hierarchy.
                if ( sort.Type == SortingType.Property )
                {
                  sortHierProps = _accessor.GetHierProps(_conn, sort.Property.Value);
                }
                else
                {
                  sortHierProps = _accessor.GetHierProps(_conn, dim.UniqueName);
                }
              }
              catch ( TalmeVio.Data.Access.MetadataException ex )
              {
                // A missing hierarchy is logged and that sort is skipped instead of failing the
                // whole query.
                _logger.Error( ex, "Could not find sort property {0}", sort.Property.Value );
              }

              if ( sortHierProps != null )
              {
                string tableName = sortHierProps["INC_TABLENAME"];
                string columnName = sortHierProps["INC_COLUMNNAME"];
                string incFormula = sortHierProps["INC_EXPRESSION"];

                string fld = null;
                string formula = null;
                // As with fields, a column is used when the hierarchy has no expression, otherwise
                // the expression is used as a formula.
                if (incFormula == null)
                {
                  fld = _accessor.GetTableColumn(_conn, tableName, columnName)["XL3_TABLE_AND_COLUMN_QUERY_NAME"];
                }
                else
                {
                  formula = incFormula;
                }

                sorts.Add(new Sorting
                {
                  field = fld,
                  formula = formula,
                  dir = GetSortDirText(sort.Direction.Value)
                });
              }
            }
            break;
        }
      }

      // The field's sorting is replaced only when at least one sort survived.
      if ( sorts.Count > 0 )
      {
        select.sorting = sorts.ToArray();
      }
    }

    /// <summary>
    /// Deep-copies a field by round-tripping it through JSON, then sets the hierarchy unique name
    /// from the source, so the copy keeps it whatever the serializer writes.
    /// </summary>
    internal static SelectField Copy( SelectField f )
    {
      SelectField newField = JsonConvert.DeserializeObject<SelectField>(JsonConvert.SerializeObject(f));
      newField.hierarchyUniqueName = f.hierarchyUniqueName;
      return newField;
    }
  }
}
