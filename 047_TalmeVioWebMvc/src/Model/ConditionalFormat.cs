/*
 * Adapts a SpreadsheetGear format condition to the TalmeVio ConditionalFormat model by forwarding
 * each property read and write to the wrapped condition. Enum values pass through EnumConvertor
 * and colors through ToNetColor and ToSsgColor on the way in and out. Getters report Empty,
 * Automatic or Off when the condition leaves a setting undefined, and properties the adaptor does
 * not support return fixed values and drop writes. CopySettings copies another adaptor's settings
 * onto this one, choosing what to copy by this condition's type, and uses the static Modify
 * helpers for condition values and colors.
 */
using TalmeVio.Model;
using TalmeVio.Web.SpreadsheetFunctions;

namespace TalmeVio.Web.Mvc.Model {
    #region ConditionalFormat

    /// <summary>
    /// An IConditionalFormat adaptor for SpreadsheetGear.FormatCondition
    /// </summary>
    public class ConditionalFormat : TalmeVio.Model.ConditionalFormat {
        /// <summary>
        /// Range adaptor the condition belongs to; Borders passes it on, and the icon set branch of
        /// CopySettings reaches the workbook through it.
        /// </summary>
        readonly Range _rng;
        /// <summary>
        /// The wrapped condition; every property reads and writes through it, so a null condition
        /// fails on the first access.
        /// </summary>
        readonly SpreadsheetGear.IFormatCondition _fmtcnd;

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="rng">The adaptor for SpreadsheetGear.Range</param>
        /// <param name="fmtcnd">The SpreadsheetGear format condition</param>
        public ConditionalFormat(Range rng, SpreadsheetGear.IFormatCondition fmtcnd) {
            _rng = rng;
            _fmtcnd = fmtcnd;
        }

        /// <summary>
        /// Type of conditional formatting
        /// </summary>
        public override ConditionalFormatType Type => EnumConvertor.Convert(_fmtcnd.Type);

        /// <summary>
        /// CellValue condtional formatting can be one of GreaterThan, LessThan, EqualTo, GreaterThanOrEqual, 
        ///  LessThanOrEqual, NotEqualTo, Between, NotBetween.  Ignored for other condition types.
        /// </summary>
        public override ComparisonOperators Operation => EnumConvertor.Convert(_fmtcnd.Operator);

        /// <summary>
        /// Condition type formula 1.
        /// </summary>
        public override string Formula1 => _fmtcnd.Formula1;

        /// <summary>
        /// Condition type formula 2.
        /// </summary>
        public override string Formula2 => _fmtcnd.Formula2;

        /// <summary>
        /// Specifies whether text unnary operator applies to the beginning, end, or part of the text.
        /// </summary>
        public override SearchStringTypes TextOperator => EnumConvertor.Convert(_fmtcnd.TextOperator);

        /// <summary>
        /// Specifies the text container type uses unnary operator  to compare against.
        /// </summary>
        public override string Text => _fmtcnd.Text;

        /// <summary>
        /// Specifies the time period units used by type.
        /// </summary>
        public override TimePeriods DateOperator => EnumConvertor.Convert(_fmtcnd.DateOperator);

        /// <summary>
        /// Modify the conditional formatting
        /// </summary>
        public override void Modify(ConditionalFormatType type, ComparisonOperators op, string formula1, string formula2) {
            // Only the type and operator are converted; both formulas are handed to
            // SpreadsheetGear unchanged.
            _fmtcnd.Modify(EnumConvertor.Convert(type), EnumConvertor.Convert(op), formula1, formula2);
        }

        /// <summary>
        /// Background color, Empty means inherit.
        /// </summary>
        public override System.Drawing.Color BackColor { 
            get {
                // A condition that defines no fill color reports Color.Empty, which the model
                // treats as inherit.
                if (_fmtcnd.Interior.ColorDefined) return _fmtcnd.Interior.Color.ToNetColor();
                return System.Drawing.Color.Empty;
            }
            // The setter writes unconditionally, so Color.Empty is also passed through ToSsgColor
            // rather than clearing the definition.
            set { _fmtcnd.Interior.Color = value.ToSsgColor(); } }

