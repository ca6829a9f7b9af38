using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Xml;
using TalmeVio.WebServiceClient.TalmeVioMapping;

namespace TalmeVio.WebServiceClient
{
    /// <summary>
    /// Makes the clients of the web services; the endpoints come from the client configuration.
    /// </summary>
    public static class ClientFactory
    {
        /// <summary>Send timeout given to the clients made here (the user's web service send timeout).</summary>
        public static TimeSpan SendTimeout { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>Joins a site url and a service path with one slash between.</summary>
        public static string CombinePath(string url, string service)
        {
            return url.EndsWith("/") ? url + service : url + "/" + service;
        }

        /// <summary>Client of the site's mapping service (place name sets).</summary>
        public static MapServerClient GetTalmeVioMappingClient()
        {
            var client = new MapServerClient();
            client.Endpoint.Binding.SendTimeout = SendTimeout;
            return client;
        }

        /// <summary>
        /// Asks the mapping service for the place name sets with a plain SOAP request to the configured endpoint,
        /// for when the WCF client cannot connect.
        /// </summary>
        public static PlaceNameSetFolder GetPlaceCodesUsingWebRequest(string company, string cultureCode)
        {
            Uri address;
            using (var client = new MapServerClient())
                address = client.Endpoint.Address.Uri;

            var body = new StringBuilder();
            using (var w = XmlWriter.Create(body, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("s", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
                w.WriteStartElement("s", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
                w.WriteStartElement("GetPlaceNameSets", "http://tempuri.org/");
                w.WriteElementString("CompanyName", "http://tempuri.org/", company);
                w.WriteElementString("CultureName", "http://tempuri.org/", cultureCode);
                w.WriteEndDocument();
            }

            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/IMapServer/GetPlaceNameSets\"");
            request.UseDefaultCredentials = true;
            request.Timeout = SendTimeout > TimeSpan.FromMilliseconds(int.MaxValue) ? System.Threading.Timeout.Infinite : (int)SendTimeout.TotalMilliseconds;
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (Stream s = request.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);

            using (var response = request.GetResponse())
            using (var reader = XmlReader.Create(response.GetResponseStream()))
            {
                if (!reader.ReadToFollowing("GetPlaceNameSetsResult", "http://tempuri.org/"))
                    return null;
                return (PlaceNameSetFolder)new DataContractSerializer(typeof(PlaceNameSetFolder), "GetPlaceNameSetsResult", "http://tempuri.org/").ReadObject(reader);
            }
        }
    }
}
