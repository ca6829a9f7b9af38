/*
 * Passes license requests to CubedLicenseProvider.Process while holding the provider's SyncRoot
 * lock, and encrypts or decrypts payloads in CBC mode with the provider's static key and IV.
 * IsValidRequest and ExecuteForResponse call Process with the same arguments except for the last
 * two flags. ExecuteForResponse empties the static ResponseBytes field, runs Process, then returns
 * whatever that field holds.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.IO.MemoryMappedFiles;
using TalmeVio.Web.Licensing;
using RuntimeHelpers;
using System.Web;
using StringTable;
using System.Resources;
using TalmeVio.Web.Licensing.WebLicenseService;
using LicenseStorage;
using ActivationGuard;

namespace LicenseCrypto
{
	internal class LicenseHelper
	{
		public static bool IsValidRequest(byte[] e)
		{
			lock (CubedLicenseProvider.SyncRoot)
			{
				// A request counts as valid when Process returns any non-null result.
				return new CubedLicenseProvider().Process(null, System.Type.GetTypeFromHandle(RuntimeHelpers.TypeHandleResolver.ResolveTypeHandle(33554491)), null, true, false, false, false, "", "", e, false, true, false) != null;
			}
		}
		public static byte[] ExecuteForResponse(byte[] e)
		{
			// Emptying the field first means that if Process never sets it, the caller gets an
			// empty array rather than an earlier response.
			ResponseBytes = new byte[0];
			lock (CubedLicenseProvider.SyncRoot)
			{
				new CubedLicenseProvider().Process(null, System.Type.GetTypeFromHandle(RuntimeHelpers.TypeHandleResolver.ResolveTypeHandle(33554491)), null, true, false, false, false, "", "", e, false, false, true);
			}
			return ResponseBytes;
		}
		public static byte[] EncryptPayload(byte[] e)
		{
			byte[] m = e;
			byte[] t = m;
			// CBC mode and the shared key and IV match DecryptPayload, so its output decrypts
			// there.
			SymmetricAlgorithm u = StringTable.CryptoProvider.CreateAlgorithm();
			u.Mode = System.Security.Cryptography.CipherMode.CBC;
			ICryptoTransform v = u.CreateEncryptor(CubedLicenseProvider.CipherKey, CubedLicenseProvider.CipherIV);
			System.IO.MemoryStream m1 = new System.IO.MemoryStream();
			CryptoStream v1 = new CryptoStream(m1, v, CryptoStreamMode.Write);
			v1.Write(t, 0, t.Length);
			// FlushFinalBlock writes the last, padded block; without it the output would be short.
			v1.FlushFinalBlock();
			m = m1.ToArray();
			m1.Close();
			return m;
		}
		public static byte[] DecryptPayload(byte[] e)
		{
			// Any failure, such as the wrong key or bad padding, is swallowed and the method
			// returns null.
			try
			{
				byte[] m = e;
				SymmetricAlgorithm t = StringTable.CryptoProvider.CreateAlgorithm();
				t.Mode = System.Security.Cryptography.CipherMode.CBC;
				ICryptoTransform u = t.CreateDecryptor(CubedLicenseProvider.CipherKey, CubedLicenseProvider.CipherIV);
				System.IO.MemoryStream m1 = new System.IO.MemoryStream();
				CryptoStream v = new CryptoStream(m1, u, CryptoStreamMode.Write);
				v.Write(m, 0, m.Length);
				v.FlushFinalBlock();
				byte[] o = m1.ToArray();
				m1.Close();
				v.Close();
				return o;
			}
			catch
			{
			}
			return null;
		}
		public static byte[] GetProtectedKey()
		{
			// Returns the key bytes after passing them through CryptoProvider.Protect.
			return StringTable.CryptoProvider.Protect(GetKeyBytes());
		}
		internal static byte[] GetKeyBytes()
		{
			// The key bytes are the UTF-16 encoding of string-table entry 1662.
			return Encoding.Unicode.GetBytes(StringTable.CryptoProvider.GetString(1662));
		}
		/// <summary>
		/// Starts empty, so a read before any request gives a zero-length array.
		/// </summary>
		internal static byte[] ResponseBytes = new byte[0];
	}
}