        /// <summary>
        /// The interior pattern.
        /// </summary>
        public override Patterns Pattern { 
            get { 
                // An undefined pattern reads as Patterns.Automatic.
                if (_fmtcnd.Interior.PatternDefined) return EnumConvertor.Convert(_fmtcnd.Interior.Pattern);
                return Patterns.Automatic;
            }
            set { _fmtcnd.Interior.Pattern = EnumConvertor.Convert(value); } }

        /// <summary>
        /// Color of the pattern
        /// </summary>
        public override System.Drawing.Color PatternColor { 
            get {
                // Same defined-or-Empty rule as BackColor, applied to the pattern color.
                if (_fmtcnd.Interior.PatternColorDefined) return _fmtcnd.Interior.PatternColor.ToNetColor();
                return System.Drawing.Color.Empty;
            }
            set { _fmtcnd.Interior.PatternColor = value.ToSsgColor(); }
        }

        /// <summary>
        /// Formatting to indicate use bold in the format.
        /// </summary>
        public override CellFormat.DoFormatting Bold {
            get {
                // Off covers both an undefined bold and an explicit false, so reading Off and
                // writing it back turns an undefined setting into an explicit not bold.
                if (_fmtcnd.Font.BoldDefined && _fmtcnd.Font.Bold) return CellFormat.DoFormatting.On;
                return CellFormat.DoFormatting.Off;
            }
            set {
                // Only On writes true; every other DoFormatting value writes false.
                _fmtcnd.Font.Bold = value == CellFormat.DoFormatting.On;
            }
        }

        /// <summary>
        /// Formatting to indicate use strikethrough in the format.
        /// </summary>
        public override CellFormat.DoFormatting Strikethrough {
            get {
                // Same rule as Bold: On only when strikethrough is both defined and set.
                if (_fmtcnd.Font.StrikethroughDefined && _fmtcnd.Font.Strikethrough) return CellFormat.DoFormatting.On;
                return CellFormat.DoFormatting.Off;
            }
            set {
                // Any value other than On writes an explicit false.
                _fmtcnd.Font.Strikethrough = value == CellFormat.DoFormatting.On;
            }
        }

        /// <summary>
        /// Get the Borders adaptor, not null value.
        /// </summary>
        public override IBorders Borders {
            get {
                // A new Borders adaptor is built on each access, wrapping the condition's borders
                // together with the range; nothing is cached.
                return new Borders(_rng, _fmtcnd.Borders);
            }
        }

        /// <summary>
        /// Ignored
        /// </summary>
        public override string FontFamily { 
            // Font family is not supported for conditions: reads give null and writes are
            // discarded.
            get { return null; }
            set { }
        }

        /// <summary>
        /// Ignored
        /// </summary>
        public override int FontSize {
            // -1 marks an unsupported font size; writes are discarded.
            get { return -1; }
            set { }
        }

        /// <summary>
        /// Font color
        /// </summary>
        public override System.Drawing.Color ForeColor { 
            get {
                // Undefined font color reads as Color.Empty, matching BackColor.
                if (_fmtcnd.Font.ColorDefined) return _fmtcnd.Font.Color.ToNetColor();
                return System.Drawing.Color.Empty;
            }
            set { _fmtcnd.Font.Color = value.ToSsgColor(); }
        }

        /// <summary>
        /// Ignored
        /// </summary>
        public override int IndentLevel {
            // -1 marks an unsupported indent; writes are discarded.
            get { return -1; }
            set { }
        }

        /// <summary>
        /// Formatting to indicate use italic in the format.
        /// </summary>
        public override CellFormat.DoFormatting Italic {
            get {
                // On only when italic is both defined and set.
                if (_fmtcnd.Font.ItalicDefined && _fmtcnd.Font.Italic) return CellFormat.DoFormatting.On;
                return CellFormat.DoFormatting.Off;
            }
            set {
                _fmtcnd.Font.Italic = value == CellFormat.DoFormatting.On;
            }
        }

