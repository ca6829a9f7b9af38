namespace TalmeVio.WebServiceClient.TalmeVioMapping
{
#pragma warning disable 1591

    /// <summary>
    /// Client data contract of the map server's place name set tree: folders of place name sets.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="PlaceNameSetFolder", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio.Web.Mvc.Model.Extensions")]
    public class PlaceNameSetFolder
    {
        /// <summary>
        /// No member names are given, so the property names are the wire names. They and the
        /// contract namespace must match the server's contract, or the values are silently lost.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }

        /// <summary>
        /// The deserializer does not run initialisers. A folder read from the wire whose element is
        /// absent therefore has null lists, not empty ones.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<PlaceNameSetFolder> SubFolders { get; set; } = new System.Collections.Generic.List<PlaceNameSetFolder>();

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<PlaceNameSet> Files { get; set; } = new System.Collections.Generic.List<PlaceNameSet>();
    }

    /// <summary>
    /// One place name set: its path on the server and its display caption.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="PlaceNameSet", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio.Web.Mvc.Model.Extensions")]
    public class PlaceNameSet
    {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Path { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description { get; set; }
    }

    public partial class GetPlaceNameSetsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
    {
        /// <summary>
        /// Slot 0 holds the call's return value. The array may be null when the call failed or was
        /// cancelled.
        /// </summary>
        private object[] results;

        public GetPlaceNameSetsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) :
                base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public PlaceNameSetFolder Result
        {
            get
            {
                // Throws the call's error wrapped in TargetInvocationException, or
                // InvalidOperationException if it was cancelled, so results is never read after a
                // failed call.
                base.RaiseExceptionIfNecessary();
                return ((PlaceNameSetFolder)(this.results[0]));
            }
        }
    }

#pragma warning restore 1591
}
