using System;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Finds the members of a hierarchy whose property matches the search parameters, from the
	/// members rowset; each found member is copied into a metadata dictionary of the accessor.
	/// </summary>
	public class MemberSearcher
	{
		private readonly Func<Dictionary<string, string>> _createMetadataDictionary;

		public MemberSearcher(Func<Dictionary<string, string>> createMetadataDictionary)
		{
			_createMetadataDictionary = createMetadataDictionary;
		}

		public MemberProperty[] AdditionalProperties { get; set; }

		public List<Dictionary<string, string>> FoundMembers { get; } = new List<Dictionary<string, string>>();

		public void SearchMembers(DataAccessorBase accessor, Connection Conn, string Hierarchy, MemberSearchParameters parameters)
		{
			foreach (var row in accessor.SearchMembersOnClient(Conn, Hierarchy, parameters, AdditionalProperties))
			{
				var member = _createMetadataDictionary();
				foreach (var pair in row)
					member[pair.Key] = pair.Value;
				FoundMembers.Add(member);
			}
		}
	}

	/// <summary>
	/// The HIERARCHY_VISIBILITY restriction of the hierarchies rowset.
	/// </summary>
	public enum DimensionInclusions
	{
		VisibleDims = 1,
		HiddenDims = 2,
		AllDims = 3
	}

	/// <summary>
	/// PROPERTY_ORIGIN restriction values of the member properties rowset.
	/// </summary>
	public static class MemberPropertyOrigin
	{
		public const int UserDefined = 1;
	}

	/// <summary>
	/// Text checks for data read from a server.
	/// </summary>
	internal static class Validation
	{
		/// <summary>
		/// Drops the characters XML 1.0 does not allow (control characters, lone surrogates), so
		/// the text can be loaded as XML.
		/// </summary>
		internal static string FixUnicode(string text)
		{
			if (text == null)
				return null;
			var sb = new System.Text.StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
				{
					sb.Append(c).Append(text[++i]);
				}
				else if (System.Xml.XmlConvert.IsXmlChar(c))
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}
}
