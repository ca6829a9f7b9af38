using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using TalmeVio.WebServiceClient.Repository;

namespace TalmeVio.Excel.UserInterface
{
	/// <summary>
	/// Opens the web site's repository service for the add-in.
	/// </summary>
	public static class WebServiceClient
	{
		/// <summary>
		/// A client of "{website}/WebServices/RepositoryServer.svc"; the caller disposes it.
		/// </summary>
		public static RepositoryServerClient GetRepositoryClient(string website)
		{
			string url = website.TrimEnd('/') + "/WebServices/RepositoryServer.svc";
			var binding = new BasicHttpBinding(url.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
				? BasicHttpSecurityMode.Transport
				: BasicHttpSecurityMode.None);
			binding.MaxReceivedMessageSize = int.MaxValue;
			binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
			return new RepositoryServerClient(binding, new EndpointAddress(url));
		}
	}
}
