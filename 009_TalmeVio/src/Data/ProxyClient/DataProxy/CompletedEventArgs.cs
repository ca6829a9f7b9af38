// The event arguments of the asynchronous calls of the WCF client beside this file, in the form
// the service model tool generates them: each hands back the call's result from Results[0].
namespace TalmeVio.Data.ProxyClient.DataProxy {
    using ProxyInformation = TalmeVio.Data.Proxy.ProxyInformation;

    public partial class TestCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        /// <summary>
        /// The array is stored as passed, without a copy. It can be null when the call failed or
        /// was cancelled, which is why Result checks first.
        /// </summary>
        private object[] results;

        public TestCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public bool Result {
            get {
                // Throws the call's error wrapped in TargetInvocationException, or
                // InvalidOperationException after a cancel. It throws again on every read.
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

    public partial class GetServerVersionStringCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetServerVersionStringCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public string Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The server's version text is handed back unparsed, and a null entry gives null.
                return ((string)(this.results[0]));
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

    public partial class RetrieveOlapRowsetCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public RetrieveOlapRowsetCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The cast checks only the outer list type and does not copy it. Callers receive
                // the very list held in results.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class RetrieveOlapRowsetStringSchemaCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public RetrieveOlapRowsetStringSchemaCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // This is the same cast as in the plain rowset call: the list held in results
                // comes back as is.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class RetrieveOlapRowCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public RetrieveOlapRowCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.Dictionary<string, string> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // A single row comes back, not a list. A null entry gives null.
                return ((System.Collections.Generic.Dictionary<string, string>)(this.results[0]));
            }
        }
    }

    public partial class ExecuteQueryReaderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteQueryReaderCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.IO.Stream Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Every read returns the same stream instance, so its position carries over from
                // one read to the next.
                return ((System.IO.Stream)(this.results[0]));
            }
        }
    }

    public partial class ExecuteQueryCellsetCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteQueryCellsetCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public TalmeVio.Data.Access.CellsetWcf Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The cast fails with InvalidCastException if the entry is of any other type.
                return ((TalmeVio.Data.Access.CellsetWcf)(this.results[0]));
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
                // The cast fails with InvalidCastException if the entry is of any other type, and
                // a null entry gives null.
                return ((TalmeVio.Data.Access.RowsetWcf)(this.results[0]));
            }
        }
    }

    public partial class ExecuteQueryRowsetReaderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public ExecuteQueryRowsetReaderCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.IO.Stream Result {
            get {
                base.RaiseExceptionIfNecessary();
                // Every read returns the same stream instance, so its position carries over from
                // one read to the next.
                return ((System.IO.Stream)(this.results[0]));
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
                // Unboxing needs exactly a boxed int. A boxed long or a null throws.
                return ((int)(this.results[0]));
            }
        }
    }

    public partial class GetMemberChildrenCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetMemberChildrenCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The list is returned without a copy, so changes the caller makes show in later
                // reads.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class GetMemberChildrenFromRangeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetMemberChildrenFromRangeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The list is returned without a copy, so changes the caller makes show in later
                // reads.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class GetLevelMembersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetLevelMembersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The list is returned without a copy, so changes the caller makes show in later
                // reads.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class GetLevelMembersFromRangeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetLevelMembersFromRangeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The list is returned without a copy, so changes the caller makes show in later
                // reads.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

    public partial class GetLevelMembersFromHierarchyAndLevelNumberCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private object[] results;

        public GetLevelMembersFromHierarchyAndLevelNumberCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
            this.results = results;
        }

        public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> Result {
            get {
                base.RaiseExceptionIfNecessary();
                // The list is returned without a copy, so changes the caller makes show in later
                // reads.
                return ((System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>)(this.results[0]));
            }
        }
    }

}
