using System;
using System.ServiceModel;
using TalmeVio.Web.Licensing;

namespace TalmeVio.Web.Licensing.WebLicenseService
{
	[System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
	[ServiceContract(ConfigurationName = "WebLicenseService.IWebService")]
	public interface IWebService
	{
		[OperationContract(Action = "http://tempuri.org/IWebService/GetData", ReplyAction = "http://tempuri.org/IWebService/GetDataResponse")]
		LicenseResult GetData(byte[] data, string value, string value2);
		[OperationContract(Action = "http://tempuri.org/IWebService/GetData", ReplyAction = "http://tempuri.org/IWebService/GetDataResponse")]
		System.Threading.Tasks.Task<LicenseResult> GetDataAsync(byte[] data, string value, string value2);
		[OperationContract(Action = "http://tempuri.org/IWebService/GetDataV2", ReplyAction = "http://tempuri.org/IWebService/GetDataV2Response")]
		LicenseResult GetDataV2(byte[] data, string value, string value2);
		[OperationContract(Action = "http://tempuri.org/IWebService/GetDataV2", ReplyAction = "http://tempuri.org/IWebService/GetDataV2Response")]
		System.Threading.Tasks.Task<LicenseResult> GetDataV2Async(byte[] data, string value, string value2);
		[OperationContract(Action = "http://tempuri.org/IWebService/GetDataV3", ReplyAction = "http://tempuri.org/IWebService/GetDataV3Response")]
		LicenseResult GetDataV3(byte[] data, string value);
		[OperationContract(Action = "http://tempuri.org/IWebService/GetDataV3", ReplyAction = "http://tempuri.org/IWebService/GetDataV3Response")]
		System.Threading.Tasks.Task<LicenseResult> GetDataV3Async(byte[] data, string value);
	}
}
