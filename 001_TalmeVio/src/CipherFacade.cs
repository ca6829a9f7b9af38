/*
 * Runs a byte array through a CubedLicenseProvider.KeyedTransformer keyed by the given string.
 * Each call builds a new transformer and returns the transformed bytes.
 */
using System.Security.Cryptography;
using System.IO.MemoryMappedFiles;
using TalmeVio.Web.Licensing;
using RuntimeHelpers;
using System.Web;
using StringTable;
using System.Resources;
using TalmeVio.Web.Licensing.WebLicenseService;
using LicenseCrypto;
using LicenseStorage;
using ActivationGuard;

internal class CipherFacade
{
	public static byte[] ApplyCipher(string e, byte[] i)
	{
		CubedLicenseProvider.KeyedTransformer r = new CubedLicenseProvider.KeyedTransformer(e);
		return r.Transform(i);
	}
}
