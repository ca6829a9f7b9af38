namespace TalmeVio.WebServiceClient.PrintRenderer {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="PrintRenderer.IPrintRendererServer")]
    public interface IPrintRendererServer {
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/GetAppDir", ReplyAction="TalmeVio_PrintRenderingService/GetAppDirResponse")]
        string GetAppDir();
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/CheckReportParameters", ReplyAction="TalmeVio_PrintRenderingService/CheckReportParametersResponse")]
        bool CheckReportParameters(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/CheckReportParameters2", ReplyAction="TalmeVio_PrintRenderingService/CheckReportParameters2Response")]
        bool CheckReportParameters2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderOpenReportAsPdf", ReplyAction="TalmeVio_PrintRenderingService/RenderOpenReportAsPdfResponse")]
        byte[] RenderOpenReportAsPdf(out string reportName, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPdf", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPdfResponse")]
        byte[] RenderReportAsPdf(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPdf2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPdf2Response")]
        byte[] RenderReportAsPdf2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderOpenReportAsStaticExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderOpenReportAsStaticExcelResponse")]
        byte[] RenderOpenReportAsStaticExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsStaticExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsStaticExcelResponse")]
        byte[] RenderReportAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsStaticExcel2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsStaticExcel2Response")]
        byte[] RenderReportAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsCsv", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsCsvResponse")]
        byte[] RenderReportAsCsv(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsCsv2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsCsv2Response")]
        byte[] RenderReportAsCsv2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsText", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsTextResponse")]
        byte[] RenderReportAsText(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsText2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsText2Response")]
        byte[] RenderReportAsText2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsStaticExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsStaticExcelRespon" +
            "se")]
        byte[] RenderReportChangingSlicersAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsStaticExcel2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsStaticExcel2Respo" +
            "nse")]
        byte[] RenderReportChangingSlicersAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderOpenReportAsLiveExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderOpenReportAsLiveExcelResponse")]
        byte[] RenderOpenReportAsLiveExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsLiveExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsLiveExcelResponse")]
        byte[] RenderReportAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsLiveExcel2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsLiveExcel2Response")]
        byte[] RenderReportAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsLiveExcel", ReplyAction="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsLiveExcelRespo" +
            "nse")]
        byte[] RenderReportChangingSlicersAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsLiveExcel2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportChangingSlicersAsLiveExcel2Respon" +
            "se")]
        byte[] RenderReportChangingSlicersAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsStaticExcelForScheduler", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsStaticExcelForSchedulerRespons" +
            "e")]
        byte[] RenderReportAsStaticExcelForScheduler(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, bool convertFormulasToValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPdfForScheduler", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPdfForSchedulerResponse")]
        byte[] RenderReportAsPdfForScheduler(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPdfForScheduler2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPdfForScheduler2Response")]
        byte[] RenderReportAsPdfForScheduler2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RunReportReturningWebParameters", ReplyAction="TalmeVio_PrintRenderingService/RunReportReturningWebParametersResponse")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, string[] inputParameterValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RunReportReturningWebParameters2", ReplyAction="TalmeVio_PrintRenderingService/RunReportReturningWebParameters2Response")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters2(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, object[][] inputParameterValues);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RunReportReturningRangeValues", ReplyAction="TalmeVio_PrintRenderingService/RunReportReturningRangeValuesResponse")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string[] rangesToReturn);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RunReportReturningRangeValues2", ReplyAction="TalmeVio_PrintRenderingService/RunReportReturningRangeValues2Response")]
        System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues2(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string[] rangesToReturn);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsImage", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsImageResponse")]
        byte[] RenderReportAsImage(System.Guid tabId, string sheet, string range, string imageFormat);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsImage2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsImage2Response")]
        byte[] RenderReportAsImage2(out string reportName, out string[] emailAddresses, string reportPath, string sheet, string range, string imageFormat, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPowerPoint", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPowerPointResponse")]
        byte[] RenderReportAsPowerPoint(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsPowerPoint2", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsPowerPoint2Response")]
        byte[] RenderReportAsPowerPoint2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string userID, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportAsEmbededImage", ReplyAction="TalmeVio_PrintRenderingService/RenderReportAsEmbededImageResponse")]
        byte[] RenderReportAsEmbededImage(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
        
        [System.ServiceModel.OperationContractAttribute(Action="TalmeVio_PrintRenderingService/RenderReportToFileshare", ReplyAction="TalmeVio_PrintRenderingService/RenderReportToFileshareResponse")]
        bool RenderReportToFileshare(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string format, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IPrintRendererServerChannel : TalmeVio.WebServiceClient.PrintRenderer.IPrintRendererServer, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class PrintRendererServerClient : System.ServiceModel.ClientBase<TalmeVio.WebServiceClient.PrintRenderer.IPrintRendererServer>, TalmeVio.WebServiceClient.PrintRenderer.IPrintRendererServer {
        
        public PrintRendererServerClient() {
        }
        
        public PrintRendererServerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public PrintRendererServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public PrintRendererServerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public PrintRendererServerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string GetAppDir() {
            return base.Channel.GetAppDir();
        }
        
        public bool CheckReportParameters(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.CheckReportParameters(out reportName, out emailAddresses, reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public bool CheckReportParameters2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.CheckReportParameters2(out reportName, out emailAddresses, reportPath, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderOpenReportAsPdf(out string reportName, System.Guid tabId, string sheet) {
            return base.Channel.RenderOpenReportAsPdf(out reportName, tabId, sheet);
        }
        
        public byte[] RenderReportAsPdf(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer) {
            return base.Channel.RenderReportAsPdf(out reportName, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, pdfRenderer);
        }
        
        public byte[] RenderReportAsPdf2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer) {
            return base.Channel.RenderReportAsPdf2(out reportName, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, pdfRenderer);
        }
        
        public byte[] RenderOpenReportAsStaticExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet) {
            return base.Channel.RenderOpenReportAsStaticExcel(out reportName, out reportExtension, tabId, sheet);
        }
        
        public byte[] RenderReportAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsStaticExcel(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsStaticExcel2(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsCsv(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsCsv(out reportName, out reportExtension, out emailAddresses, reportPath, worksheetName, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsCsv2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsCsv2(out reportName, out reportExtension, out emailAddresses, reportPath, worksheetName, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsText(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsText(out reportName, out reportExtension, out emailAddresses, reportPath, worksheetName, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsText2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, string worksheetName, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsText2(out reportName, out reportExtension, out emailAddresses, reportPath, worksheetName, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportChangingSlicersAsStaticExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections) {
            return base.Channel.RenderReportChangingSlicersAsStaticExcel(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, slicerGuids, slicerSelections);
        }
        
        public byte[] RenderReportChangingSlicersAsStaticExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections) {
            return base.Channel.RenderReportChangingSlicersAsStaticExcel2(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, slicerGuids, slicerSelections);
        }
        
        public byte[] RenderOpenReportAsLiveExcel(out string reportName, out string reportExtension, System.Guid tabId, string sheet) {
            return base.Channel.RenderOpenReportAsLiveExcel(out reportName, out reportExtension, tabId, sheet);
        }
        
        public byte[] RenderReportAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsLiveExcel(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsLiveExcel2(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportChangingSlicersAsLiveExcel(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections) {
            return base.Channel.RenderReportChangingSlicersAsLiveExcel(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, slicerGuids, slicerSelections);
        }
        
        public byte[] RenderReportChangingSlicersAsLiveExcel2(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections) {
            return base.Channel.RenderReportChangingSlicersAsLiveExcel2(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, slicerGuids, slicerSelections);
        }
        
        public byte[] RenderReportAsStaticExcelForScheduler(out string reportName, out string reportExtension, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, bool convertFormulasToValues) {
            return base.Channel.RenderReportAsStaticExcelForScheduler(out reportName, out reportExtension, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, convertFormulasToValues);
        }
        
        public byte[] RenderReportAsPdfForScheduler(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer) {
            return base.Channel.RenderReportAsPdfForScheduler(out reportName, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, userid, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, pdfRenderer);
        }
        
        public byte[] RenderReportAsPdfForScheduler2(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string areaToRender, string locale, string[] roleNames, string userid, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, int pdfRenderer) {
            return base.Channel.RenderReportAsPdfForScheduler2(out reportName, out emailAddresses, reportPath, areaToRenderType, areaToRender, locale, roleNames, userid, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, pdfRenderer);
        }
        
        public System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, string[] inputParameterValues) {
            return base.Channel.RunReportReturningWebParameters(reportPath, locale, roleNames, inputParameterNames, inputParameterValues);
        }
        
        public System.Collections.Generic.Dictionary<string, object[]> RunReportReturningWebParameters2(string reportPath, string locale, string[] roleNames, string[] inputParameterNames, object[][] inputParameterValues) {
            return base.Channel.RunReportReturningWebParameters2(reportPath, locale, roleNames, inputParameterNames, inputParameterValues);
        }
        
        public System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues(string reportPath, string locale, string[] roleNames, string[] parameterNames, string[] parameterValues, string[] rangesToReturn) {
            return base.Channel.RunReportReturningRangeValues(reportPath, locale, roleNames, parameterNames, parameterValues, rangesToReturn);
        }
        
        public System.Collections.Generic.Dictionary<string, object[]> RunReportReturningRangeValues2(string reportPath, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string[] rangesToReturn) {
            return base.Channel.RunReportReturningRangeValues2(reportPath, locale, roleNames, parameterNames, parameterValues, rangesToReturn);
        }
        
        public byte[] RenderReportAsImage(System.Guid tabId, string sheet, string range, string imageFormat) {
            return base.Channel.RenderReportAsImage(tabId, sheet, range, imageFormat);
        }
        
        public byte[] RenderReportAsImage2(out string reportName, out string[] emailAddresses, string reportPath, string sheet, string range, string imageFormat, string locale, string[] roleNames, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName, System.Guid[] slicerGuids, string[][] slicerSelections) {
            return base.Channel.RenderReportAsImage2(out reportName, out emailAddresses, reportPath, sheet, range, imageFormat, locale, roleNames, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName, slicerGuids, slicerSelections);
        }
        
        public byte[] RenderReportAsPowerPoint(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsPowerPoint(out reportName, out emailAddresses, reportPath, areaToRenderType, locale, roleNames, userID, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsPowerPoint2(out string reportName, out string[] emailAddresses, string reportPath, string locale, string[] roleNames, string userID, string[] parameterNames, object[][] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsPowerPoint2(out reportName, out emailAddresses, reportPath, locale, roleNames, userID, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public byte[] RenderReportAsEmbededImage(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportAsEmbededImage(out reportName, out emailAddresses, reportPath, areaToRenderType, locale, roleNames, userID, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
        
        public bool RenderReportToFileshare(out string reportName, out string[] emailAddresses, string reportPath, int areaToRenderType, string format, string locale, string[] roleNames, string userID, string[] parameterNames, string[] parameterValues, string mustBeTrueParamName, string emailAddressesParamName) {
            return base.Channel.RenderReportToFileshare(out reportName, out emailAddresses, reportPath, areaToRenderType, format, locale, roleNames, userID, parameterNames, parameterValues, mustBeTrueParamName, emailAddressesParamName);
        }
    }
}
