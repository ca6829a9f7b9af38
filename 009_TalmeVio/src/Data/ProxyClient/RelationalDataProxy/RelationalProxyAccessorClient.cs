namespace TalmeVio.Data.ProxyClient.RelationalDataProxy {
    using ProxyInformation = TalmeVio.Data.Proxy.ProxyInformation;
      [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
        public class RelationalProxyAccessorClient : System.ServiceModel.ClientBase<IRelationalProxyAccessor>, IRelationalProxyAccessor {
            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginTestDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndTestDelegate;

            private System.Threading.SendOrPostCallback onTestCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginGetProxyInfoDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndGetProxyInfoDelegate;

            private System.Threading.SendOrPostCallback onGetProxyInfoCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginCloseConnectionsDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndCloseConnectionsDelegate;

            private System.Threading.SendOrPostCallback onCloseConnectionsCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginCloseConnectionDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndCloseConnectionDelegate;

            private System.Threading.SendOrPostCallback onCloseConnectionCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginGetDatabasesDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndGetDatabasesDelegate;

            private System.Threading.SendOrPostCallback onGetDatabasesCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginGetProviderSupportsPropDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndGetProviderSupportsPropDelegate;

            private System.Threading.SendOrPostCallback onGetProviderSupportsPropCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginGetUsableQueryTypesDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndGetUsableQueryTypesDelegate;

            private System.Threading.SendOrPostCallback onGetUsableQueryTypesCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginExecuteNonQueryDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndExecuteNonQueryDelegate;

            private System.Threading.SendOrPostCallback onExecuteNonQueryCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginExecuteNonQuery_InstructionDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndExecuteNonQuery_InstructionDelegate;

            private System.Threading.SendOrPostCallback onExecuteNonQuery_InstructionCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginExecuteQueryRowsetDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndExecuteQueryRowsetDelegate;

            private System.Threading.SendOrPostCallback onExecuteQueryRowsetCompletedDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate onBeginGetColumnsDelegate;

            private System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate onEndGetColumnsDelegate;

            private System.Threading.SendOrPostCallback onGetColumnsCompletedDelegate;

            public RelationalProxyAccessorClient() {
            }

            public RelationalProxyAccessorClient(string endpointConfigurationName) :
                    base(endpointConfigurationName) {
            }

            public RelationalProxyAccessorClient(string endpointConfigurationName, string remoteAddress) :
                    base(endpointConfigurationName, remoteAddress) {
            }

            public RelationalProxyAccessorClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) :
                    base(endpointConfigurationName, remoteAddress) {
            }

            public RelationalProxyAccessorClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                    base(binding, remoteAddress) {
            }

            public event System.EventHandler<TestCompletedEventArgs> TestCompleted;

            public event System.EventHandler<GetProxyInfoCompletedEventArgs> GetProxyInfoCompleted;

            public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseConnectionsCompleted;

            public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseConnectionCompleted;

            public event System.EventHandler<GetDatabasesCompletedEventArgs> GetDatabasesCompleted;

            public event System.EventHandler<GetProviderSupportsPropCompletedEventArgs> GetProviderSupportsPropCompleted;

            public event System.EventHandler<GetUsableQueryTypesCompletedEventArgs> GetUsableQueryTypesCompleted;

            public event System.EventHandler<ExecuteNonQueryCompletedEventArgs> ExecuteNonQueryCompleted;

            public event System.EventHandler<ExecuteNonQuery_InstructionCompletedEventArgs> ExecuteNonQuery_InstructionCompleted;

            public event System.EventHandler<ExecuteQueryRowsetCompletedEventArgs> ExecuteQueryRowsetCompleted;

            public event System.EventHandler<GetColumnsCompletedEventArgs> GetColumnsCompleted;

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
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.TestCompleted(this, new TestCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void TestAsync() {
                this.TestAsync(null);
            }

            public void TestAsync(object userState) {
                if ((this.onBeginTestDelegate == null)) {
                    this.onBeginTestDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginTest);
                }
                if ((this.onEndTestDelegate == null)) {
                    this.onEndTestDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndTest);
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
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.GetProxyInfoCompleted(this, new GetProxyInfoCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void GetProxyInfoAsync(Connection Conn) {
                this.GetProxyInfoAsync(Conn, null);
            }

            public void GetProxyInfoAsync(Connection Conn, object userState) {
                if ((this.onBeginGetProxyInfoDelegate == null)) {
                    this.onBeginGetProxyInfoDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginGetProxyInfo);
                }
                if ((this.onEndGetProxyInfoDelegate == null)) {
                    this.onEndGetProxyInfoDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndGetProxyInfo);
                }
                if ((this.onGetProxyInfoCompletedDelegate == null)) {
                    this.onGetProxyInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetProxyInfoCompleted);
                }
                base.InvokeAsync(this.onBeginGetProxyInfoDelegate, new object[] {
                                Conn}, this.onEndGetProxyInfoDelegate, this.onGetProxyInfoCompletedDelegate, userState);
            }

            public void CloseConnections() {
                base.Channel.CloseConnections();
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginCloseConnections(System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginCloseConnections(callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public void EndCloseConnections(System.IAsyncResult result) {
                base.Channel.EndCloseConnections(result);
            }

            private System.IAsyncResult OnBeginCloseConnections(object[] inValues, System.AsyncCallback callback, object asyncState) {
                return this.BeginCloseConnections(callback, asyncState);
            }

            private object[] OnEndCloseConnections(System.IAsyncResult result) {
                this.EndCloseConnections(result);
                return null;
            }

            private void OnCloseConnectionsCompleted(object state) {
                if ((this.CloseConnectionsCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.CloseConnectionsCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
                }
            }

            public void CloseConnectionsAsync() {
                this.CloseConnectionsAsync(null);
            }

            public void CloseConnectionsAsync(object userState) {
                if ((this.onBeginCloseConnectionsDelegate == null)) {
                    this.onBeginCloseConnectionsDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginCloseConnections);
                }
                if ((this.onEndCloseConnectionsDelegate == null)) {
                    this.onEndCloseConnectionsDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndCloseConnections);
                }
                if ((this.onCloseConnectionsCompletedDelegate == null)) {
                    this.onCloseConnectionsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseConnectionsCompleted);
                }
                base.InvokeAsync(this.onBeginCloseConnectionsDelegate, null, this.onEndCloseConnectionsDelegate, this.onCloseConnectionsCompletedDelegate, userState);
            }

            public void CloseConnection(Connection Conn) {
                base.Channel.CloseConnection(Conn);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginCloseConnection(Connection Conn, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginCloseConnection(Conn, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public void EndCloseConnection(System.IAsyncResult result) {
                base.Channel.EndCloseConnection(result);
            }

            private System.IAsyncResult OnBeginCloseConnection(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                return this.BeginCloseConnection(Conn, callback, asyncState);
            }

            private object[] OnEndCloseConnection(System.IAsyncResult result) {
                this.EndCloseConnection(result);
                return null;
            }

            private void OnCloseConnectionCompleted(object state) {
                if ((this.CloseConnectionCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.CloseConnectionCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
                }
            }

            public void CloseConnectionAsync(Connection Conn) {
                this.CloseConnectionAsync(Conn, null);
            }

            public void CloseConnectionAsync(Connection Conn, object userState) {
                if ((this.onBeginCloseConnectionDelegate == null)) {
                    this.onBeginCloseConnectionDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginCloseConnection);
                }
                if ((this.onEndCloseConnectionDelegate == null)) {
                    this.onEndCloseConnectionDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndCloseConnection);
                }
                if ((this.onCloseConnectionCompletedDelegate == null)) {
                    this.onCloseConnectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseConnectionCompleted);
                }
                base.InvokeAsync(this.onBeginCloseConnectionDelegate, new object[] {
                                Conn}, this.onEndCloseConnectionDelegate, this.onCloseConnectionCompletedDelegate, userState);
            }

            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetDatabases(Connection Conn) {
                return base.Channel.GetDatabases(Conn);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginGetDatabases(Connection Conn, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginGetDatabases(Conn, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetDatabases(System.IAsyncResult result) {
                return base.Channel.EndGetDatabases(result);
            }

            private System.IAsyncResult OnBeginGetDatabases(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                return this.BeginGetDatabases(Conn, callback, asyncState);
            }

            private object[] OnEndGetDatabases(System.IAsyncResult result) {
                System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> retVal = this.EndGetDatabases(result);
                return new object[] {
                        retVal};
            }

            private void OnGetDatabasesCompleted(object state) {
                if ((this.GetDatabasesCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.GetDatabasesCompleted(this, new GetDatabasesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void GetDatabasesAsync(Connection Conn) {
                this.GetDatabasesAsync(Conn, null);
            }

            public void GetDatabasesAsync(Connection Conn, object userState) {
                if ((this.onBeginGetDatabasesDelegate == null)) {
                    this.onBeginGetDatabasesDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginGetDatabases);
                }
                if ((this.onEndGetDatabasesDelegate == null)) {
                    this.onEndGetDatabasesDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndGetDatabases);
                }
                if ((this.onGetDatabasesCompletedDelegate == null)) {
                    this.onGetDatabasesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetDatabasesCompleted);
                }
                base.InvokeAsync(this.onBeginGetDatabasesDelegate, new object[] {
                                Conn}, this.onEndGetDatabasesDelegate, this.onGetDatabasesCompletedDelegate, userState);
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
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.GetProviderSupportsPropCompleted(this, new GetProviderSupportsPropCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void GetProviderSupportsPropAsync(Connection Conn, string Prop) {
                this.GetProviderSupportsPropAsync(Conn, Prop, null);
            }

            public void GetProviderSupportsPropAsync(Connection Conn, string Prop, object userState) {
                if ((this.onBeginGetProviderSupportsPropDelegate == null)) {
                    this.onBeginGetProviderSupportsPropDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginGetProviderSupportsProp);
                }
                if ((this.onEndGetProviderSupportsPropDelegate == null)) {
                    this.onEndGetProviderSupportsPropDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndGetProviderSupportsProp);
                }
                if ((this.onGetProviderSupportsPropCompletedDelegate == null)) {
                    this.onGetProviderSupportsPropCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetProviderSupportsPropCompleted);
                }
                base.InvokeAsync(this.onBeginGetProviderSupportsPropDelegate, new object[] {
                                Conn,
                                Prop}, this.onEndGetProviderSupportsPropDelegate, this.onGetProviderSupportsPropCompletedDelegate, userState);
            }

            public int GetUsableQueryTypes(Connection Conn) {
                return base.Channel.GetUsableQueryTypes(Conn);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginGetUsableQueryTypes(Connection Conn, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginGetUsableQueryTypes(Conn, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public int EndGetUsableQueryTypes(System.IAsyncResult result) {
                return base.Channel.EndGetUsableQueryTypes(result);
            }

            private System.IAsyncResult OnBeginGetUsableQueryTypes(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                return this.BeginGetUsableQueryTypes(Conn, callback, asyncState);
            }

            private object[] OnEndGetUsableQueryTypes(System.IAsyncResult result) {
                int retVal = this.EndGetUsableQueryTypes(result);
                return new object[] {
                        retVal};
            }

            private void OnGetUsableQueryTypesCompleted(object state) {
                if ((this.GetUsableQueryTypesCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.GetUsableQueryTypesCompleted(this, new GetUsableQueryTypesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void GetUsableQueryTypesAsync(Connection Conn) {
                this.GetUsableQueryTypesAsync(Conn, null);
            }

            public void GetUsableQueryTypesAsync(Connection Conn, object userState) {
                if ((this.onBeginGetUsableQueryTypesDelegate == null)) {
                    this.onBeginGetUsableQueryTypesDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginGetUsableQueryTypes);
                }
                if ((this.onEndGetUsableQueryTypesDelegate == null)) {
                    this.onEndGetUsableQueryTypesDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndGetUsableQueryTypes);
                }
                if ((this.onGetUsableQueryTypesCompletedDelegate == null)) {
                    this.onGetUsableQueryTypesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUsableQueryTypesCompleted);
                }
                base.InvokeAsync(this.onBeginGetUsableQueryTypesDelegate, new object[] {
                                Conn}, this.onEndGetUsableQueryTypesDelegate, this.onGetUsableQueryTypesCompletedDelegate, userState);
            }

            public int ExecuteNonQuery(Connection Conn, string commandText) {
                return base.Channel.ExecuteNonQuery(Conn, commandText);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginExecuteNonQuery(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginExecuteNonQuery(Conn, commandText, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public int EndExecuteNonQuery(System.IAsyncResult result) {
                return base.Channel.EndExecuteNonQuery(result);
            }

            private System.IAsyncResult OnBeginExecuteNonQuery(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                string commandText = ((string)(inValues[1]));
                return this.BeginExecuteNonQuery(Conn, commandText, callback, asyncState);
            }

            private object[] OnEndExecuteNonQuery(System.IAsyncResult result) {
                int retVal = this.EndExecuteNonQuery(result);
                return new object[] {
                        retVal};
            }

            private void OnExecuteNonQueryCompleted(object state) {
                if ((this.ExecuteNonQueryCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.ExecuteNonQueryCompleted(this, new ExecuteNonQueryCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void ExecuteNonQueryAsync(Connection Conn, string commandText) {
                this.ExecuteNonQueryAsync(Conn, commandText, null);
            }

            public void ExecuteNonQueryAsync(Connection Conn, string commandText, object userState) {
                if ((this.onBeginExecuteNonQueryDelegate == null)) {
                    this.onBeginExecuteNonQueryDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginExecuteNonQuery);
                }
                if ((this.onEndExecuteNonQueryDelegate == null)) {
                    this.onEndExecuteNonQueryDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndExecuteNonQuery);
                }
                if ((this.onExecuteNonQueryCompletedDelegate == null)) {
                    this.onExecuteNonQueryCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteNonQueryCompleted);
                }
                base.InvokeAsync(this.onBeginExecuteNonQueryDelegate, new object[] {
                                Conn,
                                commandText}, this.onEndExecuteNonQueryDelegate, this.onExecuteNonQueryCompletedDelegate, userState);
            }

            public int ExecuteNonQuery_Instruction(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction) {
                return base.Channel.ExecuteNonQuery_Instruction(Conn, instruction);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginExecuteNonQuery_Instruction(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginExecuteNonQuery_Instruction(Conn, instruction, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public int EndExecuteNonQuery_Instruction(System.IAsyncResult result) {
                return base.Channel.EndExecuteNonQuery_Instruction(result);
            }

            private System.IAsyncResult OnBeginExecuteNonQuery_Instruction(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                TalmeVio.Data.Access.CustomInstruction instruction = ((TalmeVio.Data.Access.CustomInstruction)(inValues[1]));
                return this.BeginExecuteNonQuery_Instruction(Conn, instruction, callback, asyncState);
            }

            private object[] OnEndExecuteNonQuery_Instruction(System.IAsyncResult result) {
                int retVal = this.EndExecuteNonQuery_Instruction(result);
                return new object[] {
                        retVal};
            }

            private void OnExecuteNonQuery_InstructionCompleted(object state) {
                if ((this.ExecuteNonQuery_InstructionCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.ExecuteNonQuery_InstructionCompleted(this, new ExecuteNonQuery_InstructionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void ExecuteNonQuery_InstructionAsync(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction) {
                this.ExecuteNonQuery_InstructionAsync(Conn, instruction, null);
            }

            public void ExecuteNonQuery_InstructionAsync(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction, object userState) {
                if ((this.onBeginExecuteNonQuery_InstructionDelegate == null)) {
                    this.onBeginExecuteNonQuery_InstructionDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginExecuteNonQuery_Instruction);
                }
                if ((this.onEndExecuteNonQuery_InstructionDelegate == null)) {
                    this.onEndExecuteNonQuery_InstructionDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndExecuteNonQuery_Instruction);
                }
                if ((this.onExecuteNonQuery_InstructionCompletedDelegate == null)) {
                    this.onExecuteNonQuery_InstructionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteNonQuery_InstructionCompleted);
                }
                base.InvokeAsync(this.onBeginExecuteNonQuery_InstructionDelegate, new object[] {
                                Conn,
                                instruction}, this.onEndExecuteNonQuery_InstructionDelegate, this.onExecuteNonQuery_InstructionCompletedDelegate, userState);
            }

            public TalmeVio.Data.Access.RowsetWcf ExecuteQueryRowset(Connection Conn, string commandText) {
                return base.Channel.ExecuteQueryRowset(Conn, commandText);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginExecuteQueryRowset(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginExecuteQueryRowset(Conn, commandText, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public TalmeVio.Data.Access.RowsetWcf EndExecuteQueryRowset(System.IAsyncResult result) {
                return base.Channel.EndExecuteQueryRowset(result);
            }

            private System.IAsyncResult OnBeginExecuteQueryRowset(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                string commandText = ((string)(inValues[1]));
                return this.BeginExecuteQueryRowset(Conn, commandText, callback, asyncState);
            }

            private object[] OnEndExecuteQueryRowset(System.IAsyncResult result) {
                TalmeVio.Data.Access.RowsetWcf retVal = this.EndExecuteQueryRowset(result);
                return new object[] {
                        retVal};
            }

            private void OnExecuteQueryRowsetCompleted(object state) {
                if ((this.ExecuteQueryRowsetCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.ExecuteQueryRowsetCompleted(this, new ExecuteQueryRowsetCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void ExecuteQueryRowsetAsync(Connection Conn, string commandText) {
                this.ExecuteQueryRowsetAsync(Conn, commandText, null);
            }

            public void ExecuteQueryRowsetAsync(Connection Conn, string commandText, object userState) {
                if ((this.onBeginExecuteQueryRowsetDelegate == null)) {
                    this.onBeginExecuteQueryRowsetDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginExecuteQueryRowset);
                }
                if ((this.onEndExecuteQueryRowsetDelegate == null)) {
                    this.onEndExecuteQueryRowsetDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndExecuteQueryRowset);
                }
                if ((this.onExecuteQueryRowsetCompletedDelegate == null)) {
                    this.onExecuteQueryRowsetCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnExecuteQueryRowsetCompleted);
                }
                base.InvokeAsync(this.onBeginExecuteQueryRowsetDelegate, new object[] {
                                Conn,
                                commandText}, this.onEndExecuteQueryRowsetDelegate, this.onExecuteQueryRowsetCompletedDelegate, userState);
            }

            public TalmeVio.Data.Access.RowsetSchemaWcf GetColumns(Connection Conn, string commandText) {
                return base.Channel.GetColumns(Conn, commandText);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public System.IAsyncResult BeginGetColumns(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState) {
                return base.Channel.BeginGetColumns(Conn, commandText, callback, asyncState);
            }

            [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
            public TalmeVio.Data.Access.RowsetSchemaWcf EndGetColumns(System.IAsyncResult result) {
                return base.Channel.EndGetColumns(result);
            }

            private System.IAsyncResult OnBeginGetColumns(object[] inValues, System.AsyncCallback callback, object asyncState) {
                Connection Conn = ((Connection)(inValues[0]));
                string commandText = ((string)(inValues[1]));
                return this.BeginGetColumns(Conn, commandText, callback, asyncState);
            }

            private object[] OnEndGetColumns(System.IAsyncResult result) {
                TalmeVio.Data.Access.RowsetSchemaWcf retVal = this.EndGetColumns(result);
                return new object[] {
                        retVal};
            }

            private void OnGetColumnsCompleted(object state) {
                if ((this.GetColumnsCompleted != null)) {
                    System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs e =
                            ((System.ServiceModel.ClientBase<IRelationalProxyAccessor>.InvokeAsyncCompletedEventArgs)(state));
                    this.GetColumnsCompleted(this, new GetColumnsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
                }
            }

            public void GetColumnsAsync(Connection Conn, string commandText) {
                this.GetColumnsAsync(Conn, commandText, null);
            }

            public void GetColumnsAsync(Connection Conn, string commandText, object userState) {
                if ((this.onBeginGetColumnsDelegate == null)) {
                    this.onBeginGetColumnsDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.BeginOperationDelegate(this.OnBeginGetColumns);
                }
                if ((this.onEndGetColumnsDelegate == null)) {
                    this.onEndGetColumnsDelegate = new System.ServiceModel.ClientBase<IRelationalProxyAccessor>.EndOperationDelegate(this.OnEndGetColumns);
                }
                if ((this.onGetColumnsCompletedDelegate == null)) {
                    this.onGetColumnsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetColumnsCompleted);
                }
                base.InvokeAsync(this.onBeginGetColumnsDelegate, new object[] {
                                Conn,
                                commandText}, this.onEndGetColumnsDelegate, this.onGetColumnsCompletedDelegate, userState);
            }
        }
}
