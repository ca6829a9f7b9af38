namespace TalmeVio.WebServiceClient.TalmeVioMapping {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class MapServerClient : System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>, TalmeVioMapping.IMapServer {
        
        private System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.BeginOperationDelegate onBeginGetPlaceNameSetsDelegate;
        
        private System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.EndOperationDelegate onEndGetPlaceNameSetsDelegate;
        
        private System.Threading.SendOrPostCallback onGetPlaceNameSetsCompletedDelegate;
        
        public MapServerClient() {
        }
        
        public MapServerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public MapServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MapServerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MapServerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public event System.EventHandler<GetPlaceNameSetsCompletedEventArgs> GetPlaceNameSetsCompleted;
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetPlaceNameSets(string CompanyName, string CultureName, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetPlaceNameSets(CompanyName, CultureName, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public PlaceNameSetFolder EndGetPlaceNameSets(System.IAsyncResult result) {
            return base.Channel.EndGetPlaceNameSets(result);
        }
        
        private System.IAsyncResult OnBeginGetPlaceNameSets(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string CompanyName = ((string)(inValues[0]));
            string CultureName = ((string)(inValues[1]));
            return ((TalmeVioMapping.IMapServer)(this)).BeginGetPlaceNameSets(CompanyName, CultureName, callback, asyncState);
        }
        
        private object[] OnEndGetPlaceNameSets(System.IAsyncResult result) {
            PlaceNameSetFolder retVal = ((TalmeVioMapping.IMapServer)(this)).EndGetPlaceNameSets(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetPlaceNameSetsCompleted(object state) {
            if ((this.GetPlaceNameSetsCompleted != null)) {
                System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.InvokeAsyncCompletedEventArgs)(state));
                this.GetPlaceNameSetsCompleted(this, new GetPlaceNameSetsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public PlaceNameSetFolder GetPlaceNameSets(string CompanyName, string CultureName) {
            return base.Channel.GetPlaceNameSets(CompanyName, CultureName);
        }
        
        public void GetPlaceNameSetsAsync(string CompanyName, string CultureName) {
            this.GetPlaceNameSetsAsync(CompanyName, CultureName, null);
        }
        
        public void GetPlaceNameSetsAsync(string CompanyName, string CultureName, object userState) {
            if ((this.onBeginGetPlaceNameSetsDelegate == null)) {
                this.onBeginGetPlaceNameSetsDelegate = new System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.BeginOperationDelegate(this.OnBeginGetPlaceNameSets);
            }
            if ((this.onEndGetPlaceNameSetsDelegate == null)) {
                this.onEndGetPlaceNameSetsDelegate = new System.ServiceModel.ClientBase<TalmeVioMapping.IMapServer>.EndOperationDelegate(this.OnEndGetPlaceNameSets);
            }
            if ((this.onGetPlaceNameSetsCompletedDelegate == null)) {
                this.onGetPlaceNameSetsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetPlaceNameSetsCompleted);
            }
            base.InvokeAsync(this.onBeginGetPlaceNameSetsDelegate, new object[] {
                        CompanyName,
                        CultureName}, this.onEndGetPlaceNameSetsDelegate, this.onGetPlaceNameSetsCompletedDelegate, userState);
        }
    }
}
