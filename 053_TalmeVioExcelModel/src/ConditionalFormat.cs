/*
 * Wraps one Excel conditional-format object in the TalmeVio model and translates between Excel
 * interop values and model values. At most one of seven typed fields holds the wrapped COM object,
 * and a constructor sets it. Every accessor checks those fields in a fixed order and reads from,
 * or writes to, the first one that is non-null. Static ConvertEnum overloads map condition types,
 * comparison operators, text operators and time periods in both directions, and each has a
 * fallback for unmapped values. Interior, font and border access goes through private helpers that
 * cover only four kinds, and CopySettings copies settings from one wrapper onto another of the
 * same kind.
 */
using System;
using TalmeVio.Extensions;
using TalmeVio.Excel.Extensions;
using TalmeVio.Model;
using Ex = Microsoft.Office.Interop.Excel;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.Excel.Model
{
    [SuppressMessage("Reliability","CA1816",Justification = "Copied")]
    public class ConditionalFormat : TalmeVio.Model.ConditionalFormat
    {
        /// <summary>
        /// Sheet the condition belongs to. AppliesTo builds ranges with it, and CopySettings takes
        /// the source's Workbook from it, so copying needs this field set on the source.
        /// </summary>
        private Worksheet _worksheet;
        /// <summary>
        /// Column and row counts given at construction; they are only passed on to the Borders
        /// wrapper.
        /// </summary>
        private int _columnCount;
        private int _rowCount;

        /// <summary>
        /// Seven slots for the wrapped COM object, one per Excel condition kind. Accessors test
        /// them in this order, and the constructors set at most one of them.
        /// </summary>
        private Ex.FormatCondition _fmtCond;
        private Ex.ColorScale _colorScale;
        private Ex.Databar _databar;
        private Ex.IconSetCondition _icons;
        private Ex.Top10 _top10;
        private Ex.AboveAverage _abvAvg;
        private Ex.UniqueValues _unqVals;
        #region Property

        /// <summary>
        /// Yields whichever slot is set, in the same order the other accessors use, or null for a
        /// wrapper built without a matching object.
        /// </summary>
        public object FormatCondition { get { return _fmtCond ?? (object)_colorScale ?? (object)_databar ?? (object)_icons ?? (object)_top10 ?? (object)_abvAvg ?? (object)_unqVals; } }

        #endregion Property

        #region constructor
        /// <summary>
        /// Wraps a FormatCondition directly, and the other six slots stay null.
        /// </summary>
        public ConditionalFormat (Worksheet worksheet, Ex.FormatCondition ExcelFormatCondition, int columnCount, int rowCount)
        {
            _worksheet = worksheet;
            _columnCount = columnCount;
            _rowCount = rowCount;
            
            _fmtCond = ExcelFormatCondition;
        }

        public ConditionalFormat (Worksheet worksheet, object condition, int columnCount, int rowCount)
        {
            _worksheet = worksheet;
            _columnCount = columnCount;
            _rowCount = rowCount;
            // Picks the slot by the runtime type of condition. Null, or an object of none of the
            // seven types, leaves every slot null, so XlType is -1, StopIfTrue is false and
            // FormatCondition is null.
            if (condition is Ex.FormatCondition)
                _fmtCond = (Ex.FormatCondition)condition;
            else if (condition is Ex.ColorScale)
                _colorScale = (Ex.ColorScale)condition;
            else if (condition is Ex.Databar)
                _databar = (Ex.Databar)condition;
            else if (condition is Ex.IconSetCondition)
                _icons = (Ex.IconSetCondition)condition;
            else if (condition is Ex.Top10)
                _top10 = (Ex.Top10)condition;
            else if (condition is Ex.AboveAverage)
                _abvAvg = (Ex.AboveAverage)condition;
            else if (condition is Ex.UniqueValues)
                _unqVals = (Ex.UniqueValues)condition;
        }

        /// <summary>
        /// Sets no worksheet and no condition, so every slot stays null and both counts stay zero.
        /// </summary>
        public ConditionalFormat ()
        {
        }
        #endregion constructor

        #region XL Items
        /// <summary>
        /// Range the condition covers, taken from the first non-null slot, or null when nothing is
        /// wrapped.
        /// </summary>
        private Ex.Range XlAppliesTo {
            get {
                if (_fmtCond != null)
                    return _fmtCond.AppliesTo;
                else if (_colorScale != null)
                    return _colorScale.AppliesTo;
                else if (_databar != null)
                    return _databar.AppliesTo;
                else if (_icons != null)
                    return _icons.AppliesTo;
                else if (_top10 != null)
                    return _top10.AppliesTo;
                else if (_abvAvg != null)
                    return _abvAvg.AppliesTo;
                else if (_unqVals != null)
                    return _unqVals.AppliesTo;
                else
                    return null;
            }
        }

        /// <summary>
        /// Raw numeric condition type from the first set slot, or -1 when nothing is wrapped; Type
        /// maps this number through ConvertEnum.
        /// </summary>
        private int XlType
        {
            get
            {
                if (_fmtCond != null)
                    return (int)_fmtCond.Type;
                else if (_colorScale != null)
                    return (int)_colorScale.Type;
                else if (_databar != null)
                    return (int)_databar.Type;
                else if (_icons != null)
                    return (int)_icons.Type;
                else if (_top10 != null)
                    return (int)_top10.Type;
                else if (_abvAvg != null)
                    return (int)_abvAvg.Type;
                else if (_unqVals != null)
                    return (int)_unqVals.Type;
                else
                    return -1;
            }
        }

        public bool StopIfTrue
        {
            get
            {
                // Reads StopIfTrue from the first set slot and gives false when nothing is
                // wrapped. CopySettings copies this value onto the target's own slot.
                if (_fmtCond != null)
                    return _fmtCond.StopIfTrue;
                else if (_colorScale != null)
                    return _colorScale.StopIfTrue;
                else if (_databar != null)
                    return _databar.StopIfTrue;
                else if (_icons != null)
                    return _icons.StopIfTrue;
                else if (_top10 != null)
                    return _top10.StopIfTrue;
                else if (_abvAvg != null)
                    return _abvAvg.StopIfTrue;
                else if (_unqVals != null)
                    return _unqVals.StopIfTrue;
                else
                    return false;
            }
        }
        #endregion XL Items
        #region TalmeVio conditionals
        public TalmeVio.Model.Range AppliesTo
        {
            get
            {
                // Builds a new model Range on every read from the owning worksheet and the Excel
                // range, so two reads do not return the same object.
                return new TalmeVio.Excel.Model.Range(_worksheet, XlAppliesTo);
            }
        }
        public override TalmeVio.Model.ConditionalFormatType Type
        {
            get
            {
                // With an empty wrapper XlType is -1. Cast to the Excel enum it matches no case,
                // so ConvertEnum's default makes the result Expression.
                return ConvertEnum(unchecked((Ex.XlFormatConditionType)XlType));
            }
        }

        public override ComparisonOperators Operation
        {
            get
            {
                // Only FormatCondition carries an operator here, so every other kind reports None.
                if (_fmtCond == null)
                    return ComparisonOperators.None;
                // If reading Operator from Excel throws, the exception is swallowed and None is
                // returned. Operator values outside the eight mapped ones also give None, through
                // ConvertEnum's default.
                try
                {
                    return ConvertEnum((Ex.XlFormatConditionOperator)_fmtCond.Operator);
                }
                catch
                {
                    return ComparisonOperators.None;
                }
            }
        }

        /// <summary>
        /// Convert enums
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        internal static TalmeVio.Model.ConditionalFormatType ConvertEnum(Ex.XlFormatConditionType type)
        {
            // The default label shares the xlExpression case, so any unlisted value maps to
            // Expression, including the -1 from an empty wrapper.
            switch (type)
            {
                case Ex.XlFormatConditionType.xlCellValue:
                    return TalmeVio.Model.ConditionalFormatType.CellValue;
                default:
                case Ex.XlFormatConditionType.xlExpression:
                    return TalmeVio.Model.ConditionalFormatType.Expression;
                case Ex.XlFormatConditionType.xlColorScale:
                    return TalmeVio.Model.ConditionalFormatType.ColorScale;
                case Ex.XlFormatConditionType.xlDatabar:
                    return TalmeVio.Model.ConditionalFormatType.Databar;
                case Ex.XlFormatConditionType.xlTextString:
                    return TalmeVio.Model.ConditionalFormatType.TextString;
                case Ex.XlFormatConditionType.xlBlanksCondition:
                    return TalmeVio.Model.ConditionalFormatType.BlanksCondition;
                case Ex.XlFormatConditionType.xlTimePeriod:
                    return TalmeVio.Model.ConditionalFormatType.TimePeriod;
                case Ex.XlFormatConditionType.xlAboveAverageCondition:
                    return TalmeVio.Model.ConditionalFormatType.AboveAverageCondition;
                case Ex.XlFormatConditionType.xlUniqueValues:
                    return TalmeVio.Model.ConditionalFormatType.UniqueValues;
                case Ex.XlFormatConditionType.xlTop10:
                    return TalmeVio.Model.ConditionalFormatType.Top10;
                case Ex.XlFormatConditionType.xlErrorsCondition:
                    return TalmeVio.Model.ConditionalFormatType.ErrorsCondition;
                case Ex.XlFormatConditionType.xlIconSets:
                    return ConditionalFormatType.IconSets;
                case Ex.XlFormatConditionType.xlNoBlanksCondition:
                    return ConditionalFormatType.NoBlanksCondition;
                case Ex.XlFormatConditionType.xlNoErrorsCondition:
                    return ConditionalFormatType.NoErrorsCondition;

            }
        }

        internal static Ex.XlFormatConditionType ConvertEnum(TalmeVio.Model.ConditionalFormatType type)
        {
            // Reverse of the mapping above. The default label again shares the Expression case, so
            // a ConditionalFormatType without its own case becomes xlExpression.
            switch (type)
            {
                case ConditionalFormatType.CellValue:
                    return Ex.XlFormatConditionType.xlCellValue;
                case ConditionalFormatType.Expression:
                default:
                    return Ex.XlFormatConditionType.xlExpression;
                case ConditionalFormatType.ColorScale:
                    return Ex.XlFormatConditionType.xlColorScale;
                case ConditionalFormatType.Databar:
                    return Ex.XlFormatConditionType.xlDatabar;
                case ConditionalFormatType.TextString:
                    return Ex.XlFormatConditionType.xlTextString;
                case ConditionalFormatType.BlanksCondition:
                    return Ex.XlFormatConditionType.xlBlanksCondition;
                case ConditionalFormatType.TimePeriod:
                    return Ex.XlFormatConditionType.xlTimePeriod;
                case ConditionalFormatType.AboveAverageCondition:
                    return Ex.XlFormatConditionType.xlAboveAverageCondition;
                case ConditionalFormatType.UniqueValues:
                    return Ex.XlFormatConditionType.xlUniqueValues;
                case ConditionalFormatType.Top10:
                    return Ex.XlFormatConditionType.xlTop10;
                case ConditionalFormatType.ErrorsCondition:
                    return Ex.XlFormatConditionType.xlErrorsCondition;
                case ConditionalFormatType.IconSets:
                    return Ex.XlFormatConditionType.xlIconSets;
                case ConditionalFormatType.NoBlanksCondition:
                    return Ex.XlFormatConditionType.xlNoBlanksCondition;
                case ConditionalFormatType.NoErrorsCondition:
                    return Ex.XlFormatConditionType.xlNoErrorsCondition;
            }
        }


        internal static ComparisonOperators ConvertEnum(Ex.XlFormatConditionOperator op)
        {
            // The eight Excel operators map one to one, and any other value gives None.
            switch (op)
            {
                case Ex.XlFormatConditionOperator.xlBetween:
                    return ComparisonOperators.Between;
                case Ex.XlFormatConditionOperator.xlEqual:
                    return ComparisonOperators.EqualTo;
                case Ex.XlFormatConditionOperator.xlGreater:
                    return ComparisonOperators.GreaterThan;
                case Ex.XlFormatConditionOperator.xlGreaterEqual:
                    return ComparisonOperators.GreaterThanOrEqualTo;
                case Ex.XlFormatConditionOperator.xlLess:
                    return ComparisonOperators.LessThan;
                case Ex.XlFormatConditionOperator.xlLessEqual:
                    return ComparisonOperators.LessThanOrEqualTo;
                case Ex.XlFormatConditionOperator.xlNotBetween:
                    return ComparisonOperators.NotBetween;
                case Ex.XlFormatConditionOperator.xlNotEqual:
                    return ComparisonOperators.NotEqualTo;
                default:
                    return ComparisonOperators.None;
            }
        }

        internal static Ex.XlFormatConditionOperator ConvertEnum(ComparisonOperators op)
        {
            // None and any unlisted operator become xlEqual. A round trip therefore changes the
            // value: None becomes xlEqual, which maps back to EqualTo.
            switch (op)
            {
                case ComparisonOperators.Between:
                    return Ex.XlFormatConditionOperator.xlBetween;
                case ComparisonOperators.EqualTo:
                    return Ex.XlFormatConditionOperator.xlEqual;
                case ComparisonOperators.GreaterThan:
                    return Ex.XlFormatConditionOperator.xlGreater;
                case ComparisonOperators.GreaterThanOrEqualTo:
                    return Ex.XlFormatConditionOperator.xlGreaterEqual;
                case ComparisonOperators.LessThan:
                    return Ex.XlFormatConditionOperator.xlLess;
                case ComparisonOperators.LessThanOrEqualTo:
                    return Ex.XlFormatConditionOperator.xlLessEqual;
                case ComparisonOperators.NotBetween:
                    return Ex.XlFormatConditionOperator.xlNotBetween;
                case ComparisonOperators.NotEqualTo:
                    return Ex.XlFormatConditionOperator.xlNotEqual;
                default:
                    return Ex.XlFormatConditionOperator.xlEqual;
            }
        }

        internal static SearchStringTypes ConvertEnum(Ex.XlContainsOperator op)
        {
            // Maps the four text-match operators, and anything else gives Unknown.
            switch (op)
            {
                case Ex.XlContainsOperator.xlBeginsWith:
                    return SearchStringTypes.StartsWith;
                case Ex.XlContainsOperator.xlContains:
                    return SearchStringTypes.Contains;
                case Ex.XlContainsOperator.xlDoesNotContain:
                    return SearchStringTypes.NotContains;
                case Ex.XlContainsOperator.xlEndsWith:
                    return SearchStringTypes.EndsWith;
                default:
                    return SearchStringTypes.Unknown;
            }
        }


        internal static Ex.XlContainsOperator ConvertEnum(SearchStringTypes op)
        {
            // Unknown and any unlisted value become xlContains, so Unknown does not survive a
            // round trip; it comes back as Contains.
            switch (op)
            {
                case SearchStringTypes.StartsWith:
                    return Ex.XlContainsOperator.xlBeginsWith;
                case SearchStringTypes.Contains:
                    return Ex.XlContainsOperator.xlContains;
                case SearchStringTypes.NotContains:
                    return Ex.XlContainsOperator.xlDoesNotContain;
                case SearchStringTypes.EndsWith:
                    return Ex.XlContainsOperator.xlEndsWith;
                default:
                    return Ex.XlContainsOperator.xlContains;
            }
        }

        internal static TalmeVio.Model.ConditionalFormat.TimePeriods ConvertEnum(Ex.XlTimePeriods op)
        {
            // The ten Excel periods map one to one, and an unlisted value falls back to Today.
            switch (op)
            {
                case Ex.XlTimePeriods.xlLast7Days:
                    return TimePeriods.Last7Days;
                case Ex.XlTimePeriods.xlLastMonth:
                    return TimePeriods.LastMonth;
                case Ex.XlTimePeriods.xlLastWeek:
                    return TimePeriods.LastWeek;
                case Ex.XlTimePeriods.xlNextMonth:
                    return TimePeriods.NextMonth;
                case Ex.XlTimePeriods.xlNextWeek:
                    return TimePeriods.NextWeek;
                case Ex.XlTimePeriods.xlThisMonth:
                    return TimePeriods.ThisMonth;
                case Ex.XlTimePeriods.xlThisWeek:
                    return TimePeriods.ThisWeek;
                case Ex.XlTimePeriods.xlToday:
                    return TimePeriods.Today;
                case Ex.XlTimePeriods.xlTomorrow:
                    return TimePeriods.Tomorrow;
                case Ex.XlTimePeriods.xlYesterday:
                    return TimePeriods.Yesterday;
                default:
                    return TimePeriods.Today;
            }
        }

        internal static Ex.XlTimePeriods ConvertEnum(TalmeVio.Model.ConditionalFormat.TimePeriods op)
        {
            // Reverse mapping, again with Today as the fallback for any unlisted value.
            switch (op)
            {
                case ConditionalFormat.TimePeriods.Last7Days:
                    return Ex.XlTimePeriods.xlLast7Days;
                case ConditionalFormat.TimePeriods.LastMonth:
                    return Ex.XlTimePeriods.xlLastMonth;
                case ConditionalFormat.TimePeriods.LastWeek:
                    return Ex.XlTimePeriods.xlLastWeek;
                case ConditionalFormat.TimePeriods.NextMonth:
                    return Ex.XlTimePeriods.xlNextMonth;
                case ConditionalFormat.TimePeriods.NextWeek:
                    return Ex.XlTimePeriods.xlNextWeek;
                case ConditionalFormat.TimePeriods.ThisMonth:
                    return Ex.XlTimePeriods.xlThisMonth;
                case ConditionalFormat.TimePeriods.ThisWeek:
                    return Ex.XlTimePeriods.xlThisWeek;
                case ConditionalFormat.TimePeriods.Today:
                    return Ex.XlTimePeriods.xlToday;
                case ConditionalFormat.TimePeriods.Tomorrow:
                    return Ex.XlTimePeriods.xlTomorrow;
                case ConditionalFormat.TimePeriods.Yesterday:
                    return Ex.XlTimePeriods.xlYesterday;
                default:
                    return Ex.XlTimePeriods.xlToday;
            }
        }

        public override string Formula1
        {
            get
            {
                // When _fmtCond is null, the NullReferenceException is raised inside the try, so
                // other kinds get null. A null Formula1 value or a failing COM read also ends in
                // the catch and returns null.
                try
                {
                    return _fmtCond.Formula1.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }

        public override string Formula2
        {
            get
            {
                // Same rule as Formula1: any exception, including one from a missing _fmtCond or a
                // null value, yields null.
                try
                {
                    return _fmtCond.Formula2.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }

        public override SearchStringTypes TextOperator
        {
            get
            {
                // Reads _fmtCond with no null check and no catch, so it needs a wrapper backed by
                // a FormatCondition. An unmapped operator comes back as Unknown.
                return ConvertEnum(_fmtCond.TextOperator);
            }
        }

        public override string Text
        {
            get
            {
                // Like TextOperator, this reads _fmtCond directly and needs a
                // FormatCondition-backed wrapper.
                return _fmtCond.Text;
            }
        }

        public override TalmeVio.Model.ConditionalFormat.TimePeriods DateOperator
        {
            get
            {
                // Also requires _fmtCond, and an unmapped Excel period is reported as Today.
                return ConvertEnum(_fmtCond.DateOperator);
            }
        }

        public override void Modify(TalmeVio.Model.ConditionalFormatType type, ComparisonOperators op, string formula1, string formula2)
        {
            // Converts the model type and operator to Excel values, then passes all four arguments
            // to FormatCondition.Modify on _fmtCond, which must be set.
            Ex.XlFormatConditionType t = ConvertEnum(type);
            Ex.XlFormatConditionOperator o = ConvertEnum(op);
            // Null or empty formulas become Type.Missing, so Excel treats that argument as
            // omitted. For example, (CellValue, GreaterThan, "=10", "") sends xlCellValue,
            // xlGreater, "=10" and Missing.
            object f1 = formula1.IsNullOrEmpty() ? System.Type.Missing : formula1;
            object f2 = formula2.IsNullOrEmpty() ? System.Type.Missing : formula2;

            _fmtCond.Modify(t, o, f1, f2);
        }

        /// <summary>
        /// Fill of the wrapped condition for the four kinds that have one: FormatCondition, Top10,
        /// AboveAverage and UniqueValues. Colour scales, data bars, icon sets and an empty wrapper
        /// get null, and the properties below use the result without checking it.
        /// </summary>
        private Ex.Interior XlInterior {
            get {
                Ex.Interior fillable;

                if (_fmtCond != null)
                {
                    fillable = _fmtCond.Interior;
                }
                else if (_top10 != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for 10 ab avg and unique values.
                    fillable = _top10.Interior;
                }
                else if (_abvAvg != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _abvAvg.Interior;
                }
                else if (_unqVals != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _unqVals.Interior;
                }
                else
                {
                    fillable = null;
                }
                return fillable;
            }
        }

        public override System.Drawing.Color BackColor {
            // Gives both ColorIndex and Color to the ConvertColour extension, which produces the
            // System.Drawing colour.
            get { return XlInterior.ColorIndex.ConvertColour(XlInterior.Color); }
            // Color.Empty means leave the colour unchanged. Any other colour is written as an OLE
            // colour value produced by ColorTranslator.ToOle.
            set { if (value != System.Drawing.Color.Empty) XlInterior.Color = System.Drawing.ColorTranslator.ToOle(value); }
        }

        public override TalmeVio.Model.Patterns Pattern {
            get {
                // When Excel returns DBNull for Pattern, the getter reports Patterns.None instead
                // of attempting the enum cast.
                if (XlInterior.Pattern != DBNull.Value)
                {
                    return ((Ex.XlPattern)XlInterior.Pattern).Convert();
                }
                return TalmeVio.Model.Patterns.None;
            }
            // The setter always writes, using the Convert extension to turn the model pattern into
            // the Excel value.
            set { XlInterior.Pattern = value.Convert(); }
        }

        public override System.Drawing.Color PatternColor {
            get {
                // A DBNull pattern colour reads as Color.Empty, which is the same value the setter
                // treats as no change.
                if (XlInterior.PatternColor != DBNull.Value)
                {
                    return XlInterior.PatternColorIndex.ConvertColour(XlInterior.PatternColor);
                }
                return System.Drawing.Color.Empty;
            }
            set { if (value != System.Drawing.Color.Empty) XlInterior.PatternColor = System.Drawing.ColorTranslator.ToOle(value); }
        }

        /// <summary>
        /// Font counterpart of XlInterior, covering the same four kinds and giving null for the
        /// rest.
        /// </summary>
        private Ex.Font XlFont {
            get {
                Ex.Font fillable;

                if (_fmtCond != null)
                {
                    fillable = _fmtCond.Font;
                }
                else if (_top10 != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for 10 ab avg and unique values.
                    fillable = _top10.Font;
                }
                else if (_abvAvg != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _abvAvg.Font;
                }
                else if (_unqVals != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _unqVals.Font;
                }
                else
                {
                    fillable = null;
                }
                return fillable;
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Bold {
            get { return XlFont.Bold.ConvertFontFormatting(); }
            set {
                // Only On and Off write to Excel; any other DoFormatting value leaves Bold as it
                // is. Strikethrough, Italic and Underline follow the same rule.
                if (value == CellFormat.DoFormatting.On) XlFont.Bold = true;
                else if (value == CellFormat.DoFormatting.Off) XlFont.Bold = false;
            }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Strikethrough {
            get { return XlFont.Strikethrough.ConvertFontFormatting(); }
            set {
                if (value == CellFormat.DoFormatting.On) XlFont.Strikethrough = true;
                else if (value == CellFormat.DoFormatting.Off) XlFont.Strikethrough = false;
            }
        }

        /// <summary>
        /// Border counterpart of XlInterior, covering the same four kinds.
        /// </summary>
        private Ex.Borders XlBorders {
            get {
                Ex.Borders fillable;

                if (_fmtCond != null)
                {
                    fillable = _fmtCond.Borders;
                }
                else if (_top10 != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for 10 ab avg and unique values.
                    fillable = _top10.Borders;
                }
                else if (_abvAvg != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _abvAvg.Borders;
                }
                else if (_unqVals != null)
                {
                    // Normally we shouldn't get this. The calling methods should either call _fmtCond or first use FormatCondition
                    // but all the rest use this so we need to check for all three.
                    fillable = _unqVals.Borders;
                }
                else
                {
                    fillable = null;
                }
                return fillable;
            }
        }
        public override IBorders Borders
        {
            get
            {
                // Builds a new Borders object on every read, wrapping the Excel borders with the
                // column and row counts from construction.
                return new Borders(XlBorders, _columnCount, _rowCount, true);
            }
        }

        /// <summary>
        /// Font family, font size, indent and both alignments are not exposed here. Their getters
        /// return fixed placeholders (null, -1, -1, Automatic, Automatic), and their setters
        /// discard the value.
        /// </summary>
        public override string FontFamily {
            get { return null; }
            set { }
        }

        public override System.Int32 FontSize {
            get { return -1; }
            set { }
        }

        public override System.Drawing.Color ForeColor {
            // Read and written through XlFont in the same way as the interior colours, and
            // Color.Empty again means no change.
            get { return XlFont.ColorIndex.ConvertColour(XlFont.Color); }
            set { if (value != System.Drawing.Color.Empty) XlFont.Color = System.Drawing.ColorTranslator.ToOle(value); }
        }

        public override Int32 IndentLevel {
            get { return -1; }
            set { }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Italic {
            get { return XlFont.Italic.ConvertFontFormatting(); }
            set {
                if (value == CellFormat.DoFormatting.On) XlFont.Italic = true;
                else if (value == CellFormat.DoFormatting.Off) XlFont.Italic = false;
            }
        }

        public override TalmeVio.Model.CellFormat.HorizontalAlignments TextAlignment { 
            get {
                return CellFormat.HorizontalAlignments.Automatic;
            }
            set { }
        }

        public override TalmeVio.Model.CellFormat.DoFormatting Underline 
        {
            get { return XlFont.Underline.ConvertFontFormatting(); }
            set
            {
                if (value == CellFormat.DoFormatting.On) XlFont.Underline = true;
                else if (value == CellFormat.DoFormatting.Off) XlFont.Underline = false;
            }
        }

        public override TalmeVio.Model.CellFormat.VerticalAlignments VerticalAlignment {
            get { return CellFormat.VerticalAlignments.Automatic; }
            set { }
        }

        public override string NumberFormat
        {
            get
            {
                // Checks the four kinds that carry a number format, in the same order as
                // XlInterior. A value that is not a string, or a wrapper of another kind, gives
                // null.
                return ((_fmtCond != null) ? _fmtCond.NumberFormat
                    : (_top10 != null) ? _top10.NumberFormat
                    : (_abvAvg != null) ? _abvAvg.NumberFormat
                    : (_unqVals != null) ? _unqVals.NumberFormat
                    : null) as string;
            }
            set
            {
                // Writes only to the first set kind. Colour scales, data bars, icon sets and an
                // empty wrapper ignore the value.
                if (_fmtCond != null) _fmtCond.NumberFormat = value;
                else if (_top10 != null) _top10.NumberFormat = value;
                else if (_abvAvg != null) _abvAvg.NumberFormat = value;
                else if (_unqVals != null) _unqVals.NumberFormat = value;
            }
        }

        internal int ColorScaleType
        {
            get
            {
                // Number of criteria in the wrapped colour scale, for example 2 for a two-colour
                // scale and 3 for a three-colour scale, or -1 when no colour scale is wrapped.
                return _colorScale?.ColorScaleCriteria.Count ?? -1;
            }
        }

        #region Copy

        public void CopySettings(ConditionalFormat from)
        {
            // Copies from another wrapper onto this one, going through the two-argument overload
            // and then the protected one.
            CopySettings(from,this);
        }

        public void CopySettings(ConditionalFormat from, ConditionalFormat to)
        {
            // Uses the source's workbook for the protected overload, so from must have a
            // worksheet.
            CopySettings(from, to, from._worksheet.Workbook);
        }

        protected virtual void CopySettings(ConditionalFormat from, ConditionalFormat to, Workbook book)
        {
            // The branch is chosen by which slot is set on to, and each branch reads the matching
            // slot on from, so both must wrap the same kind of condition. A target with nothing
            // wrapped is left unchanged.
            if (to._fmtCond != null)
            {
                // Passes both wrappers to CellFormat.Apply for the formatting, then copies
                // StopIfTrue.
                CellFormat.Apply(from, to);
                to._fmtCond.StopIfTrue = from.StopIfTrue;
            }
            else if (to._colorScale != null)
            {
                // Interop collections are 1-based, and only the shorter count is copied. For
                // example, a 3-point source onto a 2-point target copies criteria 1 and 2 only.
                int count = Math.Min(to._colorScale.ColorScaleCriteria.Count, from._colorScale.ColorScaleCriteria.Count);
                for (int i = 1; i <= count; i++)
                {
                    Ex.ColorScaleCriterion fromCrit = from._colorScale.ColorScaleCriteria[i];
                    Ex.ColorScaleCriterion toCrit = to._colorScale.ColorScaleCriteria[i];

                    // Type is set first because the value check below looks at the target's new
                    // type.
                    toCrit.Type = fromCrit.Type;
                    // Lowest-value and highest-value points get no copied value; every other type
                    // receives the source's Value.
                    if (CanSetConditionScaleValue(toCrit.Type))
                    {
                        toCrit.Value = fromCrit.Value;
                    }
                    Modify(fromCrit.FormatColor, toCrit.FormatColor);
                }

            }
            else if (to._databar != null)
            {
                // Minimum and maximum points each copy their type and value together, through
                // ConditionValue.Modify.
                Modify(from._databar.MinPoint, to._databar.MinPoint);
                Modify(from._databar.MaxPoint, to._databar.MaxPoint);

                // Copies the bar colour through Modify. The object overload does nothing unless
                // both values are FormatColor.
                Modify(from._databar.BarColor, to._databar.BarColor);
                to._databar.PercentMin = from._databar.PercentMin;
                to._databar.PercentMax = from._databar.PercentMax;
                to._databar.ShowValue = from._databar.ShowValue;

            }
            else if (to._icons != null)
            {
                // Set-level options, including IconSet itself, are copied before the individual
                // criteria.
                to._icons.ReverseOrder = from._icons.ReverseOrder;
                to._icons.ShowIconOnly = from._icons.ShowIconOnly;
                to._icons.IconSet = from._icons.IconSet;
                to._icons.PercentileValues = from._icons.PercentileValues;

                // Same 1-based, shorter-count rule as for colour scales.
                int count = Math.Min(to._icons.IconCriteria.Count, from._icons.IconCriteria.Count);
                for (int i = 1; i <= count; i++)
                {
                    Ex.IconCriterion fromCrit = from._icons.IconCriteria[i];
                    Ex.IconCriterion toCrit = to._icons.IconCriteria[i];
                    // Criterion 1 is left untouched. From criterion 2 on, the type is copied
                    // first, then the value subject to CanSetConditionScaleValue, then the
                    // operator.
                    if (i != 1)
                    {
                        toCrit.Type = fromCrit.Type;
                        if (CanSetConditionScaleValue(toCrit.Type))
                        {
                            toCrit.Value = fromCrit.Value;
                        }
                        toCrit.Operator = fromCrit.Operator;
                    }
                }
            }
            else if (to._top10 != null)
            {
                // Copies formatting and StopIfTrue as for FormatCondition, then the percent mode,
                // rank and top/bottom direction.
                CellFormat.Apply(from, to);
                to._top10.StopIfTrue = from.StopIfTrue;
                to._top10.Percent = from._top10.Percent;
                to._top10.Rank = from._top10.Rank;
                to._top10.TopBottom = from._top10.TopBottom;
            }
            else if (to._abvAvg != null)
            {
                CellFormat.Apply(from, to);
                to._abvAvg.StopIfTrue = from.StopIfTrue;
                // Copies the above/below direction and the standard-deviation count after the
                // shared formatting and StopIfTrue.
                to._abvAvg.AboveBelow = from._abvAvg.AboveBelow;
                to._abvAvg.NumStdDev = from._abvAvg.NumStdDev;

            }
            else if (to._unqVals != null)
            {
                CellFormat.Apply(from, to);
                to._unqVals.StopIfTrue = from.StopIfTrue;
                // Copies whether duplicate or unique values are highlighted.
                to._unqVals.DupeUnique = from._unqVals.DupeUnique;
            }
        }

        protected static bool CanSetConditionScaleValue(Ex.XlConditionValueTypes type)
        {
            // Returns false for lowest-value and highest-value types, and true for every other
            // value type.
            switch(type)
            {
                case Ex.XlConditionValueTypes.xlConditionValueLowestValue:
                case Ex.XlConditionValueTypes.xlConditionValueHighestValue:
                    return false;
                default:
                    return true;
            }
        }

        protected static void Modify(Ex.ConditionValue source, Ex.ConditionValue dest)
        {
            // Copies a point's type and value in a single Modify call on the destination.
            dest.Modify(source.Type, source.Value);
        }

        protected static void Modify(Ex.FormatColor source, Ex.FormatColor dest)
        {
            dest.Color = source.Color;
        }

        protected static void Modify(object source, object dest)
        {
            // Overload for values typed as object: copies the colour only when both are
            // FormatColor, and otherwise does nothing.
            if(source is Ex.FormatColor c && dest is Ex.FormatColor d)
            {
                Modify((Ex.FormatColor)source, (Ex.FormatColor)dest);
            }
        }


        #endregion
        #endregion
    }
}
