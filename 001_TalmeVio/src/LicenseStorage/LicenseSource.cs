/*
 * Lists the sources a license may be loaded from: Inbuilt, ExternalAssembly and HDD.
 */
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;

namespace LicenseStorage
{
	internal enum LicenseSource
	{
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		Inbuilt,
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		ExternalAssembly,
		[System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
		HDD
	}
}
