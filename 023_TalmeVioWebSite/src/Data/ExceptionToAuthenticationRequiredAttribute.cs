using System;

namespace TalmeVio.Web.Site.Data
{
	/// <summary>
	/// Marks a token-cache method whose failure means the user has to sign in again; the method
	/// body handles and logs its own exceptions.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ExceptionToAuthenticationRequiredAttribute : Attribute
	{
	}
}
