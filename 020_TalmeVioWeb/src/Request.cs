using System;
using System.Web;
using System.Linq;

namespace TalmeVio.Web
{
    public static class Request
    {
		/// <summary>
		/// True when the query-string key appears more than once in the raw URL.
		/// </summary>
		public static Boolean HasMultipleParameters(HttpRequest request, String key)
		{
			// QueryString joins repeated values with commas, so a repeated key always produces a
			// comma.
			var param = request.QueryString[key];

			// Can't have multiple if parameter can't contain a "," to begin with
			if (String.IsNullOrEmpty(param) || !param.Contains(','))
				return false;

			// dirty, dirty hack to work round the Microsoft code that turns
			// adjacent ";" ";"  into ";;"  NEWID(A6537F6AF72EC4673478E8837F24735E;;CONTEXT
			// This is unnecessarily difficult as HTTP can cope with both & and ; characters
			// but Microsoft treated ";" specially for no good reason to represent faulty code
			// that can't correctly handle"NameOne=Val1;NameTwo=Val2" format GET parameters

			// Let's see if we can find an occurance of "?KEY=" or "&KEY=" in the raw Url
			int index = request.RawUrl.IndexOf("?" + key + "=", StringComparison.CurrentCultureIgnoreCase);
			if (index == -1)
				index = request.RawUrl.IndexOf("&" + key + "=", StringComparison.CurrentCultureIgnoreCase);

			// Searches for a second "&key=" after the first one found, case-insensitively.
			if(request.RawUrl.IndexOf("&" + key + "=", index + 1, StringComparison.CurrentCultureIgnoreCase) == -1)
				return false;

			// Found two in the URL
			return true;
		}
	}
}
