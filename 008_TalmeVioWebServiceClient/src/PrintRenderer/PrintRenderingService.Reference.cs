namespace TalmeVio.WebServiceClient.PrintRenderer {
    using System;
    
    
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
