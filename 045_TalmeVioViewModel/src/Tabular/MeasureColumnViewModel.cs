/*
 * Presents a measure column to the view and exposes its optional TableFilter as one comparison
 * operator plus up to two double values. The getters read the current filter and turn any
 * comparison item into a DoubleFilterItem. They also map an AND combination back to Between or
 * BetweenExclusive. Each setter rebuilds the whole filter through SetFunction from the operator
 * and both values, passing the current values of the other two properties back in. GetFilterItem
 * chooses the filter item class from the column's data type, which is looked up through the
 * connection unless the column is an aggregation or calculated measure.
 */
using System;
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.ViewModel.Tabular
{
  public class MeasureColumnViewModel : ColumnViewModel
  {
    #region member variable
    /// <summary>
    /// Needed only by GetFilterItem, to look up the source table column's data type.
    /// </summary>
    Connection _connection;
    #endregion

    #region constructor
    public MeasureColumnViewModel(ApplicationContext ctx, MeasureColumn column, Connection conn) : base(ctx, column)
    {
      MeasureColumn = column;
      _connection = conn;
    }

    /// <summary>
    /// Runs the three-argument constructor first, then replaces whatever caption the base set.
    /// </summary>
    public MeasureColumnViewModel(ApplicationContext ctx, MeasureColumn column, Connection conn, string caption) : this(ctx, column, conn)
    {
      Caption = caption;
    }
    #endregion

    #region public properties
    public override OlapObjectImageType ImageType
    {
      get
      {
        if (MeasureColumn is ColumnAggregation)
          return OlapObjectImageType.ColumnAggregate;
        else
          return OlapObjectImageType.Measure;
          
      }
    }
    public MeasureColumn MeasureColumn { get; private set; }

    public IFilterItem Filter => (MeasureColumn.Function as TableFilter)?.Filter;

    /// <summary>
    /// Between-style operators are inferred from a combination filter; a null filter reports the -1
    /// sentinel, which SetFunction treats as clearing the filter.
    /// </summary>
    public ComparisonOperators ComparisonOperator
    {
      get
      {
        if (Filter is CombinationFilterItem)
        {
          // Only the first item decides: SetFunction writes >= for Between and > for
          // BetweenExclusive, so a combination of > 5 and <= 10 reads back as BetweenExclusive.
          if (FilterItem1.Operator == ComparisonOperators.GreaterThanOrEqualTo)
            return ComparisonOperators.Between;
          else
            return ComparisonOperators.BetweenExclusive;
        }
        else if (Filter != null)
          return ConvertToDoubleFilterItem(Filter).Operator;
        else
          return (ComparisonOperators)(-1);
      }
      set
      {
        // Changing the operator keeps the current values, so switching from Between to a single
        // comparison keeps Value1 and drops Value2.
        SetFunction(value, Value1, Value2);
      }
    }
    public DoubleFilterItem FilterItem1
    {
      get
      {
        // With no filter, ConvertToDoubleFilterItem(null) returns an empty DoubleFilterItem rather
        // than null, so Value1 can be read before any filter exists.
        if (!(Filter is CombinationFilterItem cif))
          return ConvertToDoubleFilterItem(Filter);
        else
          return ConvertToDoubleFilterItem(cif.Items[0]);
      }
    }
    public IVariable<double> Value1
    {
      get
      {
        return FilterItem1.Value;
      }
      set
      {
        SetFunction(ComparisonOperator, value, Value2);
      }
    }
    public DoubleFilterItem FilterItem2
    {
      get
      {
        // A single comparison has no second bound, so Value2 reads as null.
        if (!(Filter is CombinationFilterItem cif))
          return null;
        else
          return ConvertToDoubleFilterItem(cif.Items[1]);
      }
    }
    public IVariable<double> Value2
    {
      get
      {
        return FilterItem2?.Value;
      }
      set
      {
        SetFunction(ComparisonOperator, Value1, value);
      }
    }

    public bool IsColumnAggregate => MeasureColumn is ColumnAggregation;

    public string FormatString
    {
      get { return MeasureColumn.FormatString; }
      set { if (value != FormatString) MeasureColumn.FormatString = value; }
    }
    #endregion

    #region private methods

    /// <summary>
    /// Replaces MeasureColumn.Function with a freshly built filter each time instead of editing the
    /// existing one.
    /// </summary>
    private void SetFunction(ComparisonOperators op, IVariable<double> value1, IVariable<double> value2)
    {
      switch (op)
      {
        case (ComparisonOperators)(-1):
          MeasureColumn.Function = null;
          break;
        // Between becomes value1 <= x < value2, and BetweenExclusive becomes value1 < x <= value2,
        // both wrapped in one AND filter.
        case ComparisonOperators.Between:
        case ComparisonOperators.BetweenExclusive:
          CombinationFilterItem cif = new AndFilterItem();
          var item1 = GetFilterItem(value1);
          ((IComparisonFilterItem)item1).Operator = op == ComparisonOperators.Between ? ComparisonOperators.GreaterThanOrEqualTo : ComparisonOperators.GreaterThan;
          cif.Items.Add(item1);
          var item2 = GetFilterItem(value2);
          ((IComparisonFilterItem)item2).Operator = op == ComparisonOperators.Between ? ComparisonOperators.LessThan : ComparisonOperators.LessThanOrEqualTo;
          cif.Items.Add(item2);
          var tf = new TableFilter();
          tf.Filter = cif;
          MeasureColumn.Function = tf;
          break;
        // Any other operator builds a single comparison from value1; value2 is ignored.
        default:
          var item = GetFilterItem(value1);
          ((IComparisonFilterItem)item).Operator = op;
          var tfunc = new TableFilter();
          tfunc.Filter = item;
          MeasureColumn.Function = tfunc;
          break;
      }
    }

    /// <summary>
    /// Non-double items keep their operator, and the value is copied only when it is a range
    /// variable whose range is valid; otherwise Value stays unset.
    /// </summary>
    private DoubleFilterItem ConvertToDoubleFilterItem(IFilterItem filter)
    {
      if (filter is DoubleFilterItem dfi)
        return dfi;
      else
      {
        var comparison = filter as IComparisonFilterItem;
        var range = (filter as IFilterValueItem)?.Variable as IRangeVariable;

        DoubleFilterItem result = new DoubleFilterItem();
        if (comparison != null)
          result.Operator = comparison.Operator;
        if (range != null && range.RangeIsOK)
          result.Value = new DoubleRangeVariable(range.Range);

        return result;
      }
    }

    private IFilterItem GetFilterItem(IVariable<double> variable)
    {
      DataTypes dataType;
      // Aggregations and calculated measures are always treated as numeric, without querying the
      // connection.
      if (MeasureColumn is ColumnAggregation || MeasureColumn is CalculatedMeasure)
        dataType = DataTypes.Numeric;
      else
        dataType = TalmeVio.Data.Properties.Column.GetDataType(DataEngine.GetTableColumn(_connection, MeasureColumn.TableName, MeasureColumn.ColumnName));

      switch (dataType)
      {
        // For date, boolean and string columns, the value is carried over only when it is an
        // IRangeVariable; any other variable leaves the item without a value.
        case DataTypes.DateTime:
          DateTimeFilterItem dtfi = new DateTimeFilterItem();
          if (variable is IRangeVariable)
            dtfi.Value = new DateTimeRangeVariable((variable as IRangeVariable).Range);
          return dtfi;
        case DataTypes.Boolean:
          BoolFilterItem bfi = new BoolFilterItem();
          if (variable is IRangeVariable)
            bfi.Value = new BoolRangeVariable((variable as IRangeVariable).Range);
          return bfi;
        case DataTypes.String:
          StringFilterItem sfi = new StringFilterItem();
          sfi.SearchType = SearchStringTypes.Unknown;
          if (variable is IRangeVariable)
            sfi.Value = new StringRangeVariable((variable as IRangeVariable).Range);
          return sfi;
        default:
          // Numeric and all other data types keep the passed variable unchanged.
          DoubleFilterItem dfi = new DoubleFilterItem();
          dfi.Value = variable;
          return dfi;
      }
    }
    #endregion
  }
}
