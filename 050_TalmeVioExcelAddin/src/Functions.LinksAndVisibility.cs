namespace TalmeVio.Excel.Addin
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using ExcelDna.Integration;
    using Excel = Microsoft.Office.Interop.Excel;
    using TalmeVio.Controller;
    using TalmeVio.Data.Access;
    using TalmeVio.Excel.Controller;
    using TalmeVio.Excel.Licensing;
    using TalmeVio.Excel.Model;
    using TalmeVio.Excel.UserInterface;
    using TalmeVio.Extensions;
    using TalmeVio.Model;
    using TalmeVio.Model.SpreadsheetFunctions;
    using TalmeVio.Resources;
    using TalmeVio.SpreadsheetFunctions.Client;
    using LinkController = TalmeVio.Excel.Controller.LinkController;

    /// <summary>
    /// Function library provided to the Excel engine
    /// </summary>
    public static partial class Functions
    {
        #region Links

        /// <summary>
        /// Formula Defining a Link from a cell, giving the link location, the friendly name, the type of link, 
        /// and optionally up to 13 parameter/value pairs to set when the reference is activated
        /// </summary>
        /// <param name="linkLocation">Link location could be a Formula like, E.G. ='Manage User Permissions'!B4) or any URL.</param>
        /// <param name="friendlyName">Friendly name - will be used for display instead</param>
        /// <param name="linkType">1 = Single click, 2 = double click, 3 = Submit changes on web</param>
        /// <param name="range1">First Range to set when activated</param>
        /// <param name="value1">First value to set when activated</param>
        /// <param name="range2">Second Range to set when activated</param>
        /// <param name="value2">Second value to set when activated</param>
        /// <param name="range3">Third Range to set when activated</param>
        /// <param name="value3">Third value to set when activated</param>
        /// <param name="range4">Forth Range to set when activated</param>
        /// <param name="value4">Forth value to set when activated</param>
        /// <param name="range5">Fifth Range to set when activated</param>
        /// <param name="value5">Fifth value to set when activated</param>
        /// <param name="range6">Sixth Range to set when activated</param>
        /// <param name="value6">Sixth value to set when activated</param>
        /// <param name="range7">Seventh Range to set when activated</param>
        /// <param name="value7">Seventh value to set when activated</param>
        /// <param name="range8">Eighth Range to set when activated</param>
        /// <param name="value8">Eighth value to set when activated</param>
        /// <param name="range9">Ninth Range to set when activated</param>
        /// <param name="value9">Ninth value to set when activated</param>
        /// <param name="range10">Tenth Range to set when activated</param>
        /// <param name="value10">Tenth value to set when activated</param>
        /// <param name="range11">Eleventh Range to set when activated</param>
        /// <param name="value11">Eleventh value to set when activated</param>
        /// <param name="range12">Twelfth Range to set when activated</param>
        /// <param name="value12">Twelfth value to set when activated</param>
        /// <param name="range13">Thirteenth Range to set when activated</param>
        /// <param name="value13">Thirteenth value to set when activated</param>
        /// <returns>Friendly name, or if not passed the link location</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Navigate to the provided location, optionally updating ranges during navigation")]
        public static object XL3Link(
            [Optional, ExcelArgument(Name = "Location", Description = "Place to navigate to")] object linkLocation, 
            [Optional, ExcelArgument(Name = "Name", Description = "Name to display")] object friendlyName,
            [Optional, ExcelArgument(Name = "Link Type", Description = "1 = Single click, 2 = double click, 3 = Submit changes on web")] object linkType,
            [Optional, ExcelArgument(Name = "Range 1 (Optional)", Description = "Range to set")] object range1,
            [Optional, ExcelArgument(Name = "Value 1 (Optional)", Description = "The value to set")] object value1,
            [Optional, ExcelArgument(Name = "Range 2 (Optional)", Description = "Range to set")] object range2,
            [Optional, ExcelArgument(Name = "Value 2 (Optional)", Description = "The value to set")] object value2,
            [Optional, ExcelArgument(Name = "Range 3 (Optional)", Description = "Range to set")] object range3,
            [Optional, ExcelArgument(Name = "Value 3 (Optional)", Description = "The value to set")] object value3,
            [Optional, ExcelArgument(Name = "Range 4 (Optional)", Description = "Range to set")] object range4,
            [Optional, ExcelArgument(Name = "Value 4 (Optional)", Description = "The value to set")] object value4,
            [Optional, ExcelArgument(Name = "Range 5 (Optional)", Description = "Range to set")] object range5,
            [Optional, ExcelArgument(Name = "Value 5 (Optional)", Description = "The value to set")] object value5,
            [Optional, ExcelArgument(Name = "Range 6 (Optional)", Description = "Range to set")] object range6,
            [Optional, ExcelArgument(Name = "Value 6 (Optional)", Description = "The value to set")] object value6,
            [Optional, ExcelArgument(Name = "Range 7 (Optional)", Description = "Range to set")] object range7,
            [Optional, ExcelArgument(Name = "Value 7 (Optional)", Description = "The value to set")] object value7,
            [Optional, ExcelArgument(Name = "Range 8 (Optional)", Description = "Range to set")] object range8,
            [Optional, ExcelArgument(Name = "Value 8 (Optional)", Description = "The value to set")] object value8,
            [Optional, ExcelArgument(Name = "Range 9 (Optional)", Description = "Range to set")] object range9,
            [Optional, ExcelArgument(Name = "Value 9 (Optional)", Description = "The value to set")] object value9,
            [Optional, ExcelArgument(Name = "Range 10 (Optional)", Description = "Range to set")] object range10,
            [Optional, ExcelArgument(Name = "Value 10 (Optional)", Description = "The value to set")] object value10,
            [Optional, ExcelArgument(Name = "Range 11 (Optional)", Description = "Range to set")] object range11,
            [Optional, ExcelArgument(Name = "Value 11 (Optional)", Description = "The value to set")] object value11,
            [Optional, ExcelArgument(Name = "Range 12 (Optional)", Description = "Range to set")] object range12,
            [Optional, ExcelArgument(Name = "Value 12 (Optional)", Description = "The value to set")] object value12,
            [Optional, ExcelArgument(Name = "Range 13 (Optional)", Description = "Range to set")] object range13,
            [Optional, ExcelArgument(Name = "Value 13 (Optional)", Description = "The value to set")] object value13)
        {
            return XL3Link_Core("XL3Link", linkLocation, friendlyName, linkType, range1, value1, range2, value2, range3, value3, range4, value4, range5, value5, range6, value6, range7, value7, range8, value8, range9, value9, range10, value10, range11, value11, range12, value12, range13, value13);
        }

        private static object XL3Link_Core(string formulaName, object linkLocation, object friendlyName, object linkType, object range1, object value1, object range2, object value2, object range3, object value3, object range4, object value4, object range5, object value5, object range6, object value6, object range7, object value7, object range8, object value8, object range9, object value9, object range10, object value10, object range11, object value11, object range12, object value12, object range13, object value13)
        {
            try
            {
                ExcelReference caller;
                string workbookfilename, worksheetname;

                GetCallerInfo(out caller, out workbookfilename, out worksheetname);

                Model.Workbook book = GetWorkbook(workbookfilename);
                if (book == null)
                {
                    // we did not have a workbook registered, return information about the fact we couldn't do it
                    return HandleBookIsUnknown(workbookfilename, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                QueryEngine queryEngine = book.QueryEngine;

                // Get the link location
                string linkLocString = GetLinkRangeString(linkLocation);

                bool linkToSelf = false;

                // No link location was specified, use self-link
                if (string.IsNullOrEmpty(linkLocString))
                {
                    linkToSelf = true;
                    // Builds an absolute A1 address of the calling cell from its zero-based
                    // position. The row needs + 1 because Excel rows are one-based; for example a
                    // caller at column 2, row 4 becomes "$C$5", assuming ColumnLetter maps
                    // zero-based indexes. The "$" signs keep the address fixed wherever it is
                    // read.
                    linkLocString = "$" + SpreadsheetCommon.ColumnLetter(caller.ColumnFirst) + "$" + (caller.RowFirst + 1);
                }

                // The default is SingleClick, used when Link Type is omitted, not an integer, 1,
                // or any number outside 2 to 9. Bad input therefore never raises an error here.
                LinkType linkTypeEnum = LinkType.HyperLink_1;
                int? typeInt = GetOptionalIntParameter(linkType);
                if (typeInt.HasValue)
                {
                    // These numbers are the user-facing contract for the Link Type argument, so
                    // existing formulas depend on them and none should be renumbered. Codes 4 to 9
                    // are accepted even though the argument description only lists 1 to 3.
                    switch (typeInt.Value)
                    {
                        case 2:
                            linkTypeEnum = LinkType.DoubleClick;
                            break;
                        case 3:
                            linkTypeEnum = LinkType.HyperLink_3;
                            break;
                        case 4:
                            linkTypeEnum = LinkType.HyperLink_4;
                            break;
                        case 5:
                            linkTypeEnum = LinkType.HyperLink_5;
                            break;
                        case 6:
                            linkTypeEnum = LinkType.HyperLink_6;
                            break;
                        case 7:
                            linkTypeEnum = LinkType.HyperLink_7;
                            break;
                        case 8:
                            linkTypeEnum = LinkType.HyperLink_8;
                            break;
                        case 9:
                            linkTypeEnum = LinkType.HyperLink_9;
                            break;
                        default:
                            linkTypeEnum = LinkType.HyperLink_1;
                            break;
                    }
                }

                Link link;

                // The previous link for this cell is read before RegisterLink runs. UpdateLink
                // needs it afterwards to tell a first registration from a re-registration, so
                // moving this read below RegisterLink would lose that distinction.
                queryEngine.TryGetLink(worksheetname, caller.ColumnFirst, caller.RowFirst, out link);
                    
                // The link is keyed by sheet name and the caller's zero-based column and row. Each
                // pair's range is turned into an address string, and its value has empty cells
                // blanked so it can be written back into the grid.
                Link newLink = queryEngine.RegisterLink(worksheetname, 
                    caller.ColumnFirst, caller.RowFirst, 
                    linkLocString,
                    linkToSelf,
                    linkTypeEnum,
                    new[] {
                        GetLinkRangeString(range1),
                        GetLinkRangeString(range2),
                        GetLinkRangeString(range3),
                        GetLinkRangeString(range4),
                        GetLinkRangeString(range5),
                        GetLinkRangeString(range6),
                        GetLinkRangeString(range7),
                        GetLinkRangeString(range8),
                        GetLinkRangeString(range9),
                        GetLinkRangeString(range10),
                        GetLinkRangeString(range11),
                        GetLinkRangeString(range12),
                        GetLinkRangeString(range13) },
                    new object[] {
                        BlankEmptyValues(GetOptionalObjectParm(value1)),
                        BlankEmptyValues(GetOptionalObjectParm(value2)),
                        BlankEmptyValues(GetOptionalObjectParm(value3)),
                        BlankEmptyValues(GetOptionalObjectParm(value4)),
                        BlankEmptyValues(GetOptionalObjectParm(value5)),
                        BlankEmptyValues(GetOptionalObjectParm(value6)),
                        BlankEmptyValues(GetOptionalObjectParm(value7)),
                        BlankEmptyValues(GetOptionalObjectParm(value8)),
                        BlankEmptyValues(GetOptionalObjectParm(value9)),
                        BlankEmptyValues(GetOptionalObjectParm(value10)),
                        BlankEmptyValues(GetOptionalObjectParm(value11)),
                        BlankEmptyValues(GetOptionalObjectParm(value12)),
                        BlankEmptyValues(GetOptionalObjectParm(value13)) });

                // Hyperlink changes are only queued with LinkController here, not applied to the
                // sheet during the calculation.
                UpdateLink(caller, worksheetname, book, link, newLink, linkTypeEnum);

                object linkNameObject = GetOptionalStringParameter(friendlyName);

                if(linkNameObject == null)
                {
                    // No name passed, use Link Location
                    return linkLocString;
                }

                // String was passed, check if its a range
                Excel.Range linkName = friendlyName as Excel.Range;
                if(linkName == null)
                {
                    return friendlyName;
                }

                return linkName.Text;
            }
            catch (MetadataException ex)
            {
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Blanks the empty values to avoid an exception "Unsupported const type in Excel grid"
        /// </summary>
        /// <param name="input"></param>
        /// <returns>An input array with empty cells replaced instead of exception being thrown</returns>
        private static object BlankEmptyValues(object input)
        {
            // An ExcelEmpty value cannot be written back to the grid as a constant, so it is
            // turned into an empty string. The same is done element by element for 2-D and jagged
            // arrays.
            if (input is ExcelEmpty)
            {
                return "";
            }

            object[,] dim2 = input as object[,];
            if (dim2 != null)
            {
                // The array is changed in place and then returned. Nested loops cover every
                // element over the full length of both dimensions.
                for (int x = 0; x < dim2.GetLength(0); x++)
                {
                    for (int y = 0; y < dim2.GetLength(1); y++)
                    {
                        if (dim2[x, y] is ExcelEmpty)
                        {
                            dim2[x, y] = "";
                        }
                    }
                }

                return dim2;
            }

            object[][] dim1 = input as object[][];
            if (dim1 != null)
            {
                for (int x = 0; x < dim1.Length; x++)
                {
                    object[] rowArray = dim1[x];
                    // If a jagged row is null, rowArray.Length throws, and that exception is
                    // handled by the caller's catch block.
                    for (int y = 0; y < rowArray.Length; y++)
                    {
                        if (rowArray[y] is ExcelEmpty)
                        {
                            rowArray[y] = "";
                        }
                    }
                }

                return dim1;
            }

            // Scalars other than ExcelEmpty, and null, are returned unchanged.
            return input;
        }

        /// <summary>
        /// Prepare a web report link, this is not attached to an Excel workbook
        /// </summary>
        /// <param name="report">
        /// The report path, as a string. A range may be provided, the contents will be used as the path
        /// </param>
        /// <param name="friendlyName">
        /// The friendly name, as a string. If a string is provided this is used, otherwise the link is used.
        /// A range may be provided, the contents will be used as the friendly name
        /// </param>
        /// <param name="linkType">
        /// The linkType, as a double. Provide 0 for existing window, any other number for a new window when
        /// clicked
        /// </param>
        /// <param name="param1-30">The parameters to pass 1-30, and their values in value1-30</param>
        /// <returns>Friendly name, or if not passed the link location</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Provides a link to an TalmeVio Web report, with optional parameters.")]
        public static object XL3WebReportLink(
            [ExcelArgument(Name = "Report", Description = "Report to navigate to")] object report,
            [Optional, ExcelArgument(Name = "Link Text", Description = "Name to display")] object friendlyName,
            [Optional, ExcelArgument(Name = "Link Type", Description = "0 = Existing window, 1 = New window")] object linkType,
            [Optional, ExcelArgument(Name = "Param 1 (Optional)", Description = "Parameter to set")] object param1,
            [Optional, ExcelArgument(Name = "Value 1 (Optional)", Description = "The value to set")] object value1,
            [Optional, ExcelArgument(Name = "Param 2 (Optional)", Description = "Parameter to set")] object param2,
            [Optional, ExcelArgument(Name = "Value 2 (Optional)", Description = "The value to set")] object value2,
            [Optional, ExcelArgument(Name = "Param 3 (Optional)", Description = "Parameter to set")] object param3,
            [Optional, ExcelArgument(Name = "Value 3 (Optional)", Description = "The value to set")] object value3,
            [Optional, ExcelArgument(Name = "Param 4 (Optional)", Description = "Parameter to set")] object param4,
            [Optional, ExcelArgument(Name = "Value 4 (Optional)", Description = "The value to set")] object value4,
            [Optional, ExcelArgument(Name = "Param 5 (Optional)", Description = "Parameter to set")] object param5,
            [Optional, ExcelArgument(Name = "Value 5 (Optional)", Description = "The value to set")] object value5,
            [Optional, ExcelArgument(Name = "Param 6 (Optional)", Description = "Parameter to set")] object param6,
            [Optional, ExcelArgument(Name = "Value 6 (Optional)", Description = "The value to set")] object value6,
            [Optional, ExcelArgument(Name = "Param 7 (Optional)", Description = "Parameter to set")] object param7,
            [Optional, ExcelArgument(Name = "Value 7 (Optional)", Description = "The value to set")] object value7,
            [Optional, ExcelArgument(Name = "Param 8 (Optional)", Description = "Parameter to set")] object param8,
            [Optional, ExcelArgument(Name = "Value 8 (Optional)", Description = "The value to set")] object value8,
            [Optional, ExcelArgument(Name = "Param 9 (Optional)", Description = "Parameter to set")] object param9,
            [Optional, ExcelArgument(Name = "Value 9 (Optional)", Description = "The value to set")] object value9,
            [Optional, ExcelArgument(Name = "Param 10 (Optional)", Description = "Parameter to set")] object param10,
            [Optional, ExcelArgument(Name = "Value 10 (Optional)", Description = "The value to set")] object value10,
            [Optional, ExcelArgument(Name = "Param 11 (Optional)", Description = "Parameter to set")] object param11,
            [Optional, ExcelArgument(Name = "Value 11 (Optional)", Description = "The value to set")] object value11,
            [Optional, ExcelArgument(Name = "Param 12 (Optional)", Description = "Parameter to set")] object param12,
            [Optional, ExcelArgument(Name = "Value 12 (Optional)", Description = "The value to set")] object value12,
            [Optional, ExcelArgument(Name = "Param 13 (Optional)", Description = "Parameter to set")] object param13,
            [Optional, ExcelArgument(Name = "Value 13 (Optional)", Description = "The value to set")] object value13,
            [Optional, ExcelArgument(Name = "Param 14 (Optional)", Description = "Parameter to set")] object param14,
            [Optional, ExcelArgument(Name = "Value 14 (Optional)", Description = "The value to set")] object value14,
            [Optional, ExcelArgument(Name = "Param 15 (Optional)", Description = "Parameter to set")] object param15,
            [Optional, ExcelArgument(Name = "Value 15 (Optional)", Description = "The value to set")] object value15,
            [Optional, ExcelArgument(Name = "Param 16 (Optional)", Description = "Parameter to set")] object param16,
            [Optional, ExcelArgument(Name = "Value 16 (Optional)", Description = "The value to set")] object value16,
            [Optional, ExcelArgument(Name = "Param 17 (Optional)", Description = "Parameter to set")] object param17,
            [Optional, ExcelArgument(Name = "Value 17 (Optional)", Description = "The value to set")] object value17,
            [Optional, ExcelArgument(Name = "Param 18 (Optional)", Description = "Parameter to set")] object param18,
            [Optional, ExcelArgument(Name = "Value 18 (Optional)", Description = "The value to set")] object value18,
            [Optional, ExcelArgument(Name = "Param 19 (Optional)", Description = "Parameter to set")] object param19,
            [Optional, ExcelArgument(Name = "Value 19 (Optional)", Description = "The value to set")] object value19,
            [Optional, ExcelArgument(Name = "Param 20 (Optional)", Description = "Parameter to set")] object param20,
            [Optional, ExcelArgument(Name = "Value 20 (Optional)", Description = "The value to set")] object value20,
            [Optional, ExcelArgument(Name = "Param 21 (Optional)", Description = "Parameter to set")] object param21,
            [Optional, ExcelArgument(Name = "Value 21 (Optional)", Description = "The value to set")] object value21,
            [Optional, ExcelArgument(Name = "Param 22 (Optional)", Description = "Parameter to set")] object param22,
            [Optional, ExcelArgument(Name = "Value 22 (Optional)", Description = "The value to set")] object value22,
            [Optional, ExcelArgument(Name = "Param 23 (Optional)", Description = "Parameter to set")] object param23,
            [Optional, ExcelArgument(Name = "Value 23 (Optional)", Description = "The value to set")] object value23,
            [Optional, ExcelArgument(Name = "Param 24 (Optional)", Description = "Parameter to set")] object param24,
            [Optional, ExcelArgument(Name = "Value 24 (Optional)", Description = "The value to set")] object value24,
            [Optional, ExcelArgument(Name = "Param 25 (Optional)", Description = "Parameter to set")] object param25,
            [Optional, ExcelArgument(Name = "Value 25 (Optional)", Description = "The value to set")] object value25,
            [Optional, ExcelArgument(Name = "Param 26 (Optional)", Description = "Parameter to set")] object param26,
            [Optional, ExcelArgument(Name = "Value 26 (Optional)", Description = "The value to set")] object value26,
            [Optional, ExcelArgument(Name = "Param 27 (Optional)", Description = "Parameter to set")] object param27,
            [Optional, ExcelArgument(Name = "Value 27 (Optional)", Description = "The value to set")] object value27,
            [Optional, ExcelArgument(Name = "Param 28 (Optional)", Description = "Parameter to set")] object param28,
            [Optional, ExcelArgument(Name = "Value 28 (Optional)", Description = "The value to set")] object value28,
            [Optional, ExcelArgument(Name = "Param 29 (Optional)", Description = "Parameter to set")] object param29,
            [Optional, ExcelArgument(Name = "Value 29 (Optional)", Description = "The value to set")] object value29,
            [Optional, ExcelArgument(Name = "Param 30 (Optional)", Description = "Parameter to set")] object param30,
            [Optional, ExcelArgument(Name = "Value 30 (Optional)", Description = "The value to set")] object value30)
        {
            return XL3WebReportLink_Core("XL3WebReportLink", report, friendlyName, linkType, param1, value1, param2, value2, param3, value3, param4, value4, param5, value5, param6, value6, param7, value7, param8, value8, param9, value9, param10, value10, param11, value11, param12, value12, param13, value13, param14, value14, param15, value15, param16, value16, param17, value17, param18, value18, param19, value19, param20, value20, param21, value21, param22, value22, param23, value23, param24, value24, param25, value25, param26, value26, param27, value27, param28, value28, param29, value29, param30, value30);
        }

        private static object XL3WebReportLink_Core(string formulaName, object report, object friendlyName, object linkType, object param1, object value1, object param2, object value2, object param3, object value3, object param4, object value4, object param5, object value5, object param6, object value6, object param7, object value7, object param8, object value8, object param9, object value9, object param10, object value10, object param11, object value11, object param12, object value12, object param13, object value13, object param14, object value14, object param15, object value15, object param16, object value16, object param17, object value17, object param18, object value18, object param19, object value19, object param20, object value20, object param21, object value21, object param22, object value22, object param23, object value23, object param24, object value24, object param25, object value25, object param26, object value26, object param27, object value27, object param28, object value28, object param29, object value29, object param30, object value30)
        {
            try
            {
                ExcelReference caller;
                string workbookfilename, worksheetname;

                GetCallerInfo(out caller, out workbookfilename, out worksheetname);

                Model.Workbook book = GetWorkbook(workbookfilename);
                if (book == null)
                {
                    // we did not have a workbook registered, return information about the fact we could not do it
                    return HandleBookIsUnknown(workbookfilename, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                QueryEngine queryEngine = book.QueryEngine;

                Dictionary<string, object> queryParameters = null;
                string reportUrl;

                // When no web server address is configured, the link points at "about:blank". In
                // that case no parameters are collected and queryParameters stays null when it is
                // passed to RegisterLink.
                if (string.IsNullOrEmpty(WorkbookSet.UserSettings.WebServerAddress))
                {
                    reportUrl = "about:blank";
                }
                else
                {
                    // Pairs are added in argument order 1 to 30. The dictionary rejects a repeated
                    // parameter name, so the whole call then fails through the catch block with an
                    // error value.
                    queryParameters = new Dictionary<string, object>();
                    AddParameters(param1, value1, queryParameters);
                    AddParameters(param2, value2, queryParameters);
                    AddParameters(param3, value3, queryParameters);
                    AddParameters(param4, value4, queryParameters);
                    AddParameters(param5, value5, queryParameters);
                    AddParameters(param6, value6, queryParameters);
                    AddParameters(param7, value7, queryParameters);
                    AddParameters(param8, value8, queryParameters);
                    AddParameters(param9, value9, queryParameters);
                    AddParameters(param10, value10, queryParameters);
                    AddParameters(param11, value11, queryParameters);
                    AddParameters(param12, value12, queryParameters);
                    AddParameters(param13, value13, queryParameters);
                    AddParameters(param14, value14, queryParameters);
                    AddParameters(param15, value15, queryParameters);
                    AddParameters(param16, value16, queryParameters);
                    AddParameters(param17, value17, queryParameters);
                    AddParameters(param18, value18, queryParameters);
                    AddParameters(param19, value19, queryParameters);
                    AddParameters(param20, value20, queryParameters);
                    AddParameters(param21, value21, queryParameters);
                    AddParameters(param22, value22, queryParameters);
                    AddParameters(param23, value23, queryParameters);
                    AddParameters(param24, value24, queryParameters);
                    AddParameters(param25, value25, queryParameters);
                    AddParameters(param26, value26, queryParameters);
                    AddParameters(param27, value27, queryParameters);
                    AddParameters(param28, value28, queryParameters);
                    AddParameters(param29, value29, queryParameters);
                    AddParameters(param30, value30, queryParameters);

                    // Pass in the server and report
                    var controller = new TalmeVio.Excel.Controller.FormulaController(WorkbookSet.DataEngine, book);
                    // The final URL comes from the configured server address, the report string
                    // and the collected parameters.
                    reportUrl = controller.GenerateXL3WebReportUrl(WorkbookSet.UserSettings.WebServerAddress, GetStringParameter(report), queryParameters);
                }

                Link link;

                queryEngine.TryGetLink(worksheetname, caller.ColumnFirst, caller.RowFirst, out link);

                // Web report links are never self-links and always use LinkType.WebReport,
                // whatever the Link Type argument holds. In the code shown, linkType is not read
                // at all.
                Link newLink = queryEngine.RegisterLink(worksheetname,
                    caller.ColumnFirst, caller.RowFirst,
                    reportUrl,
                    false,
                    LinkType.WebReportLink,
                    queryParameters,
                    false);

                UpdateLink(caller, worksheetname, book, link, newLink, LinkType.WebReportLink);

                object linkNameObject = GetOptionalStringParameter(friendlyName);

                if (linkNameObject == null)
                {
                    // No name passed, use Link Location
                    return reportUrl;
                }

                // String was passed, check if its a range
                Excel.Range linkName = friendlyName as Excel.Range;
                if (linkName == null)
                {
                    return friendlyName;
                }

                return linkName.Text;
            }
            catch (MetadataException ex)
            {
                // Do not call On Function Exception
                return FormulaExceptionThrown(ex);
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Add parameter and value to the dictionary
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="value1"></param>
        /// <param name="dict"></param>
        private static void AddParameters(object param1, object value1, Dictionary<string, object> dict)
        {
            string parameter = GetOptionalStringParameter(param1);
            object value = GetOptionalObjectParm(value1);

            // A pair is skipped when either the name or the value is missing. A name given without
            // a value, or a value without a name, is silently ignored.
            if (parameter != null && value != null)
            {
                ClearOptionalParms(value);

                // Dictionary.Add throws ArgumentException on a duplicate name.
                dict.Add(parameter, value);
            }
        }

        /// <summary>
        /// Registers the hyperlink change for the calling cell
        /// </summary>
        /// <param name="caller">The calling cell</param>
        /// <param name="worksheetname">The calling sheet</param>
        /// <param name="book">The workbook</param>
        /// <param name="oldLink">The link previously registered for the cell, if any</param>
        /// <param name="newLink">The link just registered</param>
        /// <param name="linkTypeEnum">The type of the new link</param>
        private static void UpdateLink(ExcelReference caller, string worksheetname, Model.Workbook book, Link oldLink, Link newLink, LinkType linkTypeEnum)
        {
            // The model range for the calling cell is the target of the queued hyperlink change.
            Model.Range range = book.GetRange(worksheetname, caller.ColumnFirst, caller.RowFirst);

            // A cell that already had a link is re-registered differently from a new one.
            // Hyperlink types queue an add, and all other types queue a removal of the hyperlink.
            // In both cases newLink is the one passed, not oldLink.
            if (oldLink != null)
            {
                if (LinkController.IsLinkTypeHyperLink(linkTypeEnum))
                {
                    Core.LinkController.RegisterHyperlinkToAdd(range, newLink);
                    return;
                }

                Core.LinkController.RegisterHyperlinkToRemove(range, newLink);
                return;
            }

            // This branch is reached only when no link was registered for this cell before.
            Core.LinkController.RegisterNewHyperlink(range, newLink);
        }

        /// <summary>
        /// Gets the address of a range parameter, or the parameter itself if it is a string
        /// </summary>
        /// <param name="param">The parameter</param>
        /// <returns>The address, or null if not passed</returns>
        private static string GetLinkRangeString(object param)
        {
            // An omitted argument gives null, which callers treat as "not passed". For the
            // location, null or empty triggers the self-link.
            if (param == ExcelMissing.Value)
            {
                return null;
            }

            // XL3Address is tried first so that a range reference yields its address. If that does
            // not give a string, a plain string argument is used as it stands, and anything else,
            // such as a number, gives null.
            object address = XL3Address(param);
            if (address is string)
            {
                return address.ToString();
            }

            return param as string;
        }
        #endregion

        #region Visibility

        /// <summary>
        /// Hide or Show a single row Dorrilia XL Dynamic Cell
        /// </summary>
        /// <param name="visible">Show or Hide the row as specified</param>
        /// <returns>Current state of the rows visibility, True if visible, False if not</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Hides or shows the row the formula is located in")]
        public static object XL3RowVisible(
            [ExcelArgument(Name = "Visible", Description = "False to hide the row, true to show the row")] object visible)
        {
            return XL3RowColumnVisible(visible, RowColumnVisibleType.Row);
        }

        /// <summary>
        ///  Hide or Show a single column Dorrilia XL Dynamic Cell
        /// </summary>
        /// <param name="visible">False to hide the column, true to show the column</param>
        /// <returns>Current state of the columns visibility, True if visible, False if not</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Hides or shows the column the formula is located in")]
        public static object XL3ColumnVisible(
            [ExcelArgument(Name = "Visible", Description = "False to hide the column, true to show the column")] object visible)
        {
            return XL3RowColumnVisible(visible, RowColumnVisibleType.Column);
        }

        /// <summary>
        /// Handles the row or column visible formula
        /// </summary>
        /// <param name="visible">Is the desired state visible</param>
        /// <param name="type">Row or column</param>
        /// <returns>The visible value passed in</returns>
        private static object XL3RowColumnVisible(object visible, RowColumnVisibleType type)
        {
            try
            {
                ExcelReference caller;
                string workbookfilename, worksheetname;
                GetCallerInfo(out caller, out workbookfilename, out worksheetname);

                Model.Workbook book = GetWorkbook(workbookfilename);
                if (book == null)
                {
                    // we did not have a workbook registered, return information about the fact we could not do it
                    return HandleBookIsUnknown(workbookfilename, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                // While RowColumnVisibleController is executing, nothing new is registered. Hiding
                // or showing rows can cause this formula to recalculate, and this check keeps that
                // recalculation from queuing the same change again.
                if (!Core.RowColumnVisibleController.Executing)
                {
                    // The change is only queued for the calling cell's row or column and applied
                    // later by the controller. The visible argument is converted to a bool here,
                    // so a value that cannot be converted throws and returns an error value.
                    Core.RowColumnVisibleController.RegisterRowColumnVisible(book.GetRange(worksheetname, caller.ColumnFirst, caller.RowFirst), GetBoolParameter(visible), type);
                }

                // just return what you previously had
                return visible;
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        /// <summary>
        /// Hide or Show a worksheet in the Dynamic Workbook
        /// </summary>
        /// <param name="visible">Show or Hide the sheet as specified</param>
        /// <param name="sheetname">Name of the sheet to Hide or Show</param>
        /// <returns>Current state of the sheets visibility, True if visible, False if not</returns>
        [ExcelFunction(IsMacroType = true, IsExceptionSafe = true, Category = "DorriliaXL", Description = "Hides or shows the sheet the formula is located in, or that is specified")]
        public static object XL3SheetVisible(
            [ExcelArgument(Name = "Visible", Description = "False to hide the column, true to show the column")] object visible,
            [Optional, ExcelArgument(Name = "ObjectName1", Description = "[Optional] Name of the object to refresh")] string sheetname)
        {
            try
            {
                ExcelReference caller;
                string workbookfilename, worksheetname;
                GetCallerInfo(out caller, out workbookfilename, out worksheetname);

                Model.Workbook book = GetWorkbook(workbookfilename);
                if (book == null)
                {
                    // we did not have a workbook registered, return information about the fact we could not do it
                    return HandleBookIsUnknown(workbookfilename, worksheetname, caller.ColumnFirst, caller.RowFirst);
                }

                // If no sheet name is given, or it is empty, the sheet holding the formula is the
                // target.
                if (string.IsNullOrEmpty(sheetname))
                {
                    sheetname = worksheetname;
                }

                // This uses the same guard as the row and column functions, so a sheet visibility
                // change made by the controller does not queue another one.
                if (!Core.RowColumnVisibleController.Executing)
                {
                    Core.RowColumnVisibleController.RegisterWorksheetVisible(book, sheetname, GetBoolParameter(visible));
                }

                // just return what you previously had
                return visible;
            }
            catch (Exception ex)
            {
                OnFunctionException(ex);
                return FormulaExceptionThrown(ex);
            }
        }

        #endregion
    }
}
