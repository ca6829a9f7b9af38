using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalmeVio.Data.MultidimensionalQuery.CalculationReaders;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	/// <summary>
	/// Resolves MDX calculations against the cell context of a calculation reader: finds where a
	/// hierarchy sits in the context (axis tuple or filter), its current and default members, and
	/// the members a calculation names. Evaluating an MDX expression on the client is not
	/// available in this build; those calls throw NotSupportedException.
	/// </summary>
	internal class MdxResolver<TMember, TKey>
		where TMember : IMember<TKey>
		where TKey : IEquatable<TKey>
	{
		// A whole chain of [bracketed] or &[key] parts joined by dots, e.g. [Date].[Year].&[2020],
		// not followed by a hierarchy or level function.
		static readonly Regex MemberChain = new Regex(@"(?<![.\]]\s*)&?\[(?:[^\]]|\]\])*\](?:\s*\.\s*&?\[(?:[^\]]|\]\])*\])+(?!\s*\.\s*(?:&?\[|(?:CurrentMember|DefaultMember|Members|AllMembers|Levels)\b))", RegexOptions.IgnoreCase);

		readonly string[] _filterDimensionality;
		readonly string[][] _dimensionality;
		readonly Dictionary<string, TMember> _additionalFilters;

		internal CalculationReaderBase<TMember, TKey> Reader { get; }
		internal ReportToTupleQueryConvertor<TMember, TKey> Convertor => Reader.Convertor;

		internal MdxResolver(CalculationReaderBase<TMember, TKey> reader, string[] filterDimensionality, string[][] dimensionality, Dictionary<string, TMember> additionalFilters)
		{
			Reader = reader;
			_filterDimensionality = filterDimensionality ?? Array.Empty<string>();
			_dimensionality = dimensionality ?? Array.Empty<string[]>();
			_additionalFilters = additionalFilters;
		}

		/// <summary>
		/// (axis, position) of the hierarchy in the axis tuples; (-1, filter index) when it is a
		/// filter; (-1, -1) when the context does not hold it.
		/// </summary>
		internal (int, int) GetTupleIndexOf(string hierarchy)
		{
			var cmp = Convertor.UniqueNameComparer;
			for (int a = 0; a < _dimensionality.Length; ++a)
				for (int t = 0; t < _dimensionality[a].Length; ++t)
					if (cmp.Equals(_dimensionality[a][t], hierarchy))
						return (a, t);
			for (int f = 0; f < _filterDimensionality.Length; ++f)
				if (cmp.Equals(_filterDimensionality[f], hierarchy))
					return (-1, f);
			return (-1, -1);
		}

		internal string GetHierarchyFromUserUniqueName(string hierarchy, bool throwIfNotFound)
			=> Convertor.GetHierarchyFromUserUniqueName(hierarchy, throwIfNotFound);

		internal string GetLevelFromUserUniqueName(string level, bool throwIfNotFound)
			=> Convertor.GetLevelFromUserUniqueName(level, throwIfNotFound);

		internal (string, TMember) GetMemberInfo(MdxMemberFromMdx<TMember, TKey> member)
			=> Convertor.GetMemberInfoFromUserUniqueName(member.UniqueName);

		/// <summary>
		/// The member of the hierarchy in the cell: from the axis tuple, else the filter, else the
		/// extra filters, else the hierarchy's default member.
		/// </summary>
		internal TMember CurrentMember(string hierarchy, TMember[] filters, TMember[][] tuples)
		{
			var (tup, mem) = GetTupleIndexOf(hierarchy);
			if (tup != -1)
				return tuples[tup][mem];
			if (mem != -1 && filters != null && mem < filters.Length)
				return filters[mem];
			if (_additionalFilters != null && _additionalFilters.TryGetValue(hierarchy, out var extra))
				return extra;
			return DefaultMember(hierarchy);
		}

		internal TMember DefaultMember(string hierarchy)
		{
			string un = Convertor.GetDefaultMemberForEmptySelections(Axes.Filters, hierarchy);
			return Convertor.GetMemberInfoFromUniqueName(un).Item2;
		}

		/// <summary>
		/// The member names a calculation refers to, outside its quoted strings; hierarchy
		/// references (followed by CurrentMember, Members and the like) are left out.
		/// </summary>
		internal IEnumerable<string> GetMembers(string mdx)
		{
			return MdxResolver.ExtractStrings(mdx ?? string.Empty)
				.Where(s => !s.Item1)
				.SelectMany(s => MemberChain.Matches(s.Item2).Cast<Match>().Select(m => m.Value))
				.Distinct(Convertor.UniqueNameComparer)
				.ToList();
		}

		internal CellInfo CalculateCell(string mdx, TMember[] filters, TMember[][] tuples, int depth, CalcualtionModes mode)
			=> throw NotAvailable(mdx);

		internal MdxSet<TMember, TKey> CalculateSet(string mdx, TMember[] filters)
			=> throw NotAvailable(mdx);

		internal string[] CalculateDimensionality(string mdx, TMember[] filters)
			=> throw NotAvailable(mdx);

		internal void Parse(string mdx, SessionCalculationType type)
			=> throw NotAvailable(mdx);

		static Exception NotAvailable(string mdx)
			=> new NotSupportedException("Client-side MDX calculations are not available in this build: " + mdx);
	}
}
