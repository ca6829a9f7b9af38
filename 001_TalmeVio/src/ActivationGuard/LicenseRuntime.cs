using System;
using System.ComponentModel;

namespace ActivationGuard
{
	internal partial class CubedLicenseProvider : LicenseProvider
	{
		internal static readonly object SyncRoot = new object();

		/// <summary>The licence cipher key and IV; they are not part of this build.</summary>
		internal static byte[] CipherKey;
		internal static byte[] CipherIV;

		// The fixed words of the xorshift state (Marsaglia's xor128 starting values).
		internal const UInt32 SeedWord1 = 362436069;
		internal const UInt32 SeedWord2 = 521288629;
		internal const UInt32 SeedWord3 = 88675123;

		internal delegate void kRXXhsLKXMIM29Tgyx(object sender, ActivateCompletedEventArgs e);

		internal class LicenseStateHolder
		{
		}

		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			License license = Process(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
			if (license == null && allowExceptions)
				throw new LicenseException(type, instance);
			return license;
		}

		/// <summary>
		/// Checks a licence for the type. No licence can be verified in this build, so there is
		/// never one to return.
		/// </summary>
		internal License Process(LicenseContext context, Type type, object instance, bool allowExceptions, bool flag1, bool flag2, bool flag3, string text1, string text2, byte[] request, bool flag4, bool validateOnly, bool respond)
		{
			return null;
		}
	}
}
