namespace TalmeVio.WebServiceClient.TalmeVioMapping
{
#pragma warning disable 1591

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="TalmeVioMapping.IMapServer")]
    public interface IMapServer
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMapServer/GetPlaceNameSets", ReplyAction="http://tempuri.org/IMapServer/GetPlaceNameSetsResponse")]
        PlaceNameSetFolder GetPlaceNameSets(string CompanyName, string CultureName);

        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://tempuri.org/IMapServer/GetPlaceNameSets", ReplyAction="http://tempuri.org/IMapServer/GetPlaceNameSetsResponse")]
        System.IAsyncResult BeginGetPlaceNameSets(string CompanyName, string CultureName, System.AsyncCallback callback, object asyncState);
        
        PlaceNameSetFolder EndGetPlaceNameSets(System.IAsyncResult result);
    }
    
#pragma warning restore 1591
}
