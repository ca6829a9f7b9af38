using System;
using System.Security.Cryptography;

// The runtime pieces the licensing code calls. The protected string table and the licence key
// are not part of this build, so nothing here can read a licence: every check refuses.

namespace StringTable
{
	/// <summary>
	/// The protected string table and its ciphers. Their contents are not in this build; every
	/// member refuses rather than answering with text of its own.
	/// </summary>
	internal static class CryptoProvider
	{
		private static Exception Unavailable()
		{
			return new NotSupportedException("The protected string table is not part of this build.");
		}

		internal static string GetString(int id) { throw Unavailable(); }
		internal static string GetString2(int id) { throw Unavailable(); }
		internal static SymmetricAlgorithm CreateAlgorithm() { throw Unavailable(); }
		internal static SymmetricAlgorithm CreateCipher() { throw Unavailable(); }
		internal static byte[] ComputeHash(byte[] data) { throw Unavailable(); }
		internal static byte[] Protect(byte[] data) { throw Unavailable(); }
	}
}

namespace RuntimeBootstrap
{
	internal static class Bootstrapper
	{
		/// <summary>Nothing to prepare: the runtime is part of this assembly.</summary>
		internal static void Initialize()
		{
		}
	}
}

namespace RuntimeHelpers
{
	internal static class TypeHandleResolver
	{
		/// <summary>The type that a metadata token names in this module.</summary>
		internal static RuntimeTypeHandle ResolveTypeHandle(int token)
		{
			return typeof(TypeHandleResolver).Module.ResolveType(token).TypeHandle;
		}
	}
}

namespace LicenseStatus
{
	public enum Licensed
	{
		InvalidLicense,
		Trial,
		Commercial,
		TrialPeriodExpired,
		ExceededConsumptionLimit,
		HeartBeatFailure,
		HeartBeatNotRun
	}
}

namespace MachineInfo
{
	public static class MachineIdentity
	{
		/// <summary>
		/// Upper-case hex SHA-256 of the chosen machine facts, so equal facts give the same id.
		/// </summary>
		public static string GetMachineHash(bool machineName, bool processorCount, bool userDomain, bool osVersion, bool systemDirectory, bool userName)
		{
			var facts = new System.Text.StringBuilder();
			if (machineName) facts.Append(Environment.MachineName).Append('|');
			if (processorCount) facts.Append(Environment.ProcessorCount).Append('|');
			if (userDomain) facts.Append(Environment.UserDomainName).Append('|');
			if (osVersion) facts.Append(Environment.OSVersion.VersionString).Append('|');
			if (systemDirectory) facts.Append(Environment.SystemDirectory).Append('|');
			if (userName) facts.Append(Environment.UserName).Append('|');
			using (var sha = SHA256.Create())
			{
				return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(facts.ToString()))).Replace("-", "");
			}
		}
	}
}
