using System.Collections.Generic;
using System.Diagnostics;

namespace TalmeVio.SpreadsheetFunctions
{
    /// <summary>
    /// Used to manage a list of calculated/with members
    /// </summary>
    [DebuggerDisplay("{UniqueName} = {Mdx}")]
    public struct WithMember
    {
        /// <summary>
        /// Either MemberUniqueNames or Mdx carries the content. The ranking builder uses the member
        /// names when they are present and ignores Mdx in that case.
        /// </summary>
        readonly string m_UniqueName;
        readonly string m_Mdx;
        readonly List<string> m_MemberUniqueNames;
        readonly bool m_isSet;
        readonly string m_Caption;
        readonly bool m_IsDax;

        /// <summary>
        /// Constructor
        /// </summary>
        public WithMember(string UniqueName, string Mdx, List<string> MemberUniqueNames, bool isSet, string cap = null, bool isDax = false)
        {
            m_UniqueName = UniqueName;
            m_Mdx = Mdx;
            m_MemberUniqueNames = MemberUniqueNames;
            m_isSet = isSet;
            m_Caption = cap;
            m_IsDax = isDax;
        }

        /// <summary>
        /// Unique identifier of the member
        /// </summary>
        public string UniqueName => m_UniqueName;

        /// <summary>
        /// Mdx Statement of the member
        /// </summary>
        public string Mdx => m_Mdx;

        /// <summary>
        /// Unique Member names that define the member
        /// </summary>
        public List<string> MemberUniqueNames => m_MemberUniqueNames;

        /// <summary>
        /// Whether or not this is a set, or a single member
        /// </summary>
        public bool IsSet => m_isSet;

        /// <summary>
        /// Caption is used as the measure name when a DAX measure is created, and may be null for
        /// MDX members.
        /// </summary>
        public string Caption => m_Caption;

        /// <summary>
        /// When true, Mdx holds a DAX expression rather than MDX, and IsSet is not consulted.
        /// </summary>
        public bool IsDax => m_IsDax;
    }
}
