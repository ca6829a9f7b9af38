/*
 * Checks that the calculation resolver replaces a grid cell name in a formula with its pinned
 * tuple exactly once, and leaves text without a leading equals sign unchanged.
 */
using System.Threading.Tasks;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.View;
using Xunit;

namespace TalmeVio.Tests.View
{
	public class CalculationResolverTests
	{
		[Fact]
		public void CellNamesBecomeTuplesOnceAndOnlyInAFormula()
		{
			// The pinned tuple "()$C2" holds the cell's own name, which is not replaced again.
			var resolver = new CalculationResolver("(", ")", true) { EnteredFormula = "=C2*2" };
			resolver.GridCells.Add(new CalculationResolver.GridCell("C2,2,0,N,Y"));
			// If resolution keeps replacing its own output, the five-second wait returns false and
			// the test fails instead of hanging.
			Assert.True(Task.Run(() => resolver.ResolveFormula(new Grid(), Axes.Columns)).Wait(5000));
			Assert.Equal("=()$C2*2", resolver.ResolvedFormula);

			resolver.EnteredFormula = "C2";
			resolver.ResolveFormula(new Grid(), Axes.Columns);
			Assert.Equal("C2", resolver.ResolvedFormula);
		}
	}
}
