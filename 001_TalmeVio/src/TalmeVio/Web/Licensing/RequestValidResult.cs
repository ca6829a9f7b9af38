/*
 * Gives the outcome of checking a request: valid, an invalid license, or too many users.
 */
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;
using TalmeVio.Web.Licensing.WebLicenseService;
using LicenseStorage;

namespace TalmeVio.Web.Licensing
{
	public enum RequestValidResult
	{
		Valid,
		InvalidLicense,
		TooManyUsers
	}
}
