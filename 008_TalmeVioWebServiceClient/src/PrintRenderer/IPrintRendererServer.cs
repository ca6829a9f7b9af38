namespace TalmeVio.WebServiceClient.PrintRenderer
{
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="PrintRenderer.IPrintRendererServer")]
    public interface IPrintRendererServer
    {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/GetAppDir", ReplyAction="http://tempuri.org/IPrintRendererServer/GetAppDirResponse")]
        string GetAppDir();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/CheckReportParameters", ReplyAction="http://tempuri.org/IPrintRendererServer/CheckReportParametersResponse")]
        bool CheckReportParameters(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/CheckReportParameters2", ReplyAction="http://tempuri.org/IPrintRendererServer/CheckReportParameters2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        bool CheckReportParameters2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsPdf", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsPdfResponse")]
        byte[] RenderOpenReportAsPdf(out string reportName, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPdf", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPdfResponse")]
        byte[] RenderReportAsPdf(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPdf2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPdf2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsPdf2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsStaticExcel", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsStaticExcelResponse")]
        byte[] RenderOpenReportAsStaticExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcel", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcelResponse")]
        byte[] RenderReportAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcel2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcel2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsCsv", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsCsvResponse")]
        byte[] RenderReportAsCsv(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsCsv2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsCsv2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsCsv2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsText", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsTextResponse")]
        byte[] RenderReportAsText(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsText2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsText2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsText2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsStaticExcel" +
            "", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsStaticExcelRes" +
            "ponse")]
        byte[] RenderReportChangingSlicersAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsStaticExcel" +
            "2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsStaticExcel" +
            "2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportChangingSlicersAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsLiveExcel", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderOpenReportAsLiveExcelResponse")]
        byte[] RenderOpenReportAsLiveExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsLiveExcel", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsLiveExcelResponse")]
        byte[] RenderReportAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsLiveExcel2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsLiveExcel2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsLiveExcel", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsLiveExcelRe" +
            "sponse")]
        byte[] RenderReportChangingSlicersAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsLiveExcel2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportChangingSlicersAsLiveExc" +
            "el2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportChangingSlicersAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcelForScheduler", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsStaticExcelForSchedulerRespo" +
            "nse")]
        byte[] RenderReportAsStaticExcelForScheduler(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, bool convertFormulasToValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPdfForScheduler", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPdfForSchedulerResponse")]
        byte[] RenderReportAsPdfForScheduler(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPdfForScheduler2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPdfForScheduler2Respo" +
            "nse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsPdfForScheduler2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RunReportReturningWebParameters", ReplyAction="http://tempuri.org/IPrintRendererServer/RunReportReturningWebParametersRes" +
            "ponse")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, string[] inputParameterValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RunReportReturningWebParameters2", ReplyAction="http://tempuri.org/IPrintRendererServer/RunReportReturningWebParameters2Re" +
            "sponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters2(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, object[][] inputParameterValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RunReportReturningRangeValues", ReplyAction="http://tempuri.org/IPrintRendererServer/RunReportReturningRangeValuesRes" +
            "ponse")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string[] rangesToReturn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RunReportReturningRangeValues2", ReplyAction="http://tempuri.org/IPrintRendererServer/RunReportReturningRangeValues2R" +
            "esponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues2(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string[] rangesToReturn);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsImage", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsImageResponse")]
        byte[] RenderReportAsImage(System.Guid tabId, string sheet, string range, string imageFormat);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsImage2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsImage2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsImage2(out string reportName, out string[] emailAddresses, string reportPath, string sheet, string range, string imageFormat, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPowerPoint", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPowerPointResponse")]
        byte[] RenderReportAsPowerPoint(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsPowerPoint2", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsPowerPoint2Response")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Guid[]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(string[][]))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, object[]>))]
        byte[] RenderReportAsPowerPoint2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string userID, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportAsEmbededImage", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportAsEmbededImageResponse")]
        byte[] RenderReportAsEmbededImage(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IPrintRendererServer/RenderReportToFileshare", ReplyAction="http://tempuri.org/IPrintRendererServer/RenderReportToFileshareResponse")]
        bool RenderReportToFileshare(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string format, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
    }
}
