using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using LicenseStatus;

namespace LicenseEngine
{
	/// <summary>
	/// The loaded licence. The key that verifies a licence is not part of this build, so every
	/// licence read is rejected and the state stays InvalidLicense, as with no licence file.
	/// </summary>
	public static class Instance
	{
		private static LoadedLicense _license = new LoadedLicense();

		/// <summary>
		/// Reads the licence file; one that cannot be verified leaves the state invalid.
		/// </summary>
		public static void Load(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			try
			{
				LoadFromByteArray(data);
			}
			catch (LicenseException)
			{
				_license = new LoadedLicense();
			}
		}

		/// <summary>
		/// Installs a licence from its bytes; throws when they do not verify, keeping the old state.
		/// </summary>
		public static void LoadFromByteArray(byte[] data)
		{
			throw new LicenseException(typeof(Instance), null, "The licence could not be verified.");
		}

		/// <summary>
		/// The key sent with a licence request; it is held in the protected string table.
		/// </summary>
		public static byte[] GetKeyBytes()
		{
			return System.Text.Encoding.Unicode.GetBytes(StringTable.CryptoProvider.GetString(1662));
		}

		public static LoadedLicense GetLicense()
		{
			return _license;
		}
	}

	public class LoadedLicense
	{
		private readonly Dictionary<string, object> _info = new Dictionary<string, object>();

		public Dictionary<string, object> GetInfoByKey()
		{
			return _info;
		}

		public Licensed GetLoadedLicense()
		{
			return Licensed.InvalidLicense;
		}
	}
}
