using System.Net;
using System.Text;
using System.Xml;

namespace TalmeVio.Xml
{
   /// <summary>
   /// Text checks for values written into XML documents.
   /// </summary>
   public static class Validation
   {
      /// <summary>
      /// Decodes entity and character references ("A&amp;amp;B" is "A&amp;B", "&amp;#233;" is "é").
      /// </summary>
      public static string UnescapeUnicode(string value)
      {
         return value == null ? null : WebUtility.HtmlDecode(value);
      }

      /// <summary>
      /// Replaces each character that XML cannot hold (control characters other than tab, line feed and carriage return)
      /// with <paramref name="replacement"/>.
      /// </summary>
      public static string ReplaceInvalidControlCharacters(string value, char replacement)
      {
         if (string.IsNullOrEmpty(value))
            return value;
         var sb = new StringBuilder(value.Length);
         for (int i = 0; i < value.Length; i++)
         {
            char c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
               sb.Append(c).Append(value[++i]);
               continue;
            }
            sb.Append(XmlConvert.IsXmlChar(c) ? c : replacement);
         }
         return sb.ToString();
      }
   }
}
