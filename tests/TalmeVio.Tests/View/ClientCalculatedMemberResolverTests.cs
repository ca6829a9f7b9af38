using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View.Grids.ExternalMemberResolution;
using Xunit;
using Grid = TalmeVio.Model.Grid;

namespace TalmeVio.Tests.View
{
	public class ClientCalculatedMemberResolverTests
	{
		[Fact]
		public void AColumnCalcWithIndependentFormulasReadsThemDownItsOwnColumn()
		{
			var book = StandInWorkbook.Create(out var de);
			var sheet = book.Worksheets[0];

			// Four data columns and two data rows; the calculated member is the third column (position 2).
			var grid = new Grid { MembersOnColumns = new List<MemberInfoList> { Members("[Year]", 4) }, MembersOnRows = new List<MemberInfoList> { Members("[Product]", 2) } };
			// Cells is indexed by row, then column, so origin.Y is the first data row and origin.X
			// + 2 is the calc's column.
			Point origin = grid.GetDataOrigin();
			sheet.Cells[origin.Y, origin.X + 2].FormulaR1C1 = "=RC[-1]*2";
			sheet.Cells[origin.Y + 1, origin.X + 2].FormulaR1C1 = "=RC[-2]+1";

			var calc = new ClientCalculatedMember(new List<string> { "[Year].[M2]" }, "[Measures].[Calc]", "Calc") { IsIndependentFormulas = true };
			var resolver = ClientCalculatedMemberResolver.Create(calc, 1033);
			// IndependentFormulasPosition 2 matches the column the two formulas were written to.
			var insertion = new ClientCalculatedMemberResolver.ClientCalculatedMemberInsertion(2, 1) { IndependentFormulasPosition = 2 };
			typeof(ExternalMemberResolver).GetField("m_Axis", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(resolver, Axes.Columns);
			typeof(ExternalMemberResolver).GetField("m_Insertions", BindingFlags.Instance | BindingFlags.NonPublic)
				.SetValue(resolver, new List<ExternalMemberResolver.ExternalMemberInsertion> { insertion });

			resolver.AfterResolution(de, grid, sheet);

			// One formula per data row, taken from the calc's column.
			Assert.Equal(new[] { "=RC[-1]*2", "=RC[-2]+1" }, insertion.Formulas);
		}

		private static MemberInfoList Members(string hierarchy, int count)
		{
			var list = new MemberInfoList(hierarchy);
			// Names run from M0 to M(count-1), so position 2 of the four Year members is
			// [Year].[M2], the member the calc names.
			for (var i = 0; i < count; i++) list.Add(new TalmeVio.Data.MemberInfo(hierarchy + ".[M" + i + "]", "M" + i, 0, MemberDisplayInfo.None, null));
			return list;
		}
	}
}
