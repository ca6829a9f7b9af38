namespace TalmeVio.Excel.Licensing.Models {
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using TalmeVio.Excel.Licensing.Licensing;
    using System;
    using System.ServiceModel;
    
    
    [ServiceContractAttribute(ConfigurationName="EvalService.IEvalService")]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal interface PolicyItemModel {
        [OperationContractAttribute(Action="http://tempuri.org/IEvalService/GetData", ReplyAction="http://tempuri.org/IEvalService/GetDataResponse")]
        RegThreadLicense GetData(byte[] data, string value, string value2);
        
        [OperationContractAttribute(Action="http://tempuri.org/IEvalService/GetData", ReplyAction="http://tempuri.org/IEvalService/GetDataResponse")]
        System.Threading.Tasks.Task<RegThreadLicense> GetDataAsync(byte[] data, string value, string value2);
    }
}
