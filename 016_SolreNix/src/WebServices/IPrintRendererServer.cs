/*
 * WCF service contract for rendering reports to PDF, Excel, CSV, text, images and PowerPoint, for
 * checking report parameters and for returning values from a report run. Most path-based
 * operations come in pairs: one takes parameterValues as string[], the other as object[][] under a
 * wire name ending in 2, because WCF needs every operation name in a contract to be unique and
 * cannot tell overloads apart. Operations with Open in their name take a tab Guid and a sheet in
 * place of a report path, locale, roles and parameters. Results return as the method's value plus
 * out parameters, which WCF carries back in the reply message.
 */
using SpreadsheetGear.Advanced.Cells;
using System;
using System.ServiceModel;

namespace SolreNix.WebServices
{
    /// <summary>
    /// No Namespace is set here, so WCF's default contract namespace applies, unlike IMapServer,
    /// which names its own.
    /// </summary>
    [ServiceContract]
    public interface IPrintRendererServer
    {
        /// <summary>
        /// The only operation in the contract that takes no arguments; it returns a single string.
        /// </summary>
        [OperationContract]
        string GetAppDir();

        /// <summary>
        /// Takes the same report inputs as the renders but returns a bool, and sends the report
        /// name and an array of e-mail addresses back through out parameters, the two outputs that
        /// the path-based PDF renders also return.
        /// </summary>
        [OperationContract]
        bool CheckReportParameters(
            string reportPath,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Same check with each parameter value given as an object array; the explicit Name keeps
        /// it apart from the string[] overload on the wire.
        /// </summary>
        [OperationContract(Name = "CheckReportParameters2")]
        bool CheckReportParameters(
            string reportPath,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Addresses the report by tab Guid and sheet, so it takes no locale, roles or parameters
        /// and returns the PDF bytes with only the report name.
        /// </summary>
        [OperationContract]
        byte[] RenderOpenReportAsPdf(
            Guid tabId,
            string sheet,
            out string reportName);

        /// <summary>
        /// Adds areaToRenderType, areaToRender and a pdfRenderer int to the check's inputs, and its
        /// out parameters match CheckReportParameters.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsPdf(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            int pdfRenderer,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsPdf2; apart from parameterValues being object[][], each
        /// argument matches the overload above by position.
        /// </summary>
        [OperationContract(Name = "RenderReportAsPdf2")]
        byte[] RenderReportAsPdf(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            int pdfRenderer,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// The Excel operations return a reportExtension out string besides the report name, which
        /// the PDF ones do not.
        /// </summary>
        [OperationContract]
        byte[] RenderOpenReportAsStaticExcel(
            Guid tabId,
            string sheet,
            out string reportName,
            out string reportExtension);

        /// <summary>
        /// Static Excel render from a path; unlike the PDF render it has no pdfRenderer argument,
        /// and it returns three out values.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsStaticExcel(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsStaticExcel2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportAsStaticExcel2")]
        byte[] RenderReportAsStaticExcel(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);


        /// <summary>
        /// CSV and text renders take a worksheetName in place of an area type and area string.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsCsv(
            string reportPath,
            string worksheetName,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsCsv2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportAsCsv2")]
        byte[] RenderReportAsCsv(
            string reportPath,
            string worksheetName,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Same signature shape as RenderReportAsCsv, with worksheetName and three out values.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsText(
            string reportPath,
            string worksheetName,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsText2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportAsText2")]
        byte[] RenderReportAsText(
            string reportPath,
            string worksheetName,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Takes the static Excel inputs plus slicerGuids and slicerSelections, the latter a jagged
        /// string array so that each entry can hold a different number of strings.
        /// </summary>
        [OperationContract]
        byte[] RenderReportChangingSlicersAsStaticExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           string[] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           Guid[] slicerGuids,
           string[][] slicerSelections,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportChangingSlicersAsStaticExcel2; only parameterValues changes
        /// type.
        /// </summary>
        [OperationContract(Name = "RenderReportChangingSlicersAsStaticExcel2")]
        byte[] RenderReportChangingSlicersAsStaticExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           object[][] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           Guid[] slicerGuids,
           string[][] slicerSelections,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Live Excel counterpart of RenderOpenReportAsStaticExcel, with the same tab Guid, sheet
        /// and two out strings.
        /// </summary>
        [OperationContract]
        byte[] RenderOpenReportAsLiveExcel(
            Guid tabId,
            string sheet,
            out string reportName,
            out string reportExtension);

        /// <summary>
        /// Live Excel render from a path, with the same arguments and outputs as
        /// RenderReportAsStaticExcel.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsLiveExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           string[] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsLiveExcel2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportAsLiveExcel2")]
        byte[] RenderReportAsLiveExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           object[][] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Live Excel version of the slicer-changing render, with slicerGuids and slicerSelections
        /// after the usual inputs.
        /// </summary>
        [OperationContract]
        byte[] RenderReportChangingSlicersAsLiveExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           string[] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           Guid[] slicerGuids,
           string[][] slicerSelections,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportChangingSlicersAsLiveExcel2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportChangingSlicersAsLiveExcel2")]
        byte[] RenderReportChangingSlicersAsLiveExcel(
           string reportPath,
           int areaToRenderType,
           string areaToRender,
           string locale,
           string[] roleNames,
           string[] parameterNames,
           object[][] parameterValues,
           string mustBeTrueParamName,
           string emailAddressesParamName,
           Guid[] slicerGuids,
           string[][] slicerSelections,
           out string reportName,
           out string reportExtension,
           out string[] emailAddresses);

        /// <summary>
        /// Takes a convertFormulasToValues flag after the usual Excel inputs and, unlike most
        /// path-based renders here, has no object[][] overload.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsStaticExcelForScheduler(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            bool convertFormulasToValues,
            out string reportName,
            out string reportExtension,
            out string[] emailAddresses);

        /// <summary>
        /// Differs from RenderReportAsPdf by a userid string placed after roleNames; the outputs
        /// are the same.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsPdfForScheduler(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string userid,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            int pdfRenderer,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsPdfForScheduler2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RenderReportAsPdfForScheduler2")]
        byte[] RenderReportAsPdfForScheduler(
            string reportPath,
            int areaToRenderType,
            string areaToRender,
            string locale,
            string[] roleNames,
            string userid,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            int pdfRenderer,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Returns a string-keyed dictionary of object arrays and has no out parameters; its inputs
        /// are named inputParameterNames and inputParameterValues.
        /// </summary>
        [OperationContract]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, string[] inputParameterValues);

        /// <summary>
        /// Published as RunReportReturningWebParameters2, taking object[][] input values.
        /// </summary>
        [OperationContract(Name = "RunReportReturningWebParameters2")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, object[][] inputParameterValues);

        /// <summary>
        /// Takes a rangesToReturn array besides the parameters and returns a string-keyed
        /// dictionary of object arrays.
        /// </summary>
        [OperationContract]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string[] rangesToReturn);

        /// <summary>
        /// Published as RunReportReturningRangeValues2, taking object[][] values.
        /// </summary>
        [OperationContract(Name = "RunReportReturningRangeValues2")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string[] rangesToReturn);

        /// <summary>
        /// The method RenderOpenReportAsImage is published under the name RenderReportAsImage, so
        /// WCF clients see that name; it takes a tab Guid, sheet, range and imageFormat and has no
        /// out parameters.
        /// </summary>
        [OperationContract(Name = "RenderReportAsImage")]
        byte[] RenderOpenReportAsImage(Guid tabId, string sheet, string range, string imageFormat);

        /// <summary>
        /// Path-based image render published as RenderReportAsImage2; it exists only in the
        /// object[][] form and also takes slicerGuids and slicerSelections.
        /// </summary>
        [OperationContract(Name = "RenderReportAsImage2")]
        byte[] RenderReportAsImage(
            string reportPath,
            string sheet,
            string range,
            string imageFormat,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            Guid[] slicerGuids,
            string[][] slicerSelections,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// This string[] overload takes areaToRenderType, which its object[][] twin lacks, so the
        /// two differ in more than the value type.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsPowerPoint(
            string reportPath, int areaToRenderType, 
            string locale,
            string[] roleNames, 
            string userID, 
            string[] parameterNames, 
            string[] parameterValues, 
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName, 
            out string[] emailAddresses);

        /// <summary>
        /// Published as RenderReportAsPowerPoint2; it has no areaToRenderType argument.
        /// </summary>
        [OperationContract(Name = "RenderReportAsPowerPoint2")]
        byte[] RenderReportAsPowerPoint(
            string reportPath,
            string locale,
            string[] roleNames,
            string userID,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Has the same argument list as the string[] RenderReportAsPowerPoint, and there is no
        /// object[][] version.
        /// </summary>
        [OperationContract]
        byte[] RenderReportAsEmbededImage(
            string reportPath,
            int areaToRenderType,
            string locale,
            string[] roleNames,
            string userID,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Returns a bool rather than bytes, chooses its output through a format string, and still
        /// sends back the report name and e-mail addresses.
        /// </summary>
        [OperationContract]
        bool RenderReportToFileshare(
            string reportPath,
            int areaToRenderType,
            string format,
            string locale,
            string[] roleNames,
            string userID,
            string[] parameterNames,
            string[] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            out string reportName,
            out string[] emailAddresses);

        /// <summary>
        /// Returns a jagged byte array along with a string array of report names and a single
        /// reportExtension, takes a delimiter, and exists only in the object[][] form.
        /// </summary>
        [OperationContract]
        byte[][] RenderRangesAsText(
            string reportPath,
            string locale,
            string[] roleNames,
            string[] parameterNames,
            object[][] parameterValues,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            string delimiter,
            out string[] reportNames,
            out string reportExtension);

    }

}
