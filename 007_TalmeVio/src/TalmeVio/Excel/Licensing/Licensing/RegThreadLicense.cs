namespace TalmeVio.Excel.Licensing.Licensing
{
    using System.Runtime.Serialization;
    using System;

    [DataContract(Name = "LicenseResult", Namespace = "http://schemas.datacontract.org/2004/07/")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Serializable()]
    [global::System.ComponentModel.LicenseProviderAttribute(typeof(TalmeVio.Common.Account))]
    internal class RegThreadLicense : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged
    {
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject _Musi;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string _Multiple;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string schemaPrefix;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string iteration;

        static RegThreadLicense()
        {
            global::System.ComponentModel.LicenseManager.Validate(typeof(RegThreadLicense));
        }

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData
        {
            get
            {
                return this._Musi;
            }
            set
            {
                this._Musi = value;
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Data
        {
            get
            {
                return this._Multiple;
            }
            set
            {
                if ((object.ReferenceEquals(this._Multiple, value) != true))
                {
                    this._Multiple = value;
                    this.CreateMessage("Data");
                }
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string StringValue
        {
            get
            {
                return this.schemaPrefix;
            }
            set
            {
                if ((object.ReferenceEquals(this.schemaPrefix, value) != true))
                {
                    this.schemaPrefix = value;
                    this.CreateMessage("StringValue");
                }
            }
        }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Value
        {
            get
            {
                return this.iteration;
            }
            set
            {
                if ((object.ReferenceEquals(this.iteration, value) != true))
                {
                    this.iteration = value;
                    this.CreateMessage("Value");
                }
            }
        }

        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void CreateMessage(string info)
        {
            global::System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null))
            {
                handler(this, new global::System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
    }
}
