namespace TalmeVio.Consumers {
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using System;
    using System.ServiceModel;


    [ServiceContractAttribute(ConfigurationName="ExcelLicenseService.IExcelService")]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface SystemGetterConsumer {
        
        [OperationContractAttribute(Action="http://tempuri.org/IExcelService/GetData", ReplyAction="http://tempuri.org/IExcelService/GetDataResponse")]
        MerchantGetterConsumer GetData(byte[] data, string value, string value2);
        
        [OperationContractAttribute(Action="http://tempuri.org/IExcelService/GetData", ReplyAction="http://tempuri.org/IExcelService/GetDataResponse")]
        System.Threading.Tasks.Task<MerchantGetterConsumer> GetDataAsync(byte[] data, string value, string value2);

		[OperationContractAttribute(Action = "http://tempuri.org/IExcelService/SetData", ReplyAction = "http://tempuri.org/IExcelService/SetDataResponse")]
		MerchantGetterConsumer SetData (byte[] data, string value, string value2);

		[OperationContractAttribute(Action = "http://tempuri.org/IExcelService/SetData", ReplyAction = "http://tempuri.org/IExcelService/SetDataResponse")]
		System.Threading.Tasks.Task<MerchantGetterConsumer> SetDataAsync (byte[] data, string value, string value2);
	}
}
