/*
 * WCF service contract under an explicitly set namespace, with one operation returning a
 * place-name set folder for a company and culture and two listing extension types.
 */
using System.Collections.Generic;
using System.ServiceModel;


namespace SolreNix.WebServices
{
    [ServiceContract(Namespace = "http://talmevio.com/")]
    public interface IMapServer
    {
        [OperationContract]
        TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder GetPlaceNameSets(string CompanyName, string CultureName);

        [OperationContract]
        List<TalmeVio.Web.Mvc.Model.Extensions.MarkerCreatorType> GetMarkerExtensions();

        [OperationContract]
        List<TalmeVio.Web.Mvc.Model.Extensions.InfoWindowType> GetInfoWindowExtensions();
    }
}
