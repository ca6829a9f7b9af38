using System.Collections.Generic;
using System.Globalization;
using System.Text;

using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	/// <summary>
	/// A set given as MDX text (an override, a member name, a tuple list), written as it stands.
	/// </summary>
	internal class StringFunction : MdxSet
	{
		internal StringFunction(Query query)
			: base(query)
		{
		}

		public string SetDefinition { get; set; }

		protected override void WriteSet(StringBuilder sbMdx)
		{
			sbMdx.Append(SetDefinition);
		}
	}

	/// <summary>
	/// A tuple of members (or, with "*" as separator, a crossjoin of sets) in brackets.
	/// </summary>
	internal class Tuple : MdxSet
	{
		internal Tuple(Query query)
			: base(query)
		{
			Members = new List<string>();
			SetSeperator = ",";
		}

		internal List<string> Members { get; private set; }

		internal string SetSeperator { get; set; }

		protected override void WriteSet(StringBuilder sbMdx)
		{
			sbMdx.Append("(" + string.Join(SetSeperator, Members) + ")");
		}
	}

	/// <summary>
	/// VisualTotals ( set ): totals of the members shown rather than of the whole hierarchy.
	/// </summary>
	internal class VisualTotalsFunction : MdxSetFunction
	{
		internal VisualTotalsFunction(Query query)
			: base(query)
		{
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			sbMdx.Append("VisualTotals ( ");
			InnerSet.WriteMdx(sbMdx);
			sbMdx.Append(" ) ");
		}
	}

	/// <summary>
	/// Union ( set1 , set2 [, ALL] ); ALL keeps duplicates.
	/// </summary>
	internal class UnionSetsFunction : MdxTwoSetFunction
	{
		internal UnionSetsFunction(Query query)
			: base(query, "Union")
		{
		}

		public bool All { get; set; }

		protected override void WriteTrailingArguments(StringBuilder sbMdx)
		{
			if (All)
				sbMdx.Append(" , ALL");
		}
	}

	/// <summary>
	/// Union of any number of sets, in order; a single set is written on its own.
	/// </summary>
	internal class UnionManySetsFunction : MdxSet
	{
		internal UnionManySetsFunction(Query query)
			: base(query)
		{
			Sets = new List<MdxSet>();
		}

		internal List<MdxSet> Sets { get; private set; }

		protected override void WriteSet(StringBuilder sbMdx)
		{
			if (Sets.Count == 1)
			{
				Sets[0].WriteMdx(sbMdx);
				return;
			}
			sbMdx.Append("Union ( ");
			for (int i = 0; i < Sets.Count; i++)
			{
				if (i > 0) sbMdx.Append(" , ");
				Sets[i].WriteMdx(sbMdx);
			}
			sbMdx.Append(" ) ");
		}
	}

	/// <summary>
	/// Count members of the inner set from Start: from the head (Subset) or, with Tail, counted
	/// back from the end.
	/// </summary>
	internal class SubsetFunction : MdxSetFunction
	{
		internal SubsetFunction(Query query)
			: base(query)
		{
		}

		public Subset.TakeFromPlaces TakeFrom { get; set; }

		public int Start { get; set; }

		public int Count { get; set; }

		internal void Init(Subset subset)
		{
			TakeFrom = subset.TakeFrom;
			Start = subset.Start.Value;
			Count = subset.Count.Value;
		}

		protected override void WriteSet(StringBuilder sbMdx)
		{
			string start = Start.ToString(CultureInfo.InvariantCulture), count = Count.ToString(CultureInfo.InvariantCulture);
			if (TakeFrom == Subset.TakeFromPlaces.Tail)
			{
				sbMdx.Append("Head ( Tail ( ");
				InnerSet.WriteMdx(sbMdx);
				sbMdx.Append(" , " + (Start + Count).ToString(CultureInfo.InvariantCulture) + " ) , " + count + " ) ");
			}
			else
			{
				sbMdx.Append("Subset ( ");
				InnerSet.WriteMdx(sbMdx);
				sbMdx.Append(" , " + start + " , " + count + " ) ");
			}
		}
	}
}
