namespace TalmeVio.WebServiceClient.Repository {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Folder", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio.Web.Repository")]
    [System.SerializableAttribute()]
    public class Folder : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_AccessRightsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_BackColourField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_ForeColourField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool m_IsPersonalFolderField;
        
        private string m_NameField;
        
        private string m_PathField;
        
        private System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> m_ReportsField;
        
        private System.Collections.Generic.List<Folder> m_SubFoldersField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_AccessRights {
            get {
                return this.m_AccessRightsField;
            }
            set {
                if ((object.ReferenceEquals(this.m_AccessRightsField, value) != true)) {
                    this.m_AccessRightsField = value;
                    this.RaisePropertyChanged("m_AccessRights");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_BackColour {
            get {
                return this.m_BackColourField;
            }
            set {
                if ((object.ReferenceEquals(this.m_BackColourField, value) != true)) {
                    this.m_BackColourField = value;
                    this.RaisePropertyChanged("m_BackColour");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_ForeColour {
            get {
                return this.m_ForeColourField;
            }
            set {
                if ((object.ReferenceEquals(this.m_ForeColourField, value) != true)) {
                    this.m_ForeColourField = value;
                    this.RaisePropertyChanged("m_ForeColour");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool m_IsPersonalFolder {
            get {
                return this.m_IsPersonalFolderField;
            }
            set {
                if ((this.m_IsPersonalFolderField.Equals(value) != true)) {
                    this.m_IsPersonalFolderField = value;
                    this.RaisePropertyChanged("m_IsPersonalFolder");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_Name {
            get {
                return this.m_NameField;
            }
            set {
                if ((object.ReferenceEquals(this.m_NameField, value) != true)) {
                    this.m_NameField = value;
                    this.RaisePropertyChanged("m_Name");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_Path {
            get {
                return this.m_PathField;
            }
            set {
                if ((object.ReferenceEquals(this.m_PathField, value) != true)) {
                    this.m_PathField = value;
                    this.RaisePropertyChanged("m_Path");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> m_Reports {
            get {
                return this.m_ReportsField;
            }
            set {
                if ((object.ReferenceEquals(this.m_ReportsField, value) != true)) {
                    this.m_ReportsField = value;
                    this.RaisePropertyChanged("m_Reports");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.Collections.Generic.List<Folder> m_SubFolders {
            get {
                return this.m_SubFoldersField;
            }
            set {
                if ((object.ReferenceEquals(this.m_SubFoldersField, value) != true)) {
                    this.m_SubFoldersField = value;
                    this.RaisePropertyChanged("m_SubFolders");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="File", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio.Web.Repository")]
    [System.SerializableAttribute()]
    public class File : TalmeVio.WebServiceClient.Repository.PublishInfo, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_AccessRightsField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int m_LatestRevisionField; 
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int m_MaxRevisionField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> m_MessagesField;
        
        private string m_PathField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] m_previewField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string m_AccessRights {
            get {
                return this.m_AccessRightsField;
            }
            set {
                if ((object.ReferenceEquals(this.m_AccessRightsField, value) != true)) {
                    this.m_AccessRightsField = value;
                    this.RaisePropertyChanged("m_AccessRights");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int m_LatestRevision {
            get {
                return this.m_LatestRevisionField;
            }
            set {
                if ((this.m_LatestRevisionField.Equals(value) != true)) {
                    this.m_LatestRevisionField = value;
                    this.RaisePropertyChanged("m_LatestRevision");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int m_MaxRevision {
            get {
                return this.m_MaxRevisionField;
            }
            set {
                if ((this.m_MaxRevisionField.Equals(value) != true)) {
                    this.m_MaxRevisionField = value;
                    this.RaisePropertyChanged("m_MaxRevision");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> m_Messages {
            get {
                return this.m_MessagesField;
            }
            set {
                if ((object.ReferenceEquals(this.m_MessagesField, value) != true)) {
                    this.m_MessagesField = value;
                    this.RaisePropertyChanged("m_Messages");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_Path {
            get {
                return this.m_PathField;
            }
            set {
                if ((object.ReferenceEquals(this.m_PathField, value) != true)) {
                    this.m_PathField = value;
                    this.RaisePropertyChanged("m_Path");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] m_preview {
            get {
                return this.m_previewField;
            }
            set {
                if ((object.ReferenceEquals(this.m_previewField, value) != true)) {
                    this.m_previewField = value;
                    this.RaisePropertyChanged("m_preview");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="WorkbookComment", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio.Model.WorkbookCo" +
        "mments")]
    [System.SerializableAttribute()]
    public class WorkbookComment : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IDField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.List<System.Tuple<string, object>> ParametersField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool ReadField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SheetField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TextField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime WhenField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string WhoField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] WhoImageField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ID {
            get {
                return this.IDField;
            }
            set {
                if ((this.IDField.Equals(value) != true)) {
                    this.IDField = value;
                    this.RaisePropertyChanged("ID");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<System.Tuple<string, object>> Parameters {
            get {
                return this.ParametersField;
            }
            set {
                if ((object.ReferenceEquals(this.ParametersField, value) != true)) {
                    this.ParametersField = value;
                    this.RaisePropertyChanged("Parameters");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Read {
            get {
                return this.ReadField;
            }
            set {
                if ((this.ReadField.Equals(value) != true)) {
                    this.ReadField = value;
                    this.RaisePropertyChanged("Read");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Sheet {
            get {
                return this.SheetField;
            }
            set {
                if ((object.ReferenceEquals(this.SheetField, value) != true)) {
                    this.SheetField = value;
                    this.RaisePropertyChanged("Sheet");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Text {
            get {
                return this.TextField;
            }
            set {
                if ((object.ReferenceEquals(this.TextField, value) != true)) {
                    this.TextField = value;
                    this.RaisePropertyChanged("Text");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime When {
            get {
                return this.WhenField;
            }
            set {
                if ((this.WhenField.Equals(value) != true)) {
                    this.WhenField = value;
                    this.RaisePropertyChanged("When");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Who {
            get {
                return this.WhoField;
            }
            set {
                if ((object.ReferenceEquals(this.WhoField, value) != true)) {
                    this.WhoField = value;
                    this.RaisePropertyChanged("Who");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] WhoImage {
            get {
                return this.WhoImageField;
            }
            set {
                if ((object.ReferenceEquals(this.WhoImageField, value) != true)) {
                    this.WhoImageField = value;
                    this.RaisePropertyChanged("WhoImage");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}


namespace TalmeVio.WebServiceClient.Repository {
    using System.Runtime.Serialization;
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHomeItems", WrapperNamespace="http://talmevio.com/", IsWrapped=true)]
    public class GetHomeItemsRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://talmevio.com/", Order=0)]
        public string activeView;
        
        public GetHomeItemsRequest() {
        }
        
        public GetHomeItemsRequest(string activeView) {
            this.activeView = activeView;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetHomeItemsResponse", WrapperNamespace="http://talmevio.com/", IsWrapped=true)]
    public class GetHomeItemsResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://talmevio.com/", Order=0)]
        public System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> GetHomeItemsResult;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://talmevio.com/", Order=1)]
        public string defaultView;

        public GetHomeItemsResponse() {
        }
        
        public GetHomeItemsResponse(System.Collections.Generic.List<TalmeVio.WebServiceClient.Repository.File> GetHomeItemsResult, string defaultView) {
            this.GetHomeItemsResult = GetHomeItemsResult;
            this.defaultView = defaultView;
        }
    }    
}
