// Stand-in for the Office shared object model (office.dll, Microsoft.Office.Core): the remaining types and members the project calls.
namespace Microsoft.Office.Core
{
    public partial class COMAddIn
    {

    }

    public partial class COMAddIns
    {

    }

    public partial class CommandBar
    {

    }

    public partial class CommandBarButton
    {
        public dynamic Caption { get; set; }
        public dynamic Enabled { get; set; }
        public dynamic Parameter { get; set; }
        public dynamic Tag { get; set; }
        public dynamic Visible { get; set; }
    }

    public partial class CommandBarControl
    {

    }

    public partial class CommandBarControls
    {

    }

    public partial class CommandBarPopup
    {
        public dynamic Controls { get; set; }
        public dynamic Visible { get; set; }
    }

    /// <summary>The legacy command bars; the stand-in host has none.</summary>
    public partial class CommandBars : System.Collections.IEnumerable
    {
        public System.Collections.Generic.List<CommandBar> Items { get; } = new System.Collections.Generic.List<CommandBar>();
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A workbook's document properties by name; a missing name throws, as Excel does.</summary>
    public partial class DocumentProperties
    {
        public System.Collections.Generic.Dictionary<string, DocumentProperty> Items { get; } = new System.Collections.Generic.Dictionary<string, DocumentProperty>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Any index is turned into a string and looked up as a name, so an integer such as 1 looks
        /// for a property named "1"; Office's DocumentProperties also accepts a one-based position.
        /// </summary>
        public DocumentProperty this[object Index] => Items.TryGetValue(System.Convert.ToString(Index), out var p) ? p : throw new System.ArgumentException(System.Convert.ToString(Index));
    }

    public partial class DocumentProperty
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public partial class LabelInfo
    {
        public dynamic LabelName { get; set; }
        public string LabelId { get; set; }
    }

    public delegate void SensitivityLabelEvents_LabelChangedEventHandler(LabelInfo OldLabelInfo, LabelInfo NewLabelInfo, int HResult, object Context);

    /// <summary>A document's sensitivity label: the label now set (none at first) and its change event.</summary>
    public partial class SensitivityLabel
    {
        private LabelInfo _label = new LabelInfo { LabelName = "", LabelId = "" };
        /// <summary>
        /// Nothing in this stub raises LabelChanged, and GetLabel always returns the same empty
        /// LabelInfo; in Office the event fires when the document's label changes, and GetLabel
        /// reports the label currently applied.
        /// </summary>
        public event SensitivityLabelEvents_LabelChangedEventHandler LabelChanged;
        public LabelInfo GetLabel() => _label;
    }

    /// <summary>The languages Office runs in: LanguageID[kind] is the LCID of the machine's UI culture for every kind.</summary>
    public partial class LanguageSettings
    {
        public LanguageIDs LanguageID { get; } = new LanguageIDs();

        public sealed class LanguageIDs
        {
            public int this[MsoAppLanguageID id] => System.Globalization.CultureInfo.CurrentUICulture.LCID;
        }
    }

    public enum MsoAppLanguageID
    {
        msoLanguageIDInstall = 1,
        msoLanguageIDUI = 2,
        msoLanguageIDHelp = 3,
    }

    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1,
        msoShapeFrame = 158,
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionTop = 1,
        msoCTPDockPositionRight = 2,
        msoCTPDockPositionBottom = 3,
        msoCTPDockPositionFloating = 4,
    }

    public enum MsoFillType
    {
        msoFillSolid = 1,
        msoFillPatterned = 2,
        msoFillGradient = 3,
    }

    public enum MsoLineStyle
    {
        msoLineSingle = 1,
        msoLineThinThin = 2,
        msoLineThinThick = 3,
        msoLineThickThin = 4,
        msoLineThickBetweenThin = 5,
    }

    public enum MsoPictureColorType
    {
        msoPictureMixed = -2,
        msoPictureAutomatic = 1,
        msoPictureGrayscale = 2,
        msoPictureBlackAndWhite = 3,
        msoPictureWatermark = 4,
    }

    public enum MsoShapeType
    {
        msoShapeTypeMixed = -2,
        msoAutoShape = 1,
        msoCallout = 2,
        msoChart = 3,
        msoComment = 4,
        msoFreeform = 5,
        msoGroup = 6,
        msoEmbeddedOLEObject = 7,
        msoFormControl = 8,
        msoLine = 9,
        msoLinkedOLEObject = 10,
        msoLinkedPicture = 11,
        msoOLEControlObject = 12,
        msoPicture = 13,
        msoPlaceholder = 14,
        msoTextEffect = 15,
        msoMedia = 16,
        msoTextBox = 17,
    }

    public enum MsoTextOrientation
    {
        msoTextOrientationHorizontal = 1,
        msoTextOrientationUpward = 2,
        msoTextOrientationDownward = 3,
    }

    public enum MsoThemeColorSchemeIndex
    {
        msoThemeDark1 = 1,
        msoThemeLight1 = 2,
        msoThemeDark2 = 3,
        msoThemeLight2 = 4,
        msoThemeAccent1 = 5,
        msoThemeAccent2 = 6,
        msoThemeAccent3 = 7,
        msoThemeAccent4 = 8,
        msoThemeAccent5 = 9,
        msoThemeAccent6 = 10,
    }

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoCTrue = 1,
        msoTriStateToggle = -3,
        msoTriStateMixed = -2,
    }

    public enum MsoZOrderCmd
    {
        msoBringToFront = 0,
        msoSendToBack = 1,
    }

    public partial class OfficeTheme
    {

    }

    public partial class ThemeColor
    {

    }

    public partial class ThemeColorScheme
    {

    }
}