        /// <summary>
        /// Number format string
        /// </summary>
        public override string NumberFormat {
            // Passed straight through with no defined check, so the string is whatever
            // SpreadsheetGear reports.
            get { return _fmtcnd.NumberFormat; } 
            set { _fmtcnd.NumberFormat = value; }
        }

        /// <summary>
        /// Ignored
        /// </summary>
        public override CellFormat.HorizontalAlignments TextAlignment {
            // Alignment is not supported for conditions: always Automatic, and writes are
            // discarded.
            get { return CellFormat.HorizontalAlignments.Automatic; }
            set { }
        }

        /// <summary>
        /// Formatting to indicate use underline in the format.
        /// </summary>
        public override CellFormat.DoFormatting Underline {
            get {
                // Only a single underline counts as On; a double or any other style reads as Off.
                if (_fmtcnd.Font.UnderlineDefined && _fmtcnd.Font.Underline == SpreadsheetGear.UnderlineStyle.Single) return CellFormat.DoFormatting.On;
                return CellFormat.DoFormatting.Off;
            }
            set {
                // Any value other than Yes writes an explicit no underline.
                _fmtcnd.Font.Underline = value == CellFormat.DoFormatting.On ? SpreadsheetGear.UnderlineStyle.Single : SpreadsheetGear.UnderlineStyle.None;
            }
        }

        /// <summary>
        /// Ignored
        /// </summary>
        public override CellFormat.VerticalAlignments VerticalAlignment {
            // Always Automatic; writes are discarded.
            get { return CellFormat.VerticalAlignments.Automatic; }
            set { }
        }

        /// <summary>
        /// For conditional format color scales
        /// </summary>
        internal int ColorScaleType { 
            get {
                // Gives the number of color scale criteria, so scales with different criterion
                // counts are told apart; -1 when the condition has no color scale.
                if (_fmtcnd.ColorScale != null) return _fmtcnd.ColorScale.ColorScaleCriteria.Count;
                return -1;
            }
        }

