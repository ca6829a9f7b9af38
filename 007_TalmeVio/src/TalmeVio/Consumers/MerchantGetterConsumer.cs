namespace TalmeVio.Consumers
{
    using System.Runtime.Serialization;
    using System;

    [DataContract(Name = "LicenseResult", Namespace = "http://schemas.datacontract.org/2004/07/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Serializable()]
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
    internal class MerchantGetterConsumer : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject _Singleton;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_Serializer;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_Struct;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string m_Prototype;

        static MerchantGetterConsumer()
        {
            global::System.ComponentModel.LicenseManager.Validate(typeof(MerchantGetterConsumer));
        }

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this._Singleton;
            }
            set
            {
                this._Singleton = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Data
        {
            get
            {
                return this.m_Serializer;
            }
            set
            {
                if ((object.ReferenceEquals(this.m_Serializer, value) != true))
                {
                    this.m_Serializer = value;
                    this.ResolveMessage("Data");
                }
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string StringValue
        {
            get
            {
                return this.m_Struct;
            }
            set
            {
                if ((object.ReferenceEquals(this.m_Struct, value) != true))
                {
                    this.m_Struct = value;
                    this.ResolveMessage("StringValue");
                }
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Value
        {
            get
            {
                return this.m_Prototype;
            }
            set
            {
                if ((object.ReferenceEquals(this.m_Prototype, value) != true))
                {
                    this.m_Prototype = value;
                    this.ResolveMessage("Value");
                }
            }
        }

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void ResolveMessage(string info)
        {
            global::System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null))
            {
                handler(this, new global::System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
    }
}
