using System.Collections.Generic;
using System.Linq;
using System.Text;

using TalmeVio.Data.ReportDefinition;

using Dimension = TalmeVio.Data.ReportDefinition.Dimension;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
	/// <summary>
	/// Base of the FROM and WHERE clauses: both are made from the slicer (filter) axis, given as
	/// its hierarchies or as its member sets.
	/// </summary>
	abstract class FromWhereClauseBase : MdxSet
	{
		internal FromWhereClauseBase(Query query)
			: base(query) { }

		public IEnumerable<Dimension> Dimensions { get; set; }

		public MemberSetCollection MemberSets { get; set; }

		public bool AlwaysIncludeMeasures { get; set; }

		/// <summary>
		/// The slicer hierarchies that the FROM clause restricts in a sub-select (only with the
		/// SubSelect where-clause style).
		/// </summary>
		protected IEnumerable<Dimension> DimensionsToWriteInFromClause
		{
			get { return Dimensions ?? Enumerable.Empty<Dimension>(); }
		}
	}

	/// <summary>
	/// Generates the WHERE clause (the slicer tuple) of an MDX statement.
	/// </summary>
	class WhereClause : FromWhereClauseBase
	{
		internal WhereClause(Query query)
			: base(query) { }

		public bool IncludeWhereKeyword { get; set; }

		protected override void WriteSet(StringBuilder sbMdx)
		{
			var sb = new StringBuilder();
			bool written;
			if (Dimensions == null)
			{
				// Member sets: the slicer is the set the axis makes.
				var set = MemberSets?.Parent is Axis axis ? MdxGenerator.GetSelectClause(m_Query, axis, false) : null;
				written = set != null;
				if (written) set.WriteMdx(sb);
			}
			else
			{
				var style = m_Query.Report.WhereClauseStyle;
				// With the SubSelect style the FROM clause restricts the hierarchies, so only the
				// measure stays in the slicer.
				var dims = style == WhereClauseStyles.SubSelect
					? Dimensions.Where(d => d.DimensionType == DimensionTypes.Measures)
					: Dimensions;
				bool withMembers = style == WhereClauseStyles.WithMembers;
				written = AddTupleClause(sb, dims, "(", ")", AlwaysIncludeMeasures, !withMembers, withMembers);
			}
			if (!written)
				return;
			if (IncludeWhereKeyword)
				sbMdx.Append(" Where ");
			sbMdx.Append(sb);
		}
	}

	/// <summary>
	/// A sub-select: FROM ( SELECT set On 0, ... FROM inner ), nested to any depth.
	/// </summary>
	class SubSelect : MdxSet
	{
		internal SubSelect(Query query)
			: base(query)
		{
			SelectClauses = new List<MdxSet>();
		}

		public List<MdxSet> SelectClauses { get; private set; }

		public SubSelect NestedSubSelect { get; set; }

		/// <summary>
		/// The report's slicer is repeated inside this sub-select.
		/// </summary>
		public bool UseReportWhereClause { get; set; }

		protected override void WriteSet(StringBuilder sbMdx)
		{
			sbMdx.Append(" From ( Select ");
			for (int i = 0; i < SelectClauses.Count; i++)
			{
				if (i > 0) sbMdx.Append(", ");
				SelectClauses[i].WriteMdx(sbMdx);
				sbMdx.Append(" On " + i.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			if (NestedSubSelect != null)
				NestedSubSelect.WriteMdx(sbMdx);
			else
				sbMdx.Append(FromClause.GetCubeFromClause(m_Query));
			if (UseReportWhereClause)
				MdxGenerator.GetWhereClause(m_Query, m_Query.Report.Axes[Axes.Filters], false, true).WriteMdx(sbMdx);
			sbMdx.Append(" ) ");
		}
	}
}
