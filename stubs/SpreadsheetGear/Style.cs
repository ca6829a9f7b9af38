// Stands in for SpreadsheetGear's cell formats (font, interior, borders, alignment), hyperlinks, validation and format
// conditions: plain stored settings; this engine keeps no format conditions.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SpreadsheetGear
{
    internal class Style : IStyle
    {
        internal static readonly Style Default = new Style();

        public IFont Font { get; private set; } = new Font();
        internal Interior Interior = new Interior();
        internal Borders Borders = new Borders();
        internal string NumberFormat = "General";
        internal HAlign HorizontalAlignment = HAlign.General;
        internal VAlign VerticalAlignment = VAlign.Bottom;
        internal bool WrapText, Locked = true;
        internal int IndentLevel, Orientation;

        internal Style Clone()
        {
            var copy = (Style)MemberwiseClone();
            copy.Font = (Font)((Font)Font).Copy();
            copy.Interior = (Interior)Interior.Copy();
            copy.Borders = new Borders();
            foreach (var b in Borders.Items) copy.Borders.Items[b.Key] = (Border)b.Value.Copy();
            return copy;
        }
    }

    internal abstract class Settings
    {
        internal object Copy() => MemberwiseClone();
    }

    internal class Font : Settings, IFont
    {
        public bool Bold { get; set; }
        /// <summary>
        /// Every ...Defined property of this font is fixed at true, whereas in SpreadsheetGear it
        /// is false when the cells of a range differ in that setting, so a range of mixed fonts
        /// reads here as if it were uniform.
        /// </summary>
        public bool BoldDefined => true;
        public Color Color { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public int ColorIndex { get; set; } = -1;
        public bool ColorDefined => true;
        public bool Italic { get; set; }
        public bool ItalicDefined => true;
        public string Name { get; set; } = "Calibri";
        public bool NameDefined => true;
        public double Size { get; set; } = 11;
        public bool SizeDefined => true;
        public bool Strikethrough { get; set; }
        public bool StrikethroughDefined => true;
        public bool Subscript { get; set; }
        public bool SubscriptDefined => true;
        public bool Superscript { get; set; }
        public bool SuperscriptDefined => true;
        public int ThemeColor { get; set; } = -1;
        public UnderlineStyle Underline { get; set; } = UnderlineStyle.None;
        public bool UnderlineDefined => true;
    }

    internal class Interior : Settings, IInterior
    {
        public Color Color { get; set; } = Color.FromArgb(255, 255, 255, 255);
        /// <summary>
        /// As with the font, the ...Defined properties here are always true, where SpreadsheetGear
        /// gives false for a range whose cells differ in that setting.
        /// </summary>
        public bool ColorDefined => true;
        public Pattern Pattern { get; set; } = Pattern.None;
        public bool PatternDefined => true;
        public Color PatternColor { get; set; } = Color.FromArgb(255, 0, 0, 0);
        public bool PatternColorDefined => true;
        public int PatternThemeColor { get; set; } = -1;
        public int ThemeColor { get; set; } = -1;
        public int ColorIndex { get; set; } = -1;
    }

    internal class Borders : IBorders
    {
        internal readonly Dictionary<BordersIndex, Border> Items = new Dictionary<BordersIndex, Border>();
        public IBorder this[BordersIndex index] => Items.TryGetValue(index, out var b) ? b : Items[index] = new Border();
    }

    internal class Border : Settings, IBorder
    {
        public LineStyle LineStyle { get; set; } = LineStyle.None;
        public BorderWeight Weight { get; set; } = BorderWeight.Thin;
        public Color Color { get; set; } = Color.FromArgb(255, 0, 0, 0);
    }

    internal class Characters : ICharacters
    {
        internal Characters(IFont font, string text) { Font = font; Text = text; }
        public IFont Font { get; }
        public string Text { get; set; }
        public int Count => Text?.Length ?? 0;
    }

    internal class Validation : IValidation
    {
        public void Add(ValidationType type, ValidationAlertStyle alertStyle, ValidationOperator validationOperator, string formula1, string formula2) =>
            Modify(type, alertStyle, validationOperator, formula1, formula2);

        public void Modify(ValidationType type, ValidationAlertStyle alertStyle, ValidationOperator validationOperator, string formula1, string formula2)
        {
            Type = type; AlertStyle = alertStyle; Operator = validationOperator; Formula1 = formula1; Formula2 = formula2;
        }

        public void Delete() => Modify(ValidationType.None, ValidationAlertStyle.Stop, ValidationOperator.Between, null, null);
        public ValidationAlertStyle AlertStyle { get; private set; } = ValidationAlertStyle.Stop;
        public string ErrorMessage { get; set; }
        public string ErrorTitle { get; set; }
        public string Formula1 { get; private set; }
        public string Formula2 { get; private set; }
        public bool IgnoreBlank { get; set; } = true;
        public bool InCellDropdown { get; set; } = true;
        public string InputMessage { get; set; }
        public string InputTitle { get; set; }
        public ValidationOperator Operator { get; private set; } = ValidationOperator.Between;
        public bool ShowError { get; set; } = true;
        public bool ShowInputMessage { get; set; } = true;
        public ValidationType Type { get; private set; } = ValidationType.None;
        /// <summary>Validation rules are kept but not checked: every value counts as valid.</summary>
        public bool Value => true;
    }

    internal class Hyperlink : IHyperlink
    {
        internal Range Anchor;
        public string Address { get; set; }
        public void Delete() => Anchor.Sheet.Links.Remove(this);
        public string EmailSubject { get; set; }
        public string ScreenTip { get; set; }
        public string SubAddress { get; set; }
        public string TextToDisplay { get; set; }
    }

    /// <summary>The hyperlinks of a worksheet whose anchors meet the range.</summary>
    internal class HyperlinkList : IHyperlinks
    {
        private readonly Range _range;

        internal HyperlinkList(Range range) { _range = range; }

        private List<Hyperlink> Items => _range.Sheet.Links.Where(h => h.Anchor.Intersect(_range) != null).ToList();

        public IHyperlink Add(IRange anchor, string address, string subAddress, string screenTip, string textToDisplay)
        {
            var link = new Hyperlink { Anchor = (Range)anchor, Address = address, SubAddress = subAddress, ScreenTip = screenTip, TextToDisplay = textToDisplay };
            _range.Sheet.Links.Add(link);
            return link;
        }

        public void Delete() => _range.Sheet.Links.RemoveAll(h => h.Anchor.Intersect(_range) != null);
        public int Count => Items.Count;
        public IHyperlink this[int index] => Items[index];
    }

    /// <summary>Format conditions are not kept by this engine: every range has none, and adding one is refused.</summary>
    internal class FormatConditionList : IFormatConditions
    {
        internal static readonly FormatConditionList Empty = new FormatConditionList();
        public int Count => 0;
        public IFormatCondition this[int index] => throw new System.ArgumentOutOfRangeException(nameof(index));
        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator, string formula1, string formula2) => Refuse();
        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator, string formula1) => Refuse();
        public IFormatCondition Add(FormatConditionType type, FormatConditionOperator conditionOperator) => Refuse();
        public IFormatCondition Add(FormatConditionType type) => Refuse();
        public IFormatCondition Add(FormatConditionType type, ContainsOperator textOperator, string text) => Refuse();
        public IFormatCondition Add(FormatConditionType type, TimePeriods dateOperator) => Refuse();
        public IFormatCondition AddAboveAverage() => Refuse();
        public IFormatCondition AddColorScale(int colorScaleType) => Refuse();
        public IFormatCondition AddDatabar() => Refuse();
        public IFormatCondition AddIconSetCondition() => Refuse();
        public IFormatCondition AddTop10() => Refuse();
        public IFormatCondition AddUniqueValues() => Refuse();
        private static IFormatCondition Refuse() => throw new System.NotSupportedException("This stand-in keeps no format conditions.");
        public void Delete() { }
        public IEnumerator GetEnumerator() => Enumerable.Empty<IFormatCondition>().GetEnumerator();
    }
}
