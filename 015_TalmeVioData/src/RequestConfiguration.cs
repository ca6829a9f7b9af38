/*
 * Carries per-request options from the request helpers to the derived CheckConfig and
 * CreateRequest: the HTTP method (GET unless changed), Accept type, body data, headers, query
 * pairs, custom properties and a timeout. Default is one shared instance, which is one reason the
 * helpers clone before setting Accept.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace TalmeVio.Data
{
	public class RequestConfiguration
	{
		internal HttpMethod method = HttpMethod.Get;

		internal string accept;
		internal object data;
		internal string dataType;
		internal bool auth = true;
		internal bool useSession = true;
		internal bool getODataMetadata = false;

		// Used to add headers to request.
		internal Dictionary<string, string> headers;
		/// <summary>
		/// CsvRequest reads "HasHeaders" and "Delimiter" from here.
		/// </summary>
		internal Dictionary<string, string> customProperties;

		/// Name, value pairs added to the URL query string.
		internal Dictionary<string, string> query;

		/// <summary>
		/// In seconds; null makes SendRequest use 100.
		/// </summary>
		internal int? Timeout;
		public Connection connection;

		internal static RequestConfiguration Default
		{
			get { return _default; }
		}

		private static RequestConfiguration _default = new RequestConfiguration();

		/// <summary>
		/// The three dictionaries are copied into new instances, so edits to the clone's headers,
		/// query or custom properties leave the original intact; data and connection remain shared
		/// references.
		/// </summary>
		public RequestConfiguration Clone()
		{
			RequestConfiguration result = new RequestConfiguration
			{
				method = method,
				accept = accept,
				data = data,
				dataType = dataType,
				auth = auth,
				useSession = useSession,
				getODataMetadata = getODataMetadata,
				connection = connection
			};

			if (headers != null)
			{
				result.headers = new Dictionary<string, string>();
				foreach (KeyValuePair<string, string> kvp in headers)
					result.headers.Add(kvp.Key, kvp.Value);
			}

			if (customProperties != null)
			{
				result.customProperties = new Dictionary<string, string>();
				foreach (KeyValuePair<string, string> kvp in customProperties)
					result.customProperties.Add(kvp.Key, kvp.Value);
			}

			if (query != null)
			{
				result.query = new Dictionary<string, string>();
				foreach (KeyValuePair<string, string> kvp in query)
					result.query.Add(kvp.Key, kvp.Value);
			}

			return result;
		}
	}
}