        /// <summary>
        /// The switch uses this condition's Type, while each branch reads from's type-specific
        /// members (ColorScale, Databar, IconSetCondition, Top10 and so on) without checking from's
        /// own type.
        /// </summary>
        internal void CopySettings(ConditionalFormat from) {
            switch (Type) {
                // Expression, CellValue and any type not listed copy only the cell formatting and
                // StopIfTrue; formulas and operator are not copied.
                case ConditionalFormatType.Expression:
                case ConditionalFormatType.CellValue:
                default: {
                    CellFormat.Apply(from, this);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    break;
                }
                case ConditionalFormatType.TextString: {
                    CellFormat.Apply(from, this);
                    // Re-applies from's raw SpreadsheetGear type, text operator and text, so the
                    // text test matches the source.
                    _fmtcnd.Modify(from._fmtcnd.Type, from._fmtcnd.TextOperator, from._fmtcnd.Text);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    break;
                }
                case ConditionalFormatType.TimePeriod: {
                    CellFormat.Apply(from, this);
                    // Copies the time period by re-applying from's type with its date operator.
                    _fmtcnd.Modify(from._fmtcnd.Type, from._fmtcnd.DateOperator);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    break;
                }
                case ConditionalFormatType.ColorScale: {
                    // Only criteria present in both scales are copied; a three-criterion source
                    // onto a two-criterion target copies indices 0 and 1 only. This branch copies
                    // no cell formatting and no StopIfTrue.
                    int n = System.Math.Min(_fmtcnd.ColorScale.ColorScaleCriteria.Count, from._fmtcnd.ColorScale.ColorScaleCriteria.Count);
                    for (int i=0;i<n;i++) {
                        SpreadsheetGear.IColorScaleCriterion from1 = from._fmtcnd.ColorScale.ColorScaleCriteria[i];
                        SpreadsheetGear.IColorScaleCriterion to1 = _fmtcnd.ColorScale.ColorScaleCriteria[i];
                        // The type is assigned first, so CanSetConditionScaleValue is given the
                        // copied type.
                        to1.Type = from1.Type;
                        if (CanSetConditionScaleValue(to1.Type)) to1.Value = from1.Value;
                        // The criterion color is copied by value through the static Modify helper.
                        Modify(from1.FormatColor, to1.FormatColor);
                    }

                    break;
                }
                case ConditionalFormatType.Databar: {
                    // Minimum and maximum points are copied as type and value pairs in a single
                    // Modify call each.
                    Modify(from._fmtcnd.Databar.MinPoint, _fmtcnd.Databar.MinPoint);
                    Modify(from._fmtcnd.Databar.MaxPoint, _fmtcnd.Databar.MaxPoint);
                    Modify(from._fmtcnd.Databar.BarColor, _fmtcnd.Databar.BarColor);
                    // Bar length limits, value display and axis settings are plain assignments.
                    _fmtcnd.Databar.PercentMin = from._fmtcnd.Databar.PercentMin;
                    _fmtcnd.Databar.PercentMax = from._fmtcnd.Databar.PercentMax;
                    _fmtcnd.Databar.ShowValue = from._fmtcnd.Databar.ShowValue;
                    Modify(from._fmtcnd.Databar.AxisColor, _fmtcnd.Databar.AxisColor);
                    _fmtcnd.Databar.AxisPosition = from._fmtcnd.Databar.AxisPosition;
                    _fmtcnd.Databar.BarBorder.Type = from._fmtcnd.Databar.BarBorder.Type;
                    Modify(from._fmtcnd.Databar.BarBorder.Color, _fmtcnd.Databar.BarBorder.Color);
                    _fmtcnd.Databar.BarFillType = from._fmtcnd.Databar.BarFillType;
                    // The color type is copied first, so the test on the next line checks the
                    // copied type; the negative bar color is copied only when that type is an
                    // explicit color.
                    _fmtcnd.Databar.NegativeBarFormat.ColorType = from._fmtcnd.Databar.NegativeBarFormat.ColorType;
                    if (_fmtcnd.Databar.NegativeBarFormat.ColorType == SpreadsheetGear.DataBarNegativeColorType.Color) Modify(from._fmtcnd.Databar.NegativeBarFormat.Color, _fmtcnd.Databar.NegativeBarFormat.Color);
                    // Same order for the negative border: type first, then the color only when it
                    // is explicit.
                    _fmtcnd.Databar.NegativeBarFormat.BorderColorType = from._fmtcnd.Databar.NegativeBarFormat.BorderColorType;
                    if (_fmtcnd.Databar.NegativeBarFormat.BorderColorType == SpreadsheetGear.DataBarNegativeColorType.Color) Modify(from._fmtcnd.Databar.NegativeBarFormat.BorderColor, _fmtcnd.Databar.NegativeBarFormat.BorderColor);
                    break;
                }
                case ConditionalFormatType.IconSets: {
                    _fmtcnd.IconSetCondition.ReverseOrder = from._fmtcnd.IconSetCondition.ReverseOrder;
                    _fmtcnd.IconSetCondition.ShowIconOnly = from._fmtcnd.IconSetCondition.ShowIconOnly;
                    // Custom sets are handled separately, and the flag is reused below to decide
                    // whether individual icons are copied.
                    bool bIsCustom = from._fmtcnd.IconSetCondition.IconSet.ID == SpreadsheetGear.IconSet.CustomSet;
                    if (bIsCustom) {
                        // Have to create the right sort of custom icon set
                        switch (from._fmtcnd.IconSetCondition.IconSet.Count) {
                            case 4:
                                _fmtcnd.IconSetCondition.IconSet = _rng.UnwrapRange().Worksheet.Workbook.IconSets[SpreadsheetGear.IconSet.FourArrows];
                                break;
                            case 5:
                                _fmtcnd.IconSetCondition.IconSet = _rng.UnwrapRange().Worksheet.Workbook.IconSets[SpreadsheetGear.IconSet.FiveArrows];
                                break;
                            default:
                                _fmtcnd.IconSetCondition.IconSet = _rng.UnwrapRange().Worksheet.Workbook.IconSets[SpreadsheetGear.IconSet.ThreeArrows];
                                break;
                        }
                    }
                    else _fmtcnd.IconSetCondition.IconSet = from._fmtcnd.IconSetCondition.IconSet;
                    // Copies only criteria both sets have, as with color scales.
                    int n = System.Math.Min(_fmtcnd.IconSetCondition.IconCriteria.Count, from._fmtcnd.IconSetCondition.IconCriteria.Count);
                    for (int i=0;i<n;i++) {
                        SpreadsheetGear.IIconCriterion from1 = from._fmtcnd.IconSetCondition.IconCriteria[i];
                        SpreadsheetGear.IIconCriterion to1 = _fmtcnd.IconSetCondition.IconCriteria[i];
                        // Criterion 0 keeps its own type, value and operator; only later criteria
                        // take them from the source.
                        if (i != 0) {
                            to1.Type = from1.Type;
                            if (CanSetConditionScaleValue(to1.Type)) to1.Value = from1.Value;
                            to1.Operator = from1.Operator;
                        }
                        // Icons are copied only for custom sets, replacing the arrows assigned
                        // above; built-in sets keep their own icons.
                        if (bIsCustom) to1.Icon = from1.Icon;
                    }
                    break;
                }
                case ConditionalFormatType.Top10: {
                    // Top 10 copies cell formatting and StopIfTrue, then percent mode, rank and
                    // top or bottom direction.
                    CellFormat.Apply(from, this);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    _fmtcnd.Top10.Percent = from._fmtcnd.Top10.Percent;
                    _fmtcnd.Top10.Rank = from._fmtcnd.Top10.Rank;
                    _fmtcnd.Top10.TopBottom = from._fmtcnd.Top10.TopBottom;
                    break;
                }
                case ConditionalFormatType.AboveAverageCondition: {
                    // Copies the above or below direction and the standard deviation count along
                    // with formatting.
                    CellFormat.Apply(from, this);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    _fmtcnd.AboveAverage.AboveBelow = from._fmtcnd.AboveAverage.AboveBelow;
                    _fmtcnd.AboveAverage.NumStdDev = from._fmtcnd.AboveAverage.NumStdDev;
                    break;
                }
                case ConditionalFormatType.UniqueValues: {
                    // Copies the duplicate or unique choice along with formatting.
                    CellFormat.Apply(from, this);
                    _fmtcnd.StopIfTrue = from._fmtcnd.StopIfTrue;
                    _fmtcnd.UniqueValues.DupeUnique = from._fmtcnd.UniqueValues.DupeUnique;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns true for every type, so each guarded value assignment in CopySettings always
        /// runs.
        /// </summary>
        bool CanSetConditionScaleValue(SpreadsheetGear.ConditionValueTypes type) {
            return true;    // This override sets the value as well as the type of the criteria.
        }

        #region Local routines
        /// <summary>
        /// Copies type and value together in one call on the destination.
        /// </summary>
        static void Modify(SpreadsheetGear.IConditionValue source, SpreadsheetGear.IConditionValue dest) {
            dest.Modify(source.Type, source.Value);
        }
        /// <summary>
        /// The color is copied by value through a System.Drawing.Color round trip; the destination
        /// is updated, not replaced.
        /// </summary>
        static void Modify(SpreadsheetGear.IFormatColor source, SpreadsheetGear.IFormatColor dest) {
            dest.Color = source.ToNetColor().ToSsgColor();
        }
        #endregion

    }

    #endregion

}
