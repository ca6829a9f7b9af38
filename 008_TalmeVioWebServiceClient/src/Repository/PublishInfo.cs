namespace TalmeVio.WebServiceClient.Repository {
    
    
    /// <summary>
    /// Client data contract of the server's TalmeVio.PublishInfo ([Serializable], so its fields are its members);
    /// the base of the repository File contract.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Name="PublishInfo", Namespace="http://schemas.datacontract.org/2004/07/TalmeVio")]
    [System.SerializableAttribute()]
    public class PublishInfo : object {
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime m_DatePublished { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_Description { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_Name { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string m_PublishedBy { get; set; }
    }
}
