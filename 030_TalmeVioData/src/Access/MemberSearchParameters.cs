/*
 * Holds the criteria for a member search: the text value with its match type and case sensitivity,
 * and optionally the property and level to search, a level range, members to search below and an
 * axis to filter on.
 */
using System.Collections.Generic;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Access
{
    public class MemberSearchParameters
    {
        public string Level { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public SearchStringTypes SearchType { get; set; }
        public CaseSensitivities CaseSensitivity { get; set; }
        public string MinimumLevel { get; set; }
        public string MaximumLevel { get; set; }
        public List<string> SearchBelow { get; private set; }
        public Axis FilterAxis { get; set; }

        /// <summary>
        /// This short form leaves Property and Level null.
        /// </summary>
        public MemberSearchParameters(string value, SearchStringTypes searchType, CaseSensitivities caseSens) : this(property: null, value: value, searchType: searchType, caseSens: caseSens, level: null)
        { }

        public MemberSearchParameters(string property, string value, SearchStringTypes searchType, CaseSensitivities caseSens, string level)
        {
            Property = property;
            Value = value;
            SearchType = searchType;
            CaseSensitivity = caseSens;
            Level = level;
            // SearchBelow always starts as an empty list; callers fill it but cannot replace it.
            SearchBelow = new List<string>();
        }
    }

}
