// Stand-in for the framework's System.Web.Security.AntiXss.AntiXssEncoder (System.Web 4.5), which Mono's System.Web
// lacks: 023 HtmlSerialiser's CssEncode and HtmlAttributeEncode call it by its full name. Compiled into the library
// (TalmeVio.csproj) and internal, it is the type those two calls bind to; it encodes as the framework's encoder does
// (letters and digits kept, everything else escaped), so the serialiser's output means the same.
using System.Globalization;
using System.Text;

namespace System.Web.Security.AntiXss
{
	internal static class AntiXssEncoder
	{
		/// <summary>A CSS value: letters and digits are kept, every other character becomes a backslash and six hex digits.</summary>
		public static string CssEncode(string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			var sb = new StringBuilder(input.Length);
			for (int i = 0; i < input.Length; i++)
			{
				if (IsAsciiLetterOrDigit(input[i]))
					sb.Append(input[i]);
				else
					sb.Append('\\').Append(CodePoint(input, ref i).ToString("X6", CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		/// <summary>An XML attribute value: letters, digits and , . - _ are kept, markup characters become named entities and every
		/// other character a numeric one.</summary>
		public static string XmlAttributeEncode(string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;
			var sb = new StringBuilder(input.Length);
			for (int i = 0; i < input.Length; i++)
			{
				char c = input[i];
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&apos;"); break;
					default:
						if (IsAsciiLetterOrDigit(c) || c == ',' || c == '.' || c == '-' || c == '_')
							sb.Append(c);
						else
							sb.Append("&#").Append(CodePoint(input, ref i).ToString(CultureInfo.InvariantCulture)).Append(';');
						break;
				}
			}
			return sb.ToString();
		}

		static bool IsAsciiLetterOrDigit(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

		/// <summary>The code point at <paramref name="i"/>; a surrogate pair counts as one (and moves <paramref name="i"/> past it).</summary>
		static int CodePoint(string s, ref int i)
		{
			if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
				return char.ConvertToUtf32(s[i], s[++i]);
			return s[i];
		}
	}
}
