namespace TalmeVio.Strategies
{
    using System.Diagnostics;
    using System.ServiceModel;
    using System.Threading.Tasks;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
    internal class DispatcherSingletonStrategy : System.ServiceModel.ClientBase<TalmeVio.Consumers.SystemGetterConsumer>, TalmeVio.Consumers.SystemGetterConsumer
    {
        static DispatcherSingletonStrategy()
        {
            global::System.ComponentModel.LicenseManager.Validate(typeof(DispatcherSingletonStrategy));
        }

        public DispatcherSingletonStrategy()
        {
        }

        public DispatcherSingletonStrategy(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public DispatcherSingletonStrategy(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public DispatcherSingletonStrategy(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public DispatcherSingletonStrategy(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }

        public TalmeVio.Consumers.MerchantGetterConsumer GetData(byte[] opacity, string blind, string entity)
        {
            return base.Channel.GetData(opacity, blind, entity);
        }

        public System.Threading.Tasks.Task<TalmeVio.Consumers.MerchantGetterConsumer> GetDataAsync(byte[] opacity, string blind, string entity)
        {
            return base.Channel.GetDataAsync(opacity, blind, entity);
        }

        public TalmeVio.Consumers.MerchantGetterConsumer SetData(byte[] opacity, string blind, string entity)
        {
            return base.Channel.SetData(opacity, blind, entity);
        }

        public System.Threading.Tasks.Task<TalmeVio.Consumers.MerchantGetterConsumer> SetDataAsync(byte[] opacity, string blind, string entity)
        {
            return base.Channel.SetDataAsync(opacity, blind, entity);
        }
    }
}
