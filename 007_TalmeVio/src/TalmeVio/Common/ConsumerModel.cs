namespace TalmeVio.Common;

using System.Security.Cryptography;

using System.Security.Principal;
using System.Web.Services;
using System.ServiceModel;
using System.Management;
using TalmeVio.Excel.Licensing.Structs;

/// <summary>
/// Sends license data to a remote licensing endpoint.
/// </summary>
internal static class ConsumerModel
{
    /// <summary>Licensing system proprietary method - not for general use.</summary>
	public static byte[] PatchSerializer(string remoteEndpoint, byte[] data)
	{
		// A new proxy is created for each call. The reply bytes are returned as is, and call
		// failures reach the caller.
		Account.InstanceDispatcher proxy = new Account.InstanceDispatcher(remoteEndpoint);

		byte[] retData = proxy.AssetGetter(data);

		return retData;
	}
}
