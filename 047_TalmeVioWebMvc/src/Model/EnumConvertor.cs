/*
 * Translates formatting enums between SpreadsheetGear and the TalmeVio model in both directions,
 * through pairs of static Convert overloads that the compiler picks by argument type. Each
 * overload is one switch with no shared state, so calls can be made in any order. Most overloads
 * reject a value they don't list, some with ArgumentException and some with
 * NotImplementedException. The border weight reader and both alignment readers instead send
 * unknown values to a default, so they never throw.
 */
using System;
using System.Linq;
using System.Web;
using SpreadsheetGear;
using GemBox.Spreadsheet;

using GbBorderPositions = TalmeVio.Model.Borders.BorderPositions;
using static TalmeVio.Model.Borders;
using static TalmeVio.Model.CellFormat;
using static TalmeVio.Model.ConditionalFormat;
using TalmeVio.Model;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// Maps between SpreadsheetGear values and the TalmeVio model in both directions. Several
    /// mappings are lossy, so a value read from a workbook and written back does not always come
    /// back unchanged.
    /// </summary>
    public static class EnumConvertor 
    {
        // Various functions to convert SpreadsheetGear enums from TalmeVio enums.

        public static TalmeVio.Model.Borders.BorderStyles Convert(SpreadsheetGear.LineStyle val)
        {
            // Several SpreadsheetGear styles map onto one model style here, so the reverse
            // overload cannot tell them apart again. For example, SlantDashDot is read as Dotted
            // and Dotted is written back as Dot.
            switch(val)
            {
                case SpreadsheetGear.LineStyle.Double: return BorderStyles.Double;
                // DashDotDot is read as Dashed, and the reverse overload writes Dashed as Dash, so
                // a DashDotDot border read and then saved comes out as Dash (DashDotDot → Dashed →
                // Dash).
                case SpreadsheetGear.LineStyle.DashDotDot: return BorderStyles.Dashed;
                case SpreadsheetGear.LineStyle.Continuous: return BorderStyles.Solid;
                // DashDot and Dash both become Dash.
                case SpreadsheetGear.LineStyle.DashDot:
                case SpreadsheetGear.LineStyle.Dash: return BorderStyles.Dashed;
                // Dot and SlantDashDot share this branch, and writing Dotted back always yields
                // Dot.
                case SpreadsheetGear.LineStyle.Dot:
                case SpreadsheetGear.LineStyle.SlantDashDot: return BorderStyles.Dotted;
                case SpreadsheetGear.LineStyle.None: return BorderStyles.None;
                // An unlisted LineStyle throws ArgumentException with no message. The writing
                // direction throws NotImplementedException for its own unlisted values.
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Only the six model styles listed here are accepted. Any other value, including one
        /// added to the enum later, throws NotImplementedException.
        /// </summary>
        public static SpreadsheetGear.LineStyle Convert(TalmeVio.Model.Borders.BorderStyles val)
        {
            switch (val)
            {
                case TalmeVio.Model.Borders.BorderStyles.None: return SpreadsheetGear.LineStyle.None;
                case TalmeVio.Model.Borders.BorderStyles.Solid: return SpreadsheetGear.LineStyle.Continuous;
                case TalmeVio.Model.Borders.BorderStyles.Double: return SpreadsheetGear.LineStyle.Double;
                // Dashed is always written as plain Dash, never as DashDot, whichever style it was
                // read from.
                case TalmeVio.Model.Borders.BorderStyles.Dashed: return SpreadsheetGear.LineStyle.Dash;
                case TalmeVio.Model.Borders.BorderStyles.Dotted: return SpreadsheetGear.LineStyle.Dot;
                // This is the only case that produces LineStyle.DashDotDot. The reading overload
                // never returns the model's DashDotDot, because it maps that LineStyle to Dashed.
                case TalmeVio.Model.Borders.BorderStyles.DashDotDot: return SpreadsheetGear.LineStyle.DashDotDot;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads a border weight. Thin, Thick and Hairline keep their meaning, and every other
        /// value, Medium included, reaches the default, so this overload never throws.
        /// </summary>
        public static TalmeVio.Model.Borders.BorderWeights Convert(SpreadsheetGear.BorderWeight val)
        {
            switch (val)
            {
                case SpreadsheetGear.BorderWeight.Thin: return BorderWeights.Thin;
                case SpreadsheetGear.BorderWeight.Thick: return BorderWeights.Thick;
                case SpreadsheetGear.BorderWeight.Hairline: return BorderWeights.Hairline;
                // Medium has no case of its own and arrives here, as does any value not listed
                // above.
                default: return BorderWeights.Medium;
            }
        }

        /// <summary>
        /// Writes a border weight. Each of the four model weights has its own SpreadsheetGear
        /// weight, so all four come back unchanged after a write and read (Medium →
        /// BorderWeight.Medium → default → Medium). Any other value throws NotImplementedException.
        /// </summary>
        public static SpreadsheetGear.BorderWeight Convert(TalmeVio.Model.Borders.BorderWeights val)
        {
            switch (val)
            {
                case TalmeVio.Model.Borders.BorderWeights.Hairline: return SpreadsheetGear.BorderWeight.Hairline;
                case TalmeVio.Model.Borders.BorderWeights.Thin: return SpreadsheetGear.BorderWeight.Thin;
                case TalmeVio.Model.Borders.BorderWeights.Medium: return SpreadsheetGear.BorderWeight.Medium;
                case TalmeVio.Model.Borders.BorderWeights.Thick: return SpreadsheetGear.BorderWeight.Thick;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads horizontal alignment. Only Center and Right keep their meaning. Five
        /// SpreadsheetGear alignments map to Left, and General or any unlisted value becomes
        /// Automatic, so this overload never throws.
        /// </summary>
        public static TalmeVio.Model.CellFormat.HorizontalAlignments Convert(SpreadsheetGear.HAlign val)
        {
            switch (val)
            {
                // Fill, Distributed, CenterAcrossSelection and Justify are all read as Left and
                // written back as HAlign.Left. For example, a justified cell that is read and then
                // saved loses its justification.
                case SpreadsheetGear.HAlign.Left:
                case SpreadsheetGear.HAlign.Fill:
                case SpreadsheetGear.HAlign.Distributed:
                case SpreadsheetGear.HAlign.CenterAcrossSelection:
                case SpreadsheetGear.HAlign.Justify: return HorizontalAlignments.Left;

                case SpreadsheetGear.HAlign.Center: return HorizontalAlignments.Center;

                case SpreadsheetGear.HAlign.Right: return HorizontalAlignments.Right;

                // General shares its branch with default, so unknown alignments are treated the
                // same as General.
                case SpreadsheetGear.HAlign.General:
                default: return HorizontalAlignments.Automatic;
            }
        }

        /// <summary>
        /// Writes horizontal alignment. Automatic becomes General, the value it is read from, so
        /// the four model alignments come back unchanged. Any other value throws
        /// NotImplementedException.
        /// </summary>
        public static SpreadsheetGear.HAlign Convert(TalmeVio.Model.CellFormat.HorizontalAlignments val)
        {
            switch (val)
            {
                case HorizontalAlignments.Automatic: return SpreadsheetGear.HAlign.General;
                case HorizontalAlignments.Center: return SpreadsheetGear.HAlign.Center;
                case HorizontalAlignments.Left: return SpreadsheetGear.HAlign.Left;
                case HorizontalAlignments.Right: return SpreadsheetGear.HAlign.Right;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Reads vertical alignment. Distributed and Justify map to Top, and Center or any unlisted
        /// value gives Center, so this overload never throws. The model's Automatic is never
        /// returned here.
        /// </summary>
        public static TalmeVio.Model.CellFormat.VerticalAlignments Convert(SpreadsheetGear.VAlign val)
        {
            switch (val)
            {
                case SpreadsheetGear.VAlign.Bottom: return VerticalAlignments.Bottom;

                case SpreadsheetGear.VAlign.Top:
                case SpreadsheetGear.VAlign.Distributed:
                case SpreadsheetGear.VAlign.Justify: return VerticalAlignments.Top;

                // Center shares its branch with default, so unknown vertical alignments read as
                // Center.
                case SpreadsheetGear.VAlign.Center:
                default: return VerticalAlignments.Center;
            }
        }

        public static SpreadsheetGear.VAlign Convert(TalmeVio.Model.CellFormat.VerticalAlignments val)
        {
            switch (val)
            {
                case VerticalAlignments.Bottom: return SpreadsheetGear.VAlign.Bottom;
                case VerticalAlignments.Center: return SpreadsheetGear.VAlign.Center;
                case VerticalAlignments.Top: return SpreadsheetGear.VAlign.Top;
                // Automatic has no SpreadsheetGear counterpart and is written as Center. A model
                // value of Automatic that is written and read again becomes Center (Automatic →
                // VAlign.Center → Center).
                case VerticalAlignments.Automatic: return SpreadsheetGear.VAlign.Center;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Fourteen conditional format types map one to one by matching name, except that
        /// SpreadsheetGear's DataBar is spelled Databar in the model. Each listed value therefore
        /// comes back unchanged through the reverse overload. An unlisted type throws
        /// ArgumentException.
        /// </summary>
        public static TalmeVio.Model.ConditionalFormatType Convert(SpreadsheetGear.FormatConditionType type)
        {
            switch (type)
            {
                case SpreadsheetGear.FormatConditionType.CellValue: return ConditionalFormatType.CellValue;
                case SpreadsheetGear.FormatConditionType.Expression: return ConditionalFormatType.Expression;
                case SpreadsheetGear.FormatConditionType.ColorScale: return ConditionalFormatType.ColorScale;
                case SpreadsheetGear.FormatConditionType.DataBar: return ConditionalFormatType.Databar;
                case SpreadsheetGear.FormatConditionType.Top10: return ConditionalFormatType.Top10;
                case SpreadsheetGear.FormatConditionType.IconSets: return ConditionalFormatType.IconSets;
                case SpreadsheetGear.FormatConditionType.UniqueValues: return ConditionalFormatType.UniqueValues;
                case SpreadsheetGear.FormatConditionType.TextString: return ConditionalFormatType.TextString;
                case SpreadsheetGear.FormatConditionType.BlanksCondition: return ConditionalFormatType.BlanksCondition;
                case SpreadsheetGear.FormatConditionType.TimePeriod: return ConditionalFormatType.TimePeriod;
                case SpreadsheetGear.FormatConditionType.AboveAverageCondition: return ConditionalFormatType.AboveAverageCondition;
                case SpreadsheetGear.FormatConditionType.NoBlanksCondition: return ConditionalFormatType.NoBlanksCondition;
                case SpreadsheetGear.FormatConditionType.ErrorsCondition: return ConditionalFormatType.ErrorsCondition;
                case SpreadsheetGear.FormatConditionType.NoErrorsCondition: return ConditionalFormatType.NoErrorsCondition;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// This is the exact inverse of the reading overload above, with the same fourteen pairs.
        /// An unlisted model type throws ArgumentException.
        /// </summary>
        public static SpreadsheetGear.FormatConditionType Convert(TalmeVio.Model.ConditionalFormatType type)
        {
            switch (type)
            {
                case ConditionalFormatType.CellValue: return SpreadsheetGear.FormatConditionType.CellValue;
                case ConditionalFormatType.Expression: return SpreadsheetGear.FormatConditionType.Expression;
                case ConditionalFormatType.ColorScale: return SpreadsheetGear.FormatConditionType.ColorScale;
                case ConditionalFormatType.Databar: return SpreadsheetGear.FormatConditionType.DataBar;
                case ConditionalFormatType.Top10: return SpreadsheetGear.FormatConditionType.Top10;
                case ConditionalFormatType.IconSets: return SpreadsheetGear.FormatConditionType.IconSets;
                case ConditionalFormatType.UniqueValues: return SpreadsheetGear.FormatConditionType.UniqueValues;
                case ConditionalFormatType.TextString: return SpreadsheetGear.FormatConditionType.TextString;
                case ConditionalFormatType.BlanksCondition: return SpreadsheetGear.FormatConditionType.BlanksCondition;
                case ConditionalFormatType.TimePeriod: return SpreadsheetGear.FormatConditionType.TimePeriod;
                case ConditionalFormatType.AboveAverageCondition: return SpreadsheetGear.FormatConditionType.AboveAverageCondition;
                case ConditionalFormatType.NoBlanksCondition: return SpreadsheetGear.FormatConditionType.NoBlanksCondition;
                case ConditionalFormatType.ErrorsCondition: return SpreadsheetGear.FormatConditionType.ErrorsCondition;
                case ConditionalFormatType.NoErrorsCondition: return SpreadsheetGear.FormatConditionType.NoErrorsCondition;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Nine comparison operators map one to one. The equality forms gain a "To" suffix in the
        /// model, for example LessThanOrEqual ↔ LessThanOrEqualTo. The cases appear in a different
        /// order from the reverse overload, but the pairs match, so each operator comes back
        /// unchanged.
        /// </summary>
        public static TalmeVio.ComparisonOperators Convert(SpreadsheetGear.FormatConditionOperator op)
        {
            switch (op)
            {
                case FormatConditionOperator.Between: return ComparisonOperators.Between;
                case FormatConditionOperator.NotEqual: return ComparisonOperators.NotEqualTo;
                case FormatConditionOperator.GreaterThan: return ComparisonOperators.GreaterThan;
                case FormatConditionOperator.LessThanOrEqual: return ComparisonOperators.LessThanOrEqualTo;
                case FormatConditionOperator.LessThan: return ComparisonOperators.LessThan;
                case FormatConditionOperator.GreaterThanOrEqual: return ComparisonOperators.GreaterThanOrEqualTo;
                case FormatConditionOperator.Equal: return ComparisonOperators.EqualTo;
                case FormatConditionOperator.NotBetween: return ComparisonOperators.NotBetween;
                case FormatConditionOperator.None: return ComparisonOperators.None;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// This is the inverse of the reading overload. None maps to None, so a condition with no
        /// operator also comes back unchanged. Unlisted values throw ArgumentException.
        /// </summary>
        public static SpreadsheetGear.FormatConditionOperator Convert(TalmeVio.ComparisonOperators op)
        {
            switch (op)
            {
                case ComparisonOperators.None: return SpreadsheetGear.FormatConditionOperator.None;
                case ComparisonOperators.EqualTo: return SpreadsheetGear.FormatConditionOperator.Equal;
                case ComparisonOperators.NotEqualTo: return SpreadsheetGear.FormatConditionOperator.NotEqual;
                case ComparisonOperators.GreaterThan: return SpreadsheetGear.FormatConditionOperator.GreaterThan;
                case ComparisonOperators.GreaterThanOrEqualTo: return SpreadsheetGear.FormatConditionOperator.GreaterThanOrEqual;
                case ComparisonOperators.LessThan: return SpreadsheetGear.FormatConditionOperator.LessThan;
                case ComparisonOperators.LessThanOrEqualTo: return SpreadsheetGear.FormatConditionOperator.LessThanOrEqual;
                case ComparisonOperators.Between: return SpreadsheetGear.FormatConditionOperator.Between;
                case ComparisonOperators.NotBetween: return SpreadsheetGear.FormatConditionOperator.NotBetween;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Four text-match operators map one to one. BeginsWith ↔ StartsWith is the only pair whose
        /// names differ. Anything else throws ArgumentException.
        /// </summary>
        public static TalmeVio.SearchStringTypes Convert(SpreadsheetGear.ContainsOperator op)
        {
            switch (op) {
                case SpreadsheetGear.ContainsOperator.BeginsWith: return SearchStringTypes.StartsWith;
                case SpreadsheetGear.ContainsOperator.Contains: return SearchStringTypes.Contains;
                case SpreadsheetGear.ContainsOperator.EndsWith: return SearchStringTypes.EndsWith;
                case SpreadsheetGear.ContainsOperator.NotContains: return SearchStringTypes.NotContains;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// This is the inverse of the reading overload above, with the same four pairs.
        /// </summary>
        public static SpreadsheetGear.ContainsOperator Convert(TalmeVio.SearchStringTypes op)
        {
            switch (op)
            {
                case SearchStringTypes.StartsWith: return SpreadsheetGear.ContainsOperator.BeginsWith;
                case SearchStringTypes.Contains: return SpreadsheetGear.ContainsOperator.Contains;
                case SearchStringTypes.EndsWith: return SpreadsheetGear.ContainsOperator.EndsWith;
                case SearchStringTypes.NotContains: return SpreadsheetGear.ContainsOperator.NotContains;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Eleven time periods, None included, map by identical name. The model type is fully
        /// qualified because the SpreadsheetGear using and the static import of ConditionalFormat
        /// both bring a type named TimePeriods into scope, and an unqualified name would be
        /// ambiguous.
        /// </summary>
        public static TalmeVio.Model.ConditionalFormat.TimePeriods Convert(SpreadsheetGear.TimePeriods op) 
        {
            switch (op) 
            {
                case SpreadsheetGear.TimePeriods.Last7Days: return TalmeVio.Model.ConditionalFormat.TimePeriods.Last7Days;
                case SpreadsheetGear.TimePeriods.LastMonth: return TalmeVio.Model.ConditionalFormat.TimePeriods.LastMonth;
                case SpreadsheetGear.TimePeriods.LastWeek: return TalmeVio.Model.ConditionalFormat.TimePeriods.LastWeek;
                case SpreadsheetGear.TimePeriods.NextMonth: return TalmeVio.Model.ConditionalFormat.TimePeriods.NextMonth;
                case SpreadsheetGear.TimePeriods.NextWeek: return TalmeVio.Model.ConditionalFormat.TimePeriods.NextWeek;
                case SpreadsheetGear.TimePeriods.None: return TalmeVio.Model.ConditionalFormat.TimePeriods.None;
                case SpreadsheetGear.TimePeriods.ThisMonth: return TalmeVio.Model.ConditionalFormat.TimePeriods.ThisMonth;
                case SpreadsheetGear.TimePeriods.ThisWeek: return TalmeVio.Model.ConditionalFormat.TimePeriods.ThisWeek;
                case SpreadsheetGear.TimePeriods.Today: return TalmeVio.Model.ConditionalFormat.TimePeriods.Today;
                case SpreadsheetGear.TimePeriods.Tomorrow: return TalmeVio.Model.ConditionalFormat.TimePeriods.Tomorrow;
                case SpreadsheetGear.TimePeriods.Yesterday: return TalmeVio.Model.ConditionalFormat.TimePeriods.Yesterday;
                default: throw new ArgumentException();
            }
        }
        
        /// <summary>
        /// This is the inverse of the reading overload above. The same eleven names map back
        /// unchanged, and anything else throws ArgumentException.
        /// </summary>
        public static SpreadsheetGear.TimePeriods Convert(TalmeVio.Model.ConditionalFormat.TimePeriods op)
        {
            switch (op)
            {
                case TalmeVio.Model.ConditionalFormat.TimePeriods.Last7Days: return SpreadsheetGear.TimePeriods.Last7Days;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.LastMonth: return SpreadsheetGear.TimePeriods.LastMonth;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.LastWeek: return SpreadsheetGear.TimePeriods.LastWeek;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.NextMonth: return SpreadsheetGear.TimePeriods.NextMonth;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.NextWeek: return SpreadsheetGear.TimePeriods.NextWeek;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.None: return SpreadsheetGear.TimePeriods.None;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.ThisMonth: return SpreadsheetGear.TimePeriods.ThisMonth;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.ThisWeek: return SpreadsheetGear.TimePeriods.ThisWeek;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.Today: return SpreadsheetGear.TimePeriods.Today;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.Tomorrow: return SpreadsheetGear.TimePeriods.Tomorrow;
                case TalmeVio.Model.ConditionalFormat.TimePeriods.Yesterday: return SpreadsheetGear.TimePeriods.Yesterday;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Only the four model edge positions are accepted, and each becomes the matching Edge
        /// index. Any other position value throws ArgumentException.
        /// </summary>
        public static SpreadsheetGear.BordersIndex Convert(GbBorderPositions border)
        {
            switch (border)
            {
                case GbBorderPositions.Bottom: return SpreadsheetGear.BordersIndex.EdgeBottom;
                case GbBorderPositions.Left: return SpreadsheetGear.BordersIndex.EdgeLeft;
                case GbBorderPositions.Right: return SpreadsheetGear.BordersIndex.EdgeRight;
                case GbBorderPositions.Top: return SpreadsheetGear.BordersIndex.EdgeTop;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Only the four Edge indexes are accepted, and any other BordersIndex throws
        /// ArgumentException. Code that walks border indexes must therefore pass only these four.
        /// </summary>
        public static GbBorderPositions Convert(SpreadsheetGear.BordersIndex border)
        {
            switch (border)
            {
                case SpreadsheetGear.BordersIndex.EdgeBottom: return GbBorderPositions.Bottom;
                case SpreadsheetGear.BordersIndex.EdgeLeft: return GbBorderPositions.Left;
                case SpreadsheetGear.BordersIndex.EdgeRight: return GbBorderPositions.Right;
                case SpreadsheetGear.BordersIndex.EdgeTop: return GbBorderPositions.Top;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Reads fill patterns. Twenty patterns map one to one by name, and the two gradient kinds
        /// are read as None. Any other pattern throws ArgumentException.
        /// </summary>
        public static TalmeVio.Model.Patterns Convert(SpreadsheetGear.Pattern val)
        {
            switch (val)
            {
                case SpreadsheetGear.Pattern.Automatic: return TalmeVio.Model.Patterns.Automatic;
                case SpreadsheetGear.Pattern.None: return TalmeVio.Model.Patterns.None;
                case SpreadsheetGear.Pattern.Solid: return TalmeVio.Model.Patterns.Solid;
                case SpreadsheetGear.Pattern.Gray50: return TalmeVio.Model.Patterns.Gray50;
                case SpreadsheetGear.Pattern.Gray75: return TalmeVio.Model.Patterns.Gray75;
                case SpreadsheetGear.Pattern.Gray25: return TalmeVio.Model.Patterns.Gray25;
                case SpreadsheetGear.Pattern.Horizontal: return TalmeVio.Model.Patterns.Horizontal;
                case SpreadsheetGear.Pattern.Vertical: return TalmeVio.Model.Patterns.Vertical;
                case SpreadsheetGear.Pattern.Down: return TalmeVio.Model.Patterns.Down;
                case SpreadsheetGear.Pattern.Up: return TalmeVio.Model.Patterns.Up;
                case SpreadsheetGear.Pattern.Checker: return TalmeVio.Model.Patterns.Checker;
                case SpreadsheetGear.Pattern.SemiGray75: return TalmeVio.Model.Patterns.SemiGray75;
                case SpreadsheetGear.Pattern.LightHorizontal: return TalmeVio.Model.Patterns.LightHorizontal;
                case SpreadsheetGear.Pattern.LightVertical: return TalmeVio.Model.Patterns.LightVertical;
                case SpreadsheetGear.Pattern.LightDown: return TalmeVio.Model.Patterns.LightDown;
                case SpreadsheetGear.Pattern.LightUp: return TalmeVio.Model.Patterns.LightUp;
                case SpreadsheetGear.Pattern.Grid: return TalmeVio.Model.Patterns.Grid;
                case SpreadsheetGear.Pattern.CrissCross: return TalmeVio.Model.Patterns.CrissCross;
                case SpreadsheetGear.Pattern.Gray16: return TalmeVio.Model.Patterns.Gray16;
                case SpreadsheetGear.Pattern.Gray8: return TalmeVio.Model.Patterns.Gray8;

                // Gradients have no model pattern. A LinearGradient fill is read as None and
                // written back as Pattern.None, so the gradient pattern is lost.
                case SpreadsheetGear.Pattern.LinearGradient:
                case SpreadsheetGear.Pattern.RectangularGradient: return TalmeVio.Model.Patterns.None;
                default: throw new ArgumentException();
            }
        }

        /// <summary>
        /// Writes the twenty model patterns back to the SpreadsheetGear patterns of the same name.
        /// A gradient is never produced. Any other value throws NotImplementedException.
        /// </summary>
        public static SpreadsheetGear.Pattern Convert(TalmeVio.Model.Patterns val)
        {
            switch (val)
            {
                case TalmeVio.Model.Patterns.Automatic: return SpreadsheetGear.Pattern.Automatic;
                case TalmeVio.Model.Patterns.None: return SpreadsheetGear.Pattern.None;
                case TalmeVio.Model.Patterns.Solid: return SpreadsheetGear.Pattern.Solid;
                case TalmeVio.Model.Patterns.Gray50: return SpreadsheetGear.Pattern.Gray50;
                case TalmeVio.Model.Patterns.Gray75: return SpreadsheetGear.Pattern.Gray75;
                case TalmeVio.Model.Patterns.Gray25: return SpreadsheetGear.Pattern.Gray25;
                case TalmeVio.Model.Patterns.Horizontal: return SpreadsheetGear.Pattern.Horizontal;
                case TalmeVio.Model.Patterns.Vertical: return SpreadsheetGear.Pattern.Vertical;
                case TalmeVio.Model.Patterns.Down: return SpreadsheetGear.Pattern.Down;
                case TalmeVio.Model.Patterns.Up: return SpreadsheetGear.Pattern.Up;
                case TalmeVio.Model.Patterns.Checker: return SpreadsheetGear.Pattern.Checker;
                case TalmeVio.Model.Patterns.SemiGray75: return SpreadsheetGear.Pattern.SemiGray75;
                case TalmeVio.Model.Patterns.LightHorizontal: return SpreadsheetGear.Pattern.LightHorizontal;
                case TalmeVio.Model.Patterns.LightVertical: return SpreadsheetGear.Pattern.LightVertical;
                case TalmeVio.Model.Patterns.LightDown: return SpreadsheetGear.Pattern.LightDown;
                case TalmeVio.Model.Patterns.LightUp: return SpreadsheetGear.Pattern.LightUp;
                case TalmeVio.Model.Patterns.Grid: return SpreadsheetGear.Pattern.Grid;
                case TalmeVio.Model.Patterns.CrissCross: return SpreadsheetGear.Pattern.CrissCross;
                case TalmeVio.Model.Patterns.Gray16: return SpreadsheetGear.Pattern.Gray16;
                case TalmeVio.Model.Patterns.Gray8: return SpreadsheetGear.Pattern.Gray8;
                default: throw new NotImplementedException();
            }
        }
    }
}
