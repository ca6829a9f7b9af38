namespace TalmeVio.Data.ProxyClient.RelationalDataProxy {
    using ProxyInformation = TalmeVio.Data.Proxy.ProxyInformation;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://talmevio.com", ConfigurationName="RelationalDataProxy.IRelationalProxyAccessor")]
    public interface IRelationalProxyAccessor {
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/Test", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/TestResponse")]
        bool Test();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/Test", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/TestResponse")]
        System.IAsyncResult BeginTest(System.AsyncCallback callback, object asyncState);
        
        bool EndTest(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/GetProxyInfo", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetProxyInfoResponse")]
        ProxyInformation GetProxyInfo(Connection Conn);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/GetProxyInfo", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetProxyInfoResponse")]
        System.IAsyncResult BeginGetProxyInfo(Connection Conn, System.AsyncCallback callback, object asyncState);
        
        ProxyInformation EndGetProxyInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/CloseConnections", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/CloseConnectionsResponse")]
        void CloseConnections();
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/CloseConnections", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/CloseConnectionsResponse")]
        System.IAsyncResult BeginCloseConnections(System.AsyncCallback callback, object asyncState);
        
        void EndCloseConnections(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/CloseConnection", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/CloseConnectionResponse")]
        void CloseConnection(Connection Conn);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/CloseConnection", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/CloseConnectionResponse")]
        System.IAsyncResult BeginCloseConnection(Connection Conn, System.AsyncCallback callback, object asyncState);
        
        void EndCloseConnection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/GetDatabases", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetDatabasesResponse")]
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> GetDatabases(Connection Conn);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/GetDatabases", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetDatabasesResponse")]
        System.IAsyncResult BeginGetDatabases(Connection Conn, System.AsyncCallback callback, object asyncState);
        
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> EndGetDatabases(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/GetProviderSupportsProp", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetProviderSupportsPropResponse")]
        bool GetProviderSupportsProp(Connection Conn, string Prop);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/GetProviderSupportsProp", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetProviderSupportsPropResponse")]
        System.IAsyncResult BeginGetProviderSupportsProp(Connection Conn, string Prop, System.AsyncCallback callback, object asyncState);
        
        bool EndGetProviderSupportsProp(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/GetUsableQueryTypes", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetUsableQueryTypesResponse")]
        int GetUsableQueryTypes(Connection Conn);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/GetUsableQueryTypes", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetUsableQueryTypesResponse")]
        System.IAsyncResult BeginGetUsableQueryTypes(Connection Conn, System.AsyncCallback callback, object asyncState);
        
        int EndGetUsableQueryTypes(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQueryResponse")]
        int ExecuteNonQuery(Connection Conn, string commandText);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQueryResponse")]
        System.IAsyncResult BeginExecuteNonQuery(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState);
        
        int EndExecuteNonQuery(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery_Instruction", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery_InstructionResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TalmeVio.Data.Access.SqlInstructionBase))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TalmeVio.Data.Access.SqlInstruction))]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(TalmeVio.Data.Access.StoredProcedureInstruction))]
        int ExecuteNonQuery_Instruction(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery_Instruction", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteNonQuery_InstructionResponse")]
        System.IAsyncResult BeginExecuteNonQuery_Instruction(Connection Conn, TalmeVio.Data.Access.CustomInstruction instruction, System.AsyncCallback callback, object asyncState);
        
        int EndExecuteNonQuery_Instruction(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteQueryRowset", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteQueryRowsetResponse")]
        TalmeVio.Data.Access.RowsetWcf ExecuteQueryRowset(Connection Conn, string commandText);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/ExecuteQueryRowset", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/ExecuteQueryRowsetResponse")]
        System.IAsyncResult BeginExecuteQueryRowset(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState);
        
        TalmeVio.Data.Access.RowsetWcf EndExecuteQueryRowset(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://talmevio.com/IRelationalProxyAccessor/GetColumns", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetColumnsResponse")]
        TalmeVio.Data.Access.RowsetSchemaWcf GetColumns(Connection Conn, string commandText);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://talmevio.com/IRelationalProxyAccessor/GetColumns", ReplyAction="http://talmevio.com/IRelationalProxyAccessor/GetColumnsResponse")]
        System.IAsyncResult BeginGetColumns(Connection Conn, string commandText, System.AsyncCallback callback, object asyncState);
        
        TalmeVio.Data.Access.RowsetSchemaWcf EndGetColumns(System.IAsyncResult result);
    }
}
