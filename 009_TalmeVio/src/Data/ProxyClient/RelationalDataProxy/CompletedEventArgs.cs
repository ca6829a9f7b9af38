// The event arguments of the asynchronous calls of the WCF client beside this file, in the form
// the service model tool generates them: each hands back the call's result from Results[0].
namespace TalmeVio.Data.ProxyClient.RelationalDataProxy {
    using ProxyInformation = TalmeVio.Data.Proxy.ProxyInformation;

    public partial class TestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// The array is stored as passed. It can be null after a failed or cancelled call, so it is
        /// read only after the check in Result.
        /// </summary>
        private object[] results;

        public TestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public bool Result {
            get {
                // Throws the call's error wrapped in TargetInvocationException, or
                // InvalidOperationException after a cancel, and does so on every read.
                base.RaiseExceptionIfNecessary();
                // This unboxes to bool, so a null entry throws rather than giving false.
                return ((bool)(this.results[0]));
            }
        }
    }

    public partial class GetProxyInfoCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetProxyInfoCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public ProxyInformation Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The result is a reference type, so a null entry gives null instead of throwing.
                return ((ProxyInformation)(this.results[0]));
            }
        }
    }

    public partial class GetDatabasesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetDatabasesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The cast checks only the outer list type and does not copy it.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class GetProviderSupportsPropCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetProviderSupportsPropCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public bool Result {
            get {
                base.RaiseExceptionIfNecessary();
                // This unboxes to bool, so a null entry throws rather than giving false.
                return ((bool)(this.results[0]));
            }
        }
    }

    public partial class GetUsableQueryTypesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetUsableQueryTypesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public int Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Unboxing needs exactly a boxed int. A null or any other numeric type throws.
                return ((int)(this.results[0]));
            }
        }
    }

    public partial class ExecuteNonQueryCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteNonQueryCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public int Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Unboxing needs exactly a boxed int. A null or any other numeric type throws.
                return ((int)(this.results[0]));
            }
        }
    }

    public partial class ExecuteNonQuery_InstructionCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteNonQuery_InstructionCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public int Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Unboxing needs exactly a boxed int. A null or any other numeric type throws.
                return ((int)(this.results[0]));
            }
        }
    }

    public partial class ExecuteQueryRowsetCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteQueryRowsetCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public TalmeVio.Data.Access.RowsetWcf Result {
            get {
                base.RaiseExceptionIfNecessary();
                // A null entry gives null, and an entry of another type throws
                // InvalidCastException.
                return ((TalmeVio.Data.Access.RowsetWcf)(this.results[0]));
            }
        }
    }

    public partial class GetColumnsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetColumnsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public TalmeVio.Data.Access.RowsetSchemaWcf Result {
            get {
                base.RaiseExceptionIfNecessary();
                // A null entry gives null, and an entry of another type throws
                // InvalidCastException.
                return ((TalmeVio.Data.Access.RowsetSchemaWcf)(this.results[0]));
            }
        }
    }

}
