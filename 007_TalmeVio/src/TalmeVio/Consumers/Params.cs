namespace TalmeVio.Consumers
{
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using TalmeVio.Excel.Licensing.Models;
    using TalmeVio.Excel.Licensing.Licensing;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
    internal class Params : System.ServiceModel.ClientBase<PolicyItemModel>, PolicyItemModel
    {
        static Params()
        {
            global::System.ComponentModel.LicenseManager.Validate(typeof(Params));
        }

        public Params()
        {
        }

        public Params(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public Params(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public Params(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public Params(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public RegThreadLicense GetData(byte[] opacity, string blind, string entity)
        {
            return base.Channel.GetData(opacity, blind, entity);
        }

        public System.Threading.Tasks.Task<RegThreadLicense> GetDataAsync(byte[] opacity, string blind, string entity)
        {
            return base.Channel.GetDataAsync(opacity, blind, entity);
        }
    }
}
