#pragma warning disable 1591

namespace TalmeVio.Data.ProxyClient.DataProxy {
    using ProxyInformation = TalmeVio.Data.Proxy.ProxyInformation;
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ProxyAccessorClient : System.ServiceModel.ClientBase<IProxyAccessor>, IProxyAccessor {
        
        private BeginOperationDelegate onBeginTestDelegate;
        
        private EndOperationDelegate onEndTestDelegate;
        
        private System.Threading.SendOrPostCallback onTestCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetProxyInfoDelegate;
        
        private EndOperationDelegate onEndGetProxyInfoDelegate;
        
        private System.Threading.SendOrPostCallback onGetProxyInfoCompletedDelegate;
        
        private BeginOperationDelegate onBeginCloseConnectionsDelegate;
        
        private EndOperationDelegate onEndCloseConnectionsDelegate;
        
        private System.Threading.SendOrPostCallback onCloseConnectionsCompletedDelegate;
        
        private BeginOperationDelegate onBeginCloseConnectionDelegate;
        
        private EndOperationDelegate onEndCloseConnectionDelegate;
        
        private System.Threading.SendOrPostCallback onCloseConnectionCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetServerVersionStringDelegate;
        
        private EndOperationDelegate onEndGetServerVersionStringDelegate;
        
        private System.Threading.SendOrPostCallback onGetServerVersionStringCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetProviderSupportsPropDelegate;
        
        private EndOperationDelegate onEndGetProviderSupportsPropDelegate;
        
        private System.Threading.SendOrPostCallback onGetProviderSupportsPropCompletedDelegate;
        
        private BeginOperationDelegate onBeginRetrieveOlapRowsetDelegate;
        
        private EndOperationDelegate onEndRetrieveOlapRowsetDelegate;
        
        private System.Threading.SendOrPostCallback onRetrieveOlapRowsetCompletedDelegate;
        
        private BeginOperationDelegate onBeginRetrieveOlapRowsetStringSchemaDelegate;
        
        private EndOperationDelegate onEndRetrieveOlapRowsetStringSchemaDelegate;
        
        private System.Threading.SendOrPostCallback onRetrieveOlapRowsetStringSchemaCompletedDelegate;
        
        private BeginOperationDelegate onBeginRetrieveOlapRowDelegate;
        
        private EndOperationDelegate onEndRetrieveOlapRowDelegate;
        
        private System.Threading.SendOrPostCallback onRetrieveOlapRowCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteQueryReaderDelegate;
        
        private EndOperationDelegate onEndExecuteQueryReaderDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteQueryReaderCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteQueryCellsetDelegate;
        
        private EndOperationDelegate onEndExecuteQueryCellsetDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteQueryCellsetCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteQueryRowsetDelegate;
        
        private EndOperationDelegate onEndExecuteQueryRowsetDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteQueryRowsetCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteQueryRowsetReaderDelegate;
        
        private EndOperationDelegate onEndExecuteQueryRowsetReaderDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteQueryRowsetReaderCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteNonQueryDelegate;
        
        private EndOperationDelegate onEndExecuteNonQueryDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteNonQueryCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetMemberChildrenDelegate;
        
        private EndOperationDelegate onEndGetMemberChildrenDelegate;
        
        private System.Threading.SendOrPostCallback onGetMemberChildrenCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetMemberChildrenFromRangeDelegate;
        
        private EndOperationDelegate onEndGetMemberChildrenFromRangeDelegate;
        
        private System.Threading.SendOrPostCallback onGetMemberChildrenFromRangeCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetLevelMembersDelegate;
        
        private EndOperationDelegate onEndGetLevelMembersDelegate;
        
        private System.Threading.SendOrPostCallback onGetLevelMembersCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetLevelMembersFromRangeDelegate;
        
        private EndOperationDelegate onEndGetLevelMembersFromRangeDelegate;
        
        private System.Threading.SendOrPostCallback onGetLevelMembersFromRangeCompletedDelegate;
        
        private BeginOperationDelegate onBeginGetLevelMembersFromHierarchyAndLevelNumberDelegate;
        
        private EndOperationDelegate onEndGetLevelMembersFromHierarchyAndLevelNumberDelegate;
        
        private System.Threading.SendOrPostCallback onGetLevelMembersFromHierarchyAndLevelNumberCompletedDelegate;
        
        private BeginOperationDelegate onBeginExecuteWritebackDelegate;
        
        private EndOperationDelegate onEndExecuteWritebackDelegate;
        
        private System.Threading.SendOrPostCallback onExecuteWritebackCompletedDelegate;
        
        public ProxyAccessorClient() {
        }
        
        public ProxyAccessorClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ProxyAccessorClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProxyAccessorClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ProxyAccessorClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public event System.EventHandler<TestCompletedEventArgs> TestCompleted;
        
        public event System.EventHandler<GetProxyInfoCompletedEventArgs> GetProxyInfoCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseConnectionsCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseConnectionCompleted;
        
        public event System.EventHandler<GetServerVersionStringCompletedEventArgs> GetServerVersionStringCompleted;
        
        public event System.EventHandler<GetProviderSupportsPropCompletedEventArgs> GetProviderSupportsPropCompleted;
        
        public event System.EventHandler<RetrieveOlapRowsetCompletedEventArgs> RetrieveOlapRowsetCompleted;
        
        public event System.EventHandler<RetrieveOlapRowsetStringSchemaCompletedEventArgs> RetrieveOlapRowsetStringSchemaCompleted;
        
        public event System.EventHandler<RetrieveOlapRowCompletedEventArgs> RetrieveOlapRowCompleted;
        
        public event System.EventHandler<ExecuteQueryReaderCompletedEventArgs> ExecuteQueryReaderCompleted;
        
        public event System.EventHandler<ExecuteQueryCellsetCompletedEventArgs> ExecuteQueryCellsetCompleted;
        
        public event System.EventHandler<ExecuteQueryRowsetCompletedEventArgs> ExecuteQueryRowsetCompleted;
        
        public event System.EventHandler<ExecuteQueryRowsetReaderCompletedEventArgs> ExecuteQueryRowsetReaderCompleted;
        
        public event System.EventHandler<ExecuteNonQueryCompletedEventArgs> ExecuteNonQueryCompleted;
        
        public event System.EventHandler<GetMemberChildrenCompletedEventArgs> GetMemberChildrenCompleted;
        
        public event System.EventHandler<GetMemberChildrenFromRangeCompletedEventArgs> GetMemberChildrenFromRangeCompleted;
        
        public event System.EventHandler<GetLevelMembersCompletedEventArgs> GetLevelMembersCompleted;
        
        public event System.EventHandler<GetLevelMembersFromRangeCompletedEventArgs> GetLevelMembersFromRangeCompleted;
        
        public event System.EventHandler<GetLevelMembersFromHierarchyAndLevelNumberCompletedEventArgs> GetLevelMembersFromHierarchyAndLevelNumberCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> ExecuteWritebackCompleted;
        
        public bool Test() {
            return base.Channel.Test();
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginTest(System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginTest(callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndTest(System.IAsyncResult result) {
            return base.Channel.EndTest(result);
        }
        
        private System.IAsyncResult OnBeginTest(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginTest(callback, asyncState);
        }
        
        private object[] OnEndTest(System.IAsyncResult result) {
            bool retVal = this.EndTest(result);
            return new object[] {
                    retVal};
        }
        
        private void OnTestCompleted(object state) {
            if ((this.TestCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.TestCompleted(this, new TestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void TestAsync() {
            this.TestAsync(null);
        }
        
        public void TestAsync(object userState) {
            if ((this.onBeginTestDelegate == null)) {
                this.onBeginTestDelegate = new BeginOperationDelegate(this.OnBeginTest);
            }
            if ((this.onEndTestDelegate == null)) {
                this.onEndTestDelegate = new EndOperationDelegate(this.OnEndTest);
            }
            if ((this.onTestCompletedDelegate == null)) {
                this.onTestCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnTestCompleted);
            }
            base.InvokeAsync(this.onBeginTestDelegate, null, this.onEndTestDelegate, this.onTestCompletedDelegate, userState);
        }
        
        public ProxyInformation GetProxyInfo(Connection Conn) {
            return base.Channel.GetProxyInfo(Conn);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetProxyInfo(Connection Conn, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetProxyInfo(Conn, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public ProxyInformation EndGetProxyInfo(System.IAsyncResult result) {
            return base.Channel.EndGetProxyInfo(result);
        }
        
        private System.IAsyncResult OnBeginGetProxyInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            return this.BeginGetProxyInfo(Conn, callback, asyncState);
        }
        
        private object[] OnEndGetProxyInfo(System.IAsyncResult result) {
            ProxyInformation retVal = this.EndGetProxyInfo(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetProxyInfoCompleted(object state) {
            if ((this.GetProxyInfoCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetProxyInfoCompleted(this, new GetProxyInfoCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetProxyInfoAsync(Connection Conn) {
            this.GetProxyInfoAsync(Conn, null);
        }
        
        public void GetProxyInfoAsync(Connection Conn, object userState) {
            if ((this.onBeginGetProxyInfoDelegate == null)) {
                this.onBeginGetProxyInfoDelegate = new BeginOperationDelegate(this.OnBeginGetProxyInfo);
            }
            if ((this.onEndGetProxyInfoDelegate == null)) {
                this.onEndGetProxyInfoDelegate = new EndOperationDelegate(this.OnEndGetProxyInfo);
            }
            if ((this.onGetProxyInfoCompletedDelegate == null)) {
                this.onGetProxyInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetProxyInfoCompleted);
            }
            base.InvokeAsync(this.onBeginGetProxyInfoDelegate, new object[] {
                        Conn}, this.onEndGetProxyInfoDelegate, this.onGetProxyInfoCompletedDelegate, userState);
        }
        
        public void CloseConnections(bool keepServerSessions, bool keepClientSessions) {
            base.Channel.CloseConnections(keepServerSessions, keepClientSessions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginCloseConnections(bool keepServerSessions, bool keepClientSessions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCloseConnections(keepServerSessions, keepClientSessions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndCloseConnections(System.IAsyncResult result) {
            base.Channel.EndCloseConnections(result);
        }
        
        private System.IAsyncResult OnBeginCloseConnections(object[] inValues, System.AsyncCallback callback, object asyncState) {
            bool keepServerSessions = ((bool)(inValues[0]));
            bool keepClientSessions = ((bool)(inValues[1]));
            return this.BeginCloseConnections(keepServerSessions, keepClientSessions, callback, asyncState);
        }
        
        private object[] OnEndCloseConnections(System.IAsyncResult result) {
            this.EndCloseConnections(result);
            return null;
        }

        private void OnCloseConnectionsCompleted(object state) {
            if ((this.CloseConnectionsCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CloseConnectionsCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CloseConnectionsAsync(bool keepServerSessions, bool keepClientSessions) {
            this.CloseConnectionsAsync(keepServerSessions, keepClientSessions, null);
        }
        
        public void CloseConnectionsAsync(bool keepServerSessions, bool keepClientSessions, object userState) {
            if ((this.onBeginCloseConnectionsDelegate == null)) {
                this.onBeginCloseConnectionsDelegate = new BeginOperationDelegate(this.OnBeginCloseConnections);
            }
            if ((this.onEndCloseConnectionsDelegate == null)) {
                this.onEndCloseConnectionsDelegate = new EndOperationDelegate(this.OnEndCloseConnections);
            }
            if ((this.onCloseConnectionsCompletedDelegate == null)) {
                this.onCloseConnectionsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseConnectionsCompleted);
            }
            base.InvokeAsync(this.onBeginCloseConnectionsDelegate, new object[] {
                        keepServerSessions,
                        keepClientSessions}, this.onEndCloseConnectionsDelegate, this.onCloseConnectionsCompletedDelegate, userState);
        }
        
        public void CloseConnection(Connection Conn, bool keepSessions) {
            base.Channel.CloseConnection(Conn, keepSessions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginCloseConnection(Connection Conn, bool keepSessions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCloseConnection(Conn, keepSessions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndCloseConnection(System.IAsyncResult result) {
            base.Channel.EndCloseConnection(result);
        }
        
        private System.IAsyncResult OnBeginCloseConnection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            bool keepSessions = ((bool)(inValues[1]));
            return this.BeginCloseConnection(Conn, keepSessions, callback, asyncState);
        }
        
        private object[] OnEndCloseConnection(System.IAsyncResult result) {
            this.EndCloseConnection(result);
            return null;
        }
        
        private void OnCloseConnectionCompleted(object state) {
            if ((this.CloseConnectionCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CloseConnectionCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CloseConnectionAsync(Connection Conn, bool keepSessions) {
            this.CloseConnectionAsync(Conn, keepSessions, null);
        }
        
        public void CloseConnectionAsync(Connection Conn, bool keepSessions, object userState) {
            if ((this.onBeginCloseConnectionDelegate == null)) {
                this.onBeginCloseConnectionDelegate = new BeginOperationDelegate(this.OnBeginCloseConnection);
            }
            if ((this.onEndCloseConnectionDelegate == null)) {
                this.onEndCloseConnectionDelegate = new EndOperationDelegate(this.OnEndCloseConnection);
            }
            if ((this.onCloseConnectionCompletedDelegate == null)) {
                this.onCloseConnectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseConnectionCompleted);
            }
            base.InvokeAsync(this.onBeginCloseConnectionDelegate, new object[] {
                        Conn,
                        keepSessions}, this.onEndCloseConnectionDelegate, this.onCloseConnectionCompletedDelegate, userState);
        }
        
        public string GetServerVersionString(Connection Conn) {
            return base.Channel.GetServerVersionString(Conn);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetServerVersionString(Connection Conn, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetServerVersionString(Conn, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public string EndGetServerVersionString(System.IAsyncResult result) {
            return base.Channel.EndGetServerVersionString(result);
        }
        
        private System.IAsyncResult OnBeginGetServerVersionString(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            return this.BeginGetServerVersionString(Conn, callback, asyncState);
        }
        
        private object[] OnEndGetServerVersionString(System.IAsyncResult result) {
            string retVal = this.EndGetServerVersionString(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetServerVersionStringCompleted(object state) {
            if ((this.GetServerVersionStringCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetServerVersionStringCompleted(this, new GetServerVersionStringCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetServerVersionStringAsync(Connection Conn) {
            this.GetServerVersionStringAsync(Conn, null);
        }
        
        public void GetServerVersionStringAsync(Connection Conn, object userState) {
            if ((this.onBeginGetServerVersionStringDelegate == null)) {
                this.onBeginGetServerVersionStringDelegate = new BeginOperationDelegate(this.OnBeginGetServerVersionString);
            }
            if ((this.onEndGetServerVersionStringDelegate == null)) {
                this.onEndGetServerVersionStringDelegate = new EndOperationDelegate(this.OnEndGetServerVersionString);
            }
            if ((this.onGetServerVersionStringCompletedDelegate == null)) {
                this.onGetServerVersionStringCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetServerVersionStringCompleted);
            }
            base.InvokeAsync(this.onBeginGetServerVersionStringDelegate, new object[] {
                        Conn}, this.onEndGetServerVersionStringDelegate, this.onGetServerVersionStringCompletedDelegate, userState);
        }
        
        public bool GetProviderSupportsProp(Connection Conn, string Prop) {
            return base.Channel.GetProviderSupportsProp(Conn, Prop);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetProviderSupportsProp(Connection Conn, string Prop, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetProviderSupportsProp(Conn, Prop, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public bool EndGetProviderSupportsProp(System.IAsyncResult result) {
            return base.Channel.EndGetProviderSupportsProp(result);
        }
        
        private System.IAsyncResult OnBeginGetProviderSupportsProp(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Prop = ((string)(inValues[1]));
            return this.BeginGetProviderSupportsProp(Conn, Prop, callback, asyncState);
        }
        
        private object[] OnEndGetProviderSupportsProp(System.IAsyncResult result) {
            bool retVal = this.EndGetProviderSupportsProp(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetProviderSupportsPropCompleted(object state) {
            if ((this.GetProviderSupportsPropCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetProviderSupportsPropCompleted(this, new GetProviderSupportsPropCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetProviderSupportsPropAsync(Connection Conn, string Prop) {
            this.GetProviderSupportsPropAsync(Conn, Prop, null);
        }
        
        public void GetProviderSupportsPropAsync(Connection Conn, string Prop, object userState) {
            if ((this.onBeginGetProviderSupportsPropDelegate == null)) {
                this.onBeginGetProviderSupportsPropDelegate = new BeginOperationDelegate(this.OnBeginGetProviderSupportsProp);
            }
            if ((this.onEndGetProviderSupportsPropDelegate == null)) {
                this.onEndGetProviderSupportsPropDelegate = new EndOperationDelegate(this.OnEndGetProviderSupportsProp);
            }
            if ((this.onGetProviderSupportsPropCompletedDelegate == null)) {
                this.onGetProviderSupportsPropCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetProviderSupportsPropCompleted);
            }
            base.InvokeAsync(this.onBeginGetProviderSupportsPropDelegate, new object[] {
                        Conn,
                        Prop}, this.onEndGetProviderSupportsPropDelegate, this.onGetProviderSupportsPropCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> RetrieveOlapRowset(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions) {
            return base.Channel.RetrieveOlapRowset(Conn, Schema, Restrictions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginRetrieveOlapRowset(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRetrieveOlapRowset(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndRetrieveOlapRowset(System.IAsyncResult result) {
            return base.Channel.EndRetrieveOlapRowset(result);
        }
        
        private System.IAsyncResult OnBeginRetrieveOlapRowset(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            System.Guid Schema = ((System.Guid)(inValues[1]));
            System.Collections.Generic.List<object> Restrictions = ((System.Collections.Generic.List<object>)(inValues[2]));
            return this.BeginRetrieveOlapRowset(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        private object[] OnEndRetrieveOlapRowset(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndRetrieveOlapRowset(result);
            return new object[] {
                    retVal};
        }
        
        private void OnRetrieveOlapRowsetCompleted(object state) {
            if ((this.RetrieveOlapRowsetCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.RetrieveOlapRowsetCompleted(this, new RetrieveOlapRowsetCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void RetrieveOlapRowsetAsync(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions) {
            this.RetrieveOlapRowsetAsync(Conn, Schema, Restrictions, null);
        }
        
        public void RetrieveOlapRowsetAsync(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions, object userState) {
            if ((this.onBeginRetrieveOlapRowsetDelegate == null)) {
                this.onBeginRetrieveOlapRowsetDelegate = new BeginOperationDelegate(this.OnBeginRetrieveOlapRowset);
            }
            if ((this.onEndRetrieveOlapRowsetDelegate == null)) {
                this.onEndRetrieveOlapRowsetDelegate = new EndOperationDelegate(this.OnEndRetrieveOlapRowset);
            }
            if ((this.onRetrieveOlapRowsetCompletedDelegate == null)) {
                this.onRetrieveOlapRowsetCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRetrieveOlapRowsetCompleted);
            }
            base.InvokeAsync(this.onBeginRetrieveOlapRowsetDelegate, new object[] {
                        Conn,
                        Schema,
                        Restrictions}, this.onEndRetrieveOlapRowsetDelegate, this.onRetrieveOlapRowsetCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> RetrieveOlapRowsetStringSchema(Connection Conn, string Schema, System.Collections.Generic.List<System.Tuple<string, object>> Restrictions) {
            return base.Channel.RetrieveOlapRowsetStringSchema(Conn, Schema, Restrictions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginRetrieveOlapRowsetStringSchema(Connection Conn, string Schema, System.Collections.Generic.List<System.Tuple<string, object>> Restrictions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRetrieveOlapRowsetStringSchema(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndRetrieveOlapRowsetStringSchema(System.IAsyncResult result) {
            return base.Channel.EndRetrieveOlapRowsetStringSchema(result);
        }
        
        private System.IAsyncResult OnBeginRetrieveOlapRowsetStringSchema(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Schema = ((string)(inValues[1]));
            System.Collections.Generic.List<System.Tuple<string, object>> Restrictions = ((System.Collections.Generic.List<System.Tuple<string, object>>)(inValues[2]));
            return this.BeginRetrieveOlapRowsetStringSchema(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        private object[] OnEndRetrieveOlapRowsetStringSchema(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndRetrieveOlapRowsetStringSchema(result);
            return new object[] {
                    retVal};
        }
        
        private void OnRetrieveOlapRowsetStringSchemaCompleted(object state) {
            if ((this.RetrieveOlapRowsetStringSchemaCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.RetrieveOlapRowsetStringSchemaCompleted(this, new RetrieveOlapRowsetStringSchemaCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void RetrieveOlapRowsetStringSchemaAsync(Connection Conn, string Schema, System.Collections.Generic.List<System.Tuple<string, object>> Restrictions) {
            this.RetrieveOlapRowsetStringSchemaAsync(Conn, Schema, Restrictions, null);
        }
        
        public void RetrieveOlapRowsetStringSchemaAsync(Connection Conn, string Schema, System.Collections.Generic.List<System.Tuple<string, object>> Restrictions, object userState) {
            if ((this.onBeginRetrieveOlapRowsetStringSchemaDelegate == null)) {
                this.onBeginRetrieveOlapRowsetStringSchemaDelegate = new BeginOperationDelegate(this.OnBeginRetrieveOlapRowsetStringSchema);
            }
            if ((this.onEndRetrieveOlapRowsetStringSchemaDelegate == null)) {
                this.onEndRetrieveOlapRowsetStringSchemaDelegate = new EndOperationDelegate(this.OnEndRetrieveOlapRowsetStringSchema);
            }
            if ((this.onRetrieveOlapRowsetStringSchemaCompletedDelegate == null)) {
                this.onRetrieveOlapRowsetStringSchemaCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRetrieveOlapRowsetStringSchemaCompleted);
            }
            base.InvokeAsync(this.onBeginRetrieveOlapRowsetStringSchemaDelegate, new object[] {
                        Conn,
                        Schema,
                        Restrictions}, this.onEndRetrieveOlapRowsetStringSchemaDelegate, this.onRetrieveOlapRowsetStringSchemaCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.Dictionary<string, string> RetrieveOlapRow(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions) {
            return base.Channel.RetrieveOlapRow(Conn, Schema, Restrictions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginRetrieveOlapRow(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRetrieveOlapRow(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.Dictionary<string, string> EndRetrieveOlapRow(System.IAsyncResult result) {
            return base.Channel.EndRetrieveOlapRow(result);
        }
        
        private System.IAsyncResult OnBeginRetrieveOlapRow(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            System.Guid Schema = ((System.Guid)(inValues[1]));
            System.Collections.Generic.List<object> Restrictions = ((System.Collections.Generic.List<object>)(inValues[2]));
            return this.BeginRetrieveOlapRow(Conn, Schema, Restrictions, callback, asyncState);
        }
        
        private object[] OnEndRetrieveOlapRow(System.IAsyncResult result) {
            System.Collections.Generic.Dictionary<string, string> retVal = this.EndRetrieveOlapRow(result);
            return new object[] {
                    retVal};
        }
        
        private void OnRetrieveOlapRowCompleted(object state) {
            if ((this.RetrieveOlapRowCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.RetrieveOlapRowCompleted(this, new RetrieveOlapRowCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void RetrieveOlapRowAsync(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions) {
            this.RetrieveOlapRowAsync(Conn, Schema, Restrictions, null);
        }
        
        public void RetrieveOlapRowAsync(Connection Conn, System.Guid Schema, System.Collections.Generic.List<object> Restrictions, object userState) {
            if ((this.onBeginRetrieveOlapRowDelegate == null)) {
                this.onBeginRetrieveOlapRowDelegate = new BeginOperationDelegate(this.OnBeginRetrieveOlapRow);
            }
            if ((this.onEndRetrieveOlapRowDelegate == null)) {
                this.onEndRetrieveOlapRowDelegate = new EndOperationDelegate(this.OnEndRetrieveOlapRow);
            }
            if ((this.onRetrieveOlapRowCompletedDelegate == null)) {
                this.onRetrieveOlapRowCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRetrieveOlapRowCompleted);
            }
            base.InvokeAsync(this.onBeginRetrieveOlapRowDelegate, new object[] {
                        Conn,
                        Schema,
                        Restrictions}, this.onEndRetrieveOlapRowDelegate, this.onRetrieveOlapRowCompletedDelegate, userState);
        }
        
        public System.IO.Stream ExecuteQueryReader(Connection Conn, string Mdx) {
            return base.Channel.ExecuteQueryReader(Conn, Mdx);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteQueryReader(Connection Conn, string Mdx, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteQueryReader(Conn, Mdx, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IO.Stream EndExecuteQueryReader(System.IAsyncResult result) {
            return base.Channel.EndExecuteQueryReader(result);
        }
        
        private System.IAsyncResult OnBeginExecuteQueryReader(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Mdx = ((string)(inValues[1]));
            return this.BeginExecuteQueryReader(Conn, Mdx, callback, asyncState);
        }
        
        private object[] OnEndExecuteQueryReader(System.IAsyncResult result) {
            System.IO.Stream retVal = this.EndExecuteQueryReader(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteQueryReaderCompleted(object state) {
            if ((this.ExecuteQueryReaderCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteQueryReaderCompleted(this, new ExecuteQueryReaderCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteQueryReaderAsync(Connection Conn, string Mdx) {
            this.ExecuteQueryReaderAsync(Conn, Mdx, null);
        }
        
        public void ExecuteQueryReaderAsync(Connection Conn, string Mdx, object userState) {
            if ((this.onBeginExecuteQueryReaderDelegate == null)) {
                this.onBeginExecuteQueryReaderDelegate = new BeginOperationDelegate(this.OnBeginExecuteQueryReader);
            }
            if ((this.onEndExecuteQueryReaderDelegate == null)) {
                this.onEndExecuteQueryReaderDelegate = new EndOperationDelegate(this.OnEndExecuteQueryReader);
            }
            if ((this.onExecuteQueryReaderCompletedDelegate == null)) {
                this.onExecuteQueryReaderCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteQueryReaderCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteQueryReaderDelegate, new object[] {
                        Conn,
                        Mdx}, this.onEndExecuteQueryReaderDelegate, this.onExecuteQueryReaderCompletedDelegate, userState);
        }
        
        public TalmeVio.Data.Access.CellsetWcf ExecuteQueryCellset(Connection Conn, string Mdx) {
            return base.Channel.ExecuteQueryCellset(Conn, Mdx);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteQueryCellset(Connection Conn, string Mdx, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteQueryCellset(Conn, Mdx, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public TalmeVio.Data.Access.CellsetWcf EndExecuteQueryCellset(System.IAsyncResult result) {
            return base.Channel.EndExecuteQueryCellset(result);
        }
        
        private System.IAsyncResult OnBeginExecuteQueryCellset(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Mdx = ((string)(inValues[1]));
            return this.BeginExecuteQueryCellset(Conn, Mdx, callback, asyncState);
        }
        
        private object[] OnEndExecuteQueryCellset(System.IAsyncResult result) {
            TalmeVio.Data.Access.CellsetWcf retVal = this.EndExecuteQueryCellset(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteQueryCellsetCompleted(object state) {
            if ((this.ExecuteQueryCellsetCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteQueryCellsetCompleted(this, new ExecuteQueryCellsetCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteQueryCellsetAsync(Connection Conn, string Mdx) {
            this.ExecuteQueryCellsetAsync(Conn, Mdx, null);
        }
        
        public void ExecuteQueryCellsetAsync(Connection Conn, string Mdx, object userState) {
            if ((this.onBeginExecuteQueryCellsetDelegate == null)) {
                this.onBeginExecuteQueryCellsetDelegate = new BeginOperationDelegate(this.OnBeginExecuteQueryCellset);
            }
            if ((this.onEndExecuteQueryCellsetDelegate == null)) {
                this.onEndExecuteQueryCellsetDelegate = new EndOperationDelegate(this.OnEndExecuteQueryCellset);
            }
            if ((this.onExecuteQueryCellsetCompletedDelegate == null)) {
                this.onExecuteQueryCellsetCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteQueryCellsetCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteQueryCellsetDelegate, new object[] {
                        Conn,
                        Mdx}, this.onEndExecuteQueryCellsetDelegate, this.onExecuteQueryCellsetCompletedDelegate, userState);
        }
        
        public TalmeVio.Data.Access.RowsetWcf ExecuteQueryRowset(Connection Conn, string Mdx) {
            return base.Channel.ExecuteQueryRowset(Conn, Mdx);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteQueryRowset(Connection Conn, string Mdx, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteQueryRowset(Conn, Mdx, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public TalmeVio.Data.Access.RowsetWcf EndExecuteQueryRowset(System.IAsyncResult result) {
            return base.Channel.EndExecuteQueryRowset(result);
        }
        
        private System.IAsyncResult OnBeginExecuteQueryRowset(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Mdx = ((string)(inValues[1]));
            return this.BeginExecuteQueryRowset(Conn, Mdx, callback, asyncState);
        }
        
        private object[] OnEndExecuteQueryRowset(System.IAsyncResult result) {
            TalmeVio.Data.Access.RowsetWcf retVal = this.EndExecuteQueryRowset(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteQueryRowsetCompleted(object state) {
            if ((this.ExecuteQueryRowsetCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteQueryRowsetCompleted(this, new ExecuteQueryRowsetCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteQueryRowsetAsync(Connection Conn, string Mdx) {
            this.ExecuteQueryRowsetAsync(Conn, Mdx, null);
        }
        
        public void ExecuteQueryRowsetAsync(Connection Conn, string Mdx, object userState) {
            if ((this.onBeginExecuteQueryRowsetDelegate == null)) {
                this.onBeginExecuteQueryRowsetDelegate = new BeginOperationDelegate(this.OnBeginExecuteQueryRowset);
            }
            if ((this.onEndExecuteQueryRowsetDelegate == null)) {
                this.onEndExecuteQueryRowsetDelegate = new EndOperationDelegate(this.OnEndExecuteQueryRowset);
            }
            if ((this.onExecuteQueryRowsetCompletedDelegate == null)) {
                this.onExecuteQueryRowsetCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteQueryRowsetCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteQueryRowsetDelegate, new object[] {
                        Conn,
                        Mdx}, this.onEndExecuteQueryRowsetDelegate, this.onExecuteQueryRowsetCompletedDelegate, userState);
        }
        
        public System.IO.Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) {
            return base.Channel.ExecuteQueryRowsetReader(Conn, Mdx);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteQueryRowsetReader(Connection Conn, string Mdx, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteQueryRowsetReader(Conn, Mdx, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IO.Stream EndExecuteQueryRowsetReader(System.IAsyncResult result) {
            return base.Channel.EndExecuteQueryRowsetReader(result);
        }
        
        private System.IAsyncResult OnBeginExecuteQueryRowsetReader(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Mdx = ((string)(inValues[1]));
            return this.BeginExecuteQueryRowsetReader(Conn, Mdx, callback, asyncState);
        }
        
        private object[] OnEndExecuteQueryRowsetReader(System.IAsyncResult result) {
            System.IO.Stream retVal = this.EndExecuteQueryRowsetReader(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteQueryRowsetReaderCompleted(object state) {
            if ((this.ExecuteQueryRowsetReaderCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteQueryRowsetReaderCompleted(this, new ExecuteQueryRowsetReaderCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteQueryRowsetReaderAsync(Connection Conn, string Mdx) {
            this.ExecuteQueryRowsetReaderAsync(Conn, Mdx, null);
        }
        
        public void ExecuteQueryRowsetReaderAsync(Connection Conn, string Mdx, object userState) {
            if ((this.onBeginExecuteQueryRowsetReaderDelegate == null)) {
                this.onBeginExecuteQueryRowsetReaderDelegate = new BeginOperationDelegate(this.OnBeginExecuteQueryRowsetReader);
            }
            if ((this.onEndExecuteQueryRowsetReaderDelegate == null)) {
                this.onEndExecuteQueryRowsetReaderDelegate = new EndOperationDelegate(this.OnEndExecuteQueryRowsetReader);
            }
            if ((this.onExecuteQueryRowsetReaderCompletedDelegate == null)) {
                this.onExecuteQueryRowsetReaderCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteQueryRowsetReaderCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteQueryRowsetReaderDelegate, new object[] {
                        Conn,
                        Mdx}, this.onEndExecuteQueryRowsetReaderDelegate, this.onExecuteQueryRowsetReaderCompletedDelegate, userState);
        }
        
        public int ExecuteNonQuery(Connection Conn, string Mdx) {
            return base.Channel.ExecuteNonQuery(Conn, Mdx);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteNonQuery(Connection Conn, string Mdx, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteNonQuery(Conn, Mdx, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public int EndExecuteNonQuery(System.IAsyncResult result) {
            return base.Channel.EndExecuteNonQuery(result);
        }
        
        private System.IAsyncResult OnBeginExecuteNonQuery(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Mdx = ((string)(inValues[1]));
            return this.BeginExecuteNonQuery(Conn, Mdx, callback, asyncState);
        }
        
        private object[] OnEndExecuteNonQuery(System.IAsyncResult result) {
            int retVal = this.EndExecuteNonQuery(result);
            return new object[] {
                    retVal};
        }
        
        private void OnExecuteNonQueryCompleted(object state) {
            if ((this.ExecuteNonQueryCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteNonQueryCompleted(this, new ExecuteNonQueryCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteNonQueryAsync(Connection Conn, string Mdx) {
            this.ExecuteNonQueryAsync(Conn, Mdx, null);
        }
        
        public void ExecuteNonQueryAsync(Connection Conn, string Mdx, object userState) {
            if ((this.onBeginExecuteNonQueryDelegate == null)) {
                this.onBeginExecuteNonQueryDelegate = new BeginOperationDelegate(this.OnBeginExecuteNonQuery);
            }
            if ((this.onEndExecuteNonQueryDelegate == null)) {
                this.onEndExecuteNonQueryDelegate = new EndOperationDelegate(this.OnEndExecuteNonQuery);
            }
            if ((this.onExecuteNonQueryCompletedDelegate == null)) {
                this.onExecuteNonQueryCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteNonQueryCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteNonQueryDelegate, new object[] {
                        Conn,
                        Mdx}, this.onEndExecuteNonQueryDelegate, this.onExecuteNonQueryCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetMemberChildren(Connection Conn, string UniqueName) {
            return base.Channel.GetMemberChildren(Conn, UniqueName);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetMemberChildren(Connection Conn, string UniqueName, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetMemberChildren(Conn, UniqueName, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetMemberChildren(System.IAsyncResult result) {
            return base.Channel.EndGetMemberChildren(result);
        }
        
        private System.IAsyncResult OnBeginGetMemberChildren(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string UniqueName = ((string)(inValues[1]));
            return this.BeginGetMemberChildren(Conn, UniqueName, callback, asyncState);
        }
        
        private object[] OnEndGetMemberChildren(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetMemberChildren(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetMemberChildrenCompleted(object state) {
            if ((this.GetMemberChildrenCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetMemberChildrenCompleted(this, new GetMemberChildrenCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetMemberChildrenAsync(Connection Conn, string UniqueName) {
            this.GetMemberChildrenAsync(Conn, UniqueName, null);
        }
        
        public void GetMemberChildrenAsync(Connection Conn, string UniqueName, object userState) {
            if ((this.onBeginGetMemberChildrenDelegate == null)) {
                this.onBeginGetMemberChildrenDelegate = new BeginOperationDelegate(this.OnBeginGetMemberChildren);
            }
            if ((this.onEndGetMemberChildrenDelegate == null)) {
                this.onEndGetMemberChildrenDelegate = new EndOperationDelegate(this.OnEndGetMemberChildren);
            }
            if ((this.onGetMemberChildrenCompletedDelegate == null)) {
                this.onGetMemberChildrenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetMemberChildrenCompleted);
            }
            base.InvokeAsync(this.onBeginGetMemberChildrenDelegate, new object[] {
                        Conn,
                        UniqueName}, this.onEndGetMemberChildrenDelegate, this.onGetMemberChildrenCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetMemberChildrenFromRange(Connection Conn, string UniqueName, long start, long count) {
            return base.Channel.GetMemberChildrenFromRange(Conn, UniqueName, start, count);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetMemberChildrenFromRange(Connection Conn, string UniqueName, long start, long count, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetMemberChildrenFromRange(Conn, UniqueName, start, count, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetMemberChildrenFromRange(System.IAsyncResult result) {
            return base.Channel.EndGetMemberChildrenFromRange(result);
        }
        
        private System.IAsyncResult OnBeginGetMemberChildrenFromRange(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string UniqueName = ((string)(inValues[1]));
            long start = ((long)(inValues[2]));
            long count = ((long)(inValues[3]));
            return this.BeginGetMemberChildrenFromRange(Conn, UniqueName, start, count, callback, asyncState);
        }
        
        private object[] OnEndGetMemberChildrenFromRange(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetMemberChildrenFromRange(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetMemberChildrenFromRangeCompleted(object state) {
            if ((this.GetMemberChildrenFromRangeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetMemberChildrenFromRangeCompleted(this, new GetMemberChildrenFromRangeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetMemberChildrenFromRangeAsync(Connection Conn, string UniqueName, long start, long count) {
            this.GetMemberChildrenFromRangeAsync(Conn, UniqueName, start, count, null);
        }
        
        public void GetMemberChildrenFromRangeAsync(Connection Conn, string UniqueName, long start, long count, object userState) {
            if ((this.onBeginGetMemberChildrenFromRangeDelegate == null)) {
                this.onBeginGetMemberChildrenFromRangeDelegate = new BeginOperationDelegate(this.OnBeginGetMemberChildrenFromRange);
            }
            if ((this.onEndGetMemberChildrenFromRangeDelegate == null)) {
                this.onEndGetMemberChildrenFromRangeDelegate = new EndOperationDelegate(this.OnEndGetMemberChildrenFromRange);
            }
            if ((this.onGetMemberChildrenFromRangeCompletedDelegate == null)) {
                this.onGetMemberChildrenFromRangeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetMemberChildrenFromRangeCompleted);
            }
            base.InvokeAsync(this.onBeginGetMemberChildrenFromRangeDelegate, new object[] {
                        Conn,
                        UniqueName,
                        start,
                        count}, this.onEndGetMemberChildrenFromRangeDelegate, this.onGetMemberChildrenFromRangeCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetLevelMembers(Connection Conn, string UniqueName) {
            return base.Channel.GetLevelMembers(Conn, UniqueName);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLevelMembers(Connection Conn, string UniqueName, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetLevelMembers(Conn, UniqueName, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetLevelMembers(System.IAsyncResult result) {
            return base.Channel.EndGetLevelMembers(result);
        }
        
        private System.IAsyncResult OnBeginGetLevelMembers(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string UniqueName = ((string)(inValues[1]));
            return this.BeginGetLevelMembers(Conn, UniqueName, callback, asyncState);
        }
        
        private object[] OnEndGetLevelMembers(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetLevelMembers(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetLevelMembersCompleted(object state) {
            if ((this.GetLevelMembersCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLevelMembersCompleted(this, new GetLevelMembersCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetLevelMembersAsync(Connection Conn, string UniqueName) {
            this.GetLevelMembersAsync(Conn, UniqueName, null);
        }
        
        public void GetLevelMembersAsync(Connection Conn, string UniqueName, object userState) {
            if ((this.onBeginGetLevelMembersDelegate == null)) {
                this.onBeginGetLevelMembersDelegate = new BeginOperationDelegate(this.OnBeginGetLevelMembers);
            }
            if ((this.onEndGetLevelMembersDelegate == null)) {
                this.onEndGetLevelMembersDelegate = new EndOperationDelegate(this.OnEndGetLevelMembers);
            }
            if ((this.onGetLevelMembersCompletedDelegate == null)) {
                this.onGetLevelMembersCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLevelMembersCompleted);
            }
            base.InvokeAsync(this.onBeginGetLevelMembersDelegate, new object[] {
                        Conn,
                        UniqueName}, this.onEndGetLevelMembersDelegate, this.onGetLevelMembersCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetLevelMembersFromRange(Connection Conn, string UniqueName, long start, long count) {
            return base.Channel.GetLevelMembersFromRange(Conn, UniqueName, start, count);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLevelMembersFromRange(Connection Conn, string UniqueName, long start, long count, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetLevelMembersFromRange(Conn, UniqueName, start, count, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetLevelMembersFromRange(System.IAsyncResult result) {
            return base.Channel.EndGetLevelMembersFromRange(result);
        }
        
        private System.IAsyncResult OnBeginGetLevelMembersFromRange(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string UniqueName = ((string)(inValues[1]));
            long start = ((long)(inValues[2]));
            long count = ((long)(inValues[3]));
            return this.BeginGetLevelMembersFromRange(Conn, UniqueName, start, count, callback, asyncState);
        }
        
        private object[] OnEndGetLevelMembersFromRange(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetLevelMembersFromRange(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetLevelMembersFromRangeCompleted(object state) {
            if ((this.GetLevelMembersFromRangeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLevelMembersFromRangeCompleted(this, new GetLevelMembersFromRangeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetLevelMembersFromRangeAsync(Connection Conn, string UniqueName, long start, long count) {
            this.GetLevelMembersFromRangeAsync(Conn, UniqueName, start, count, null);
        }
        
        public void GetLevelMembersFromRangeAsync(Connection Conn, string UniqueName, long start, long count, object userState) {
            if ((this.onBeginGetLevelMembersFromRangeDelegate == null)) {
                this.onBeginGetLevelMembersFromRangeDelegate = new BeginOperationDelegate(this.OnBeginGetLevelMembersFromRange);
            }
            if ((this.onEndGetLevelMembersFromRangeDelegate == null)) {
                this.onEndGetLevelMembersFromRangeDelegate = new EndOperationDelegate(this.OnEndGetLevelMembersFromRange);
            }
            if ((this.onGetLevelMembersFromRangeCompletedDelegate == null)) {
                this.onGetLevelMembersFromRangeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLevelMembersFromRangeCompleted);
            }
            base.InvokeAsync(this.onBeginGetLevelMembersFromRangeDelegate, new object[] {
                        Conn,
                        UniqueName,
                        start,
                        count}, this.onEndGetLevelMembersFromRangeDelegate, this.onGetLevelMembersFromRangeCompletedDelegate, userState);
        }
        
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetLevelMembersFromHierarchyAndLevelNumber(Connection Conn, string Hierarchy, int LevelNumber) {
            return base.Channel.GetLevelMembersFromHierarchyAndLevelNumber(Conn, Hierarchy, LevelNumber);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetLevelMembersFromHierarchyAndLevelNumber(Connection Conn, string Hierarchy, int LevelNumber, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetLevelMembersFromHierarchyAndLevelNumber(Conn, Hierarchy, LevelNumber, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetLevelMembersFromHierarchyAndLevelNumber(System.IAsyncResult result) {
            return base.Channel.EndGetLevelMembersFromHierarchyAndLevelNumber(result);
        }
        
        private System.IAsyncResult OnBeginGetLevelMembersFromHierarchyAndLevelNumber(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            string Hierarchy = ((string)(inValues[1]));
            int LevelNumber = ((int)(inValues[2]));
            return this.BeginGetLevelMembersFromHierarchyAndLevelNumber(Conn, Hierarchy, LevelNumber, callback, asyncState);
        }
        
        private object[] OnEndGetLevelMembersFromHierarchyAndLevelNumber(System.IAsyncResult result) {
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetLevelMembersFromHierarchyAndLevelNumber(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetLevelMembersFromHierarchyAndLevelNumberCompleted(object state) {
            if ((this.GetLevelMembersFromHierarchyAndLevelNumberCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetLevelMembersFromHierarchyAndLevelNumberCompleted(this, new GetLevelMembersFromHierarchyAndLevelNumberCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetLevelMembersFromHierarchyAndLevelNumberAsync(Connection Conn, string Hierarchy, int LevelNumber) {
            this.GetLevelMembersFromHierarchyAndLevelNumberAsync(Conn, Hierarchy, LevelNumber, null);
        }
        
        public void GetLevelMembersFromHierarchyAndLevelNumberAsync(Connection Conn, string Hierarchy, int LevelNumber, object userState) {
            if ((this.onBeginGetLevelMembersFromHierarchyAndLevelNumberDelegate == null)) {
                this.onBeginGetLevelMembersFromHierarchyAndLevelNumberDelegate = new BeginOperationDelegate(this.OnBeginGetLevelMembersFromHierarchyAndLevelNumber);
            }
            if ((this.onEndGetLevelMembersFromHierarchyAndLevelNumberDelegate == null)) {
                this.onEndGetLevelMembersFromHierarchyAndLevelNumberDelegate = new EndOperationDelegate(this.OnEndGetLevelMembersFromHierarchyAndLevelNumber);
            }
            if ((this.onGetLevelMembersFromHierarchyAndLevelNumberCompletedDelegate == null)) {
                this.onGetLevelMembersFromHierarchyAndLevelNumberCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetLevelMembersFromHierarchyAndLevelNumberCompleted);
            }
            base.InvokeAsync(this.onBeginGetLevelMembersFromHierarchyAndLevelNumberDelegate, new object[] {
                        Conn,
                        Hierarchy,
                        LevelNumber}, this.onEndGetLevelMembersFromHierarchyAndLevelNumberDelegate, this.onGetLevelMembersFromHierarchyAndLevelNumberCompletedDelegate, userState);
        }
        
        public void ExecuteWriteback(Connection Conn, System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction> Instructions) {
            base.Channel.ExecuteWriteback(Conn, Instructions);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginExecuteWriteback(Connection Conn, System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction> Instructions, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginExecuteWriteback(Conn, Instructions, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public void EndExecuteWriteback(System.IAsyncResult result) {
            base.Channel.EndExecuteWriteback(result);
        }
        
        private System.IAsyncResult OnBeginExecuteWriteback(object[] inValues, System.AsyncCallback callback, object asyncState) {
            Connection Conn = ((Connection)(inValues[0]));
            System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction> Instructions = ((System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction>)(inValues[1]));
            return this.BeginExecuteWriteback(Conn, Instructions, callback, asyncState);
        }
        
        private object[] OnEndExecuteWriteback(System.IAsyncResult result) {
            this.EndExecuteWriteback(result);
            return null;
        }
        
        private void OnExecuteWritebackCompleted(object state) {
            if ((this.ExecuteWritebackCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ExecuteWritebackCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ExecuteWritebackAsync(Connection Conn, System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction> Instructions) {
            this.ExecuteWritebackAsync(Conn, Instructions, null);
        }
        
        public void ExecuteWritebackAsync(Connection Conn, System.Collections.Generic.List<TalmeVio.Data.Access.CustomInstruction> Instructions, object userState) {
            if ((this.onBeginExecuteWritebackDelegate == null)) {
                this.onBeginExecuteWritebackDelegate = new BeginOperationDelegate(this.OnBeginExecuteWriteback);
            }
            if ((this.onEndExecuteWritebackDelegate == null)) {
                this.onEndExecuteWritebackDelegate = new EndOperationDelegate(this.OnEndExecuteWriteback);
            }
            if ((this.onExecuteWritebackCompletedDelegate == null)) {
                this.onExecuteWritebackCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteWritebackCompleted);
            }
            base.InvokeAsync(this.onBeginExecuteWritebackDelegate, new object[] {
                        Conn,
                        Instructions}, this.onEndExecuteWritebackDelegate, this.onExecuteWritebackCompletedDelegate, userState);
        }
    }
}

#pragma warning restore 1591
