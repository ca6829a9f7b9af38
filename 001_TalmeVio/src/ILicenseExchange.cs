/*
 * Declares a WCF service contract with one operation, which takes request bytes and returns
 * response bytes.
 */
using System.ServiceModel;

[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
[ServiceContract]
public interface ILicenseExchange
{
	[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
	[OperationContract]
	byte[] ProcessRequest(byte[] data);
}
