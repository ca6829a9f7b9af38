/*
 * Declares enums for colour sorting, book permission options, cell value and error kinds,
 * anchoring, circle sizing, and colour types and systems. None of them holds logic. Each integer
 * value comes either from an explicit assignment or from its position after the previous member.
 * In BookPermissions, a member's numeric value is separate from its Display Order, and the two
 * often differ.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TalmeVio.Model
{
    public enum ColourInterfaceSortBy
    {
        /// <summary>
        /// None is 0, so it is the default value of an unassigned field of this type.
        /// </summary>
        None,
        RGB,
        Brightness,
        Recent,
        ValueAscending
    }

    /// <summary>
    /// Options provided to a specific book as permissions
    /// </summary>
    public enum BookPermissions
    {
        /// <summary>
        /// Display Order sets the listing position, while the assigned number stays the member's
        /// value. For example, PrintActiveSheetOnly is third in order but has the value 28.
        /// </summary>
        [Display(Order = 0)]
        SubmitChanges = 0,
        [Display(Order = 1)]
        Print = 1,
        [Display(Order = 2)]
        PrintActiveSheetOnly = 28,
        [Display(Order = 3)]
        SaveToExcel = 2,
        [Display(Order = 4)]
        SaveToExcelActiveSheetOnly = 3,
        [Display(Order = 5)]
        SaveToRepository = 4,
        [Display(Order = 6)]
        Refresh = 5,
        [Display(Order = 7)]
        ContextMenu = 6,
        [Display(Order = 8)]
        Comments = 7,
        [Display(Order = 9)]
        RefreshData = 8,
        [Display(Order = 10)]
        SaveParameters = 9,
        [Display(Order = 11)]
        DrillMemberFormulae = 10,
        [Display(Order = 12)]
        EditMemberFormulae = 11,
        [Display(Order = 13)]
        AutoReloadOnExpiry = 12,
        [Display(Order = 14)]
        EditLockedXL3LookupRW = 13,
        [Display(Order = 15)]
        OpenLinksInSameWindow = 14,
        [Display(Order = 16)]
        OpenWebReportLinksInSameWindow = 30,
        [Display(Order = 17)]
        DundasChartRendering = 15,
        [Display(Order = 18)]
        SaveToExcelLive = 16,
        [Display(Order = 19)]
        DeAutomaticChartSettingsOnPublish = 17,
        [Display(Order = 20)]
        HideSheetTabsOnPublish = 18,
        [Display(Order = 21)]
        BookComments = 19,
        [Display(Order = 22)]
        UseExcelValidation = 20,
        [Display(Order = 23)]
        SubmitChangesOnCellBlur = 21,
        [Display(Order = 24)]
        SubmitChangesOnCellValidation = 33,
        [Display(Order = 25)]
        OpenWebReportLinksInSameDiv = 22,
        [Display(Order = 26)]
        ConvertShapesToImagesOnPublish = 23,
        [Display(Order = 27)]
        UseRefreshOnDrivingCellChangeOnWeb = 24,
        [Display(Order = 28)]
        WriteNbspInBlankCells = 25,
        [Display(Order = 29)]
        SaveToPowerPoint = 26,
        [Display(Order = 30)]
        SaveToPowerPointMultisheet = 27,
        [Display(Order = 31)]
        UsePrintObjectSettings = 29,
        [Display(Order = 32)]
        UseEmbeddedImages = 31,
        [Display(Order = 33)]
        TM1DBRSinglePass = 32,
        [Display(Order = 34)]
        NewFreezePanes = 34,
        [Display(Order = 35)]
        UseVirtualGridRenderer = 35,
        /// <summary>
        /// From here on, members have no Display attribute. AllowAdHoc has no explicit value, so it
        /// is one more than UseVirtualGridRenderer, which makes it 36. Inserting a member above an
        /// implicitly numbered one would shift that member's value.
        /// </summary>
        AllowAdHoc,
        OverrideTotalForPageEdgeOnly = 37,
        AllowSelectDimensionFromPageSlicer = 38,
        AllowResizeDimensionSlicer = 39,
        AllowSelectDimensionFromDimensionSlicer = 40,
        AutomaticCharts = 41,
        AddNewParameter = 42,
        /// <summary>
        /// Numbering continues from AddNewParameter = 42, so SaveHtmlOnWeb is 43 and the members
        /// after it run up to NestedFunctions at 47.
        /// </summary>
        SaveHtmlOnWeb,
        CanFreehand,
        SQLResultAreaCanHandleUpdates,
        Worksheets,
        NestedFunctions
    }

    /// <summary>
    /// Cell value type flags
    /// </summary>
    public enum CellValueTypes
    {
        /// <summary>
        /// Cell is empty
        /// </summary>
        Empty = 0,

        /// <summary>
        /// Cell has an error
        /// </summary>
        Error = 1,

        /// <summary>
        /// Cell containts a logical value
        /// </summary>
        Logical = 2,

        /// <summary>
        /// Cell contains a number
        /// </summary>
        Number = 3,

        /// <summary>
        /// Cell contains text
        /// </summary>
        Text = 4,
        /// <summary>
        /// Member has no explicit value, so it follows Text as 5. These values count up by one and
        /// are not bit flags.
        /// </summary>
        Member
    };


    /// <summary>
    /// Cell error types
    /// </summary>
    public enum CellErrorType
    {
        /// <summary>
        /// None is 0, so it is the default and marks a cell without an error.
        /// </summary>
        None = 0,
        Null = 1,
        Div0 = 2,
        Value = 3,
        Ref = 4,
        Name = 5,
        Num = 6,
        NA = 7
    };

    /// <summary>
    /// Anchor position
    /// </summary>
    [Flags]
    public enum AnchorStyles
    {
        None = 0,
        /// <summary>
        /// Each member is a single bit, so styles combine with bitwise OR: Top | Left is 1 + 4 = 5,
        /// and None (0) means no anchoring.
        /// </summary>
        Top = 1 << 0,
        Bottom = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3,
    }

    /// <summary>
    /// Shows how the circles are sized
    /// </summary>
    public enum CircleSizingModes
    {
        /// <summary>
        /// Sizing by diameter
        /// </summary>
        Diameter,

        /// <summary>
        /// Sizing by Area
        /// </summary>
        Area,
        /// <summary>
        /// DataMinMax follows Area implicitly, so its value is 2.
        /// </summary>
        DataMinMax
    }

    public enum ColorTypes
    {
        /// <summary>
        /// Mixed is -2 while the rest run from 1 to 5, so 0 and -1 name no member.
        /// default(ColorTypes) is therefore 0, a value with no name.
        /// </summary>
        ColorTypeMixed = -2,
        ColorTypeRGB = 1,
        ColorTypeScheme = 2,
        ColorTypeCMYK = 3,
        ColorTypeCMS = 4,
        ColorTypeInk = 5
    }

    public enum ColorSystem
    {
        /// <summary>
        /// Declaration order gives HSV 0, RGB 1 and HSL 2.
        /// </summary>
        HSV,
        RGB,
        HSL
    }
}
