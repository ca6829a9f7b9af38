// Stand-in for Microsoft.Security.Application.Encoder (AntiXSS). The framework's System.Web.Security.AntiXss
// encoder has no LDAP encoding, so the RFC 4515 filter escaping is done here.
using System.Text;

namespace Microsoft.Security.Application
{
	public static class Encoder
	{
		/// <summary>Escapes a value for an LDAP search filter: the filter's special characters, control characters
		/// and every non-ASCII byte (as UTF-8) become \xx.</summary>
		public static string LdapFilterEncode(string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			var sb = new StringBuilder(input.Length);
			foreach (char c in input)
			{
				if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '/' || c < 0x20 || c == 0x7f)
					sb.AppendFormat("\\{0:x2}", (int)c);
				else if (c > 0x7f)
					foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
						sb.AppendFormat("\\{0:x2}", b);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
