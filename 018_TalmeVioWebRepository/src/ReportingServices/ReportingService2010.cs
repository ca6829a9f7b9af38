/*
 * Calls two operations of the report server's SOAP catalog service through SoapHttpClientProtocol.
 * ListChildren returns the catalog items under a path, optionally recursively, and GetProperties
 * reads properties of one item. Each method hands its arguments in order to Invoke, which sends a
 * document/literal wrapped request in ServiceNamespace and deserialises the reply; CatalogItem
 * receives the returned items by XML element name. No service address is set here, so the caller
 * sets the inherited Url before calling.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace TalmeVio.Web.Repository.ReportingServices
{
    /// <summary>
    /// Client of the Reporting Services catalog web service (ReportService2010.asmx): the two
    /// calls the repository makes to list reports and read their properties.
    /// </summary>
    [WebServiceBinding(Name = "ReportingService2010Soap", Namespace = ReportingService2010.ServiceNamespace)]
    public class ReportingService2010 : SoapHttpClientProtocol
    {
        public const string ServiceNamespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        [SoapDocumentMethod(ServiceNamespace + "/ListChildren", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string ItemPath, bool Recursive)
        {
            // Invoke returns the reply's values as an object array; element 0 is the CatalogItems
            // array named by the return attribute.
            return (CatalogItem[])Invoke("ListChildren", new object[] { ItemPath, Recursive })[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "/GetProperties", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("Values")]
        public Property[] GetProperties(string ItemPath, Property[] Properties)
        {
            // Element 0 of the reply is the Values array, cast to Property[].
            return (Property[])Invoke("GetProperties", new object[] { ItemPath, Properties })[0];
        }
    }

    /// <summary>
    /// One item of the report server catalog.
    /// </summary>
    [XmlType(Namespace = ReportingService2010.ServiceNamespace)]
    public class CatalogItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string TypeName { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
