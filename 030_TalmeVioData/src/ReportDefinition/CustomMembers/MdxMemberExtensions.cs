using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TalmeVio.Data.ReportDefinition.CustomMembers
{
    public static class MdxMemberExtensions
    {
        private static readonly Regex MemberPattern = new Regex(@"\[(?:[^\]]|\]\])+\](?:\.&?\[(?:[^\]]|\]\])+\])+");

        /// <summary>
        /// The member unique names (two or more bracketed parts, e.g. [Measures].[Sales]) in an
        /// MDX expression, in the order they appear.
        /// </summary>
        public static List<string> GetMdxMembers(this string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return new List<string>();
            return MemberPattern.Matches(expression).Cast<Match>().Select(m => m.Value).ToList();
        }
    }
}
