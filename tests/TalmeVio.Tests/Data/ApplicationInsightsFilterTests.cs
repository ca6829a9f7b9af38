using TalmeVio.Data.ApplicationInsights;
using TalmeVio.Data.TabularDefinition;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class ApplicationInsightsFilterTests
	{
		// A value item that carries no comparison operator.
		class PlainValueItem : FilterItem<string>
		{
			public PlainValueItem(string value) : base("plainfilteritem", new StringVariable(value)) { }
		}

		static string GetJson(IFilterItem item)
		{
			var report = new TabularReport();
			report.SelectColumns.Add(new MetricColumn("", "requests/count", TabularAggregateTypes.Sum, "Requests"));
			report.WhereColumns.Add(new TableColumn("", "os") { Function = new TableFilter { Filter = new AndFilterItem { Items = { item } } } });
			return new TabularReportExecutor(null, report).GetJson();
		}

		// A value item with no comparison operator filters on equality.
		[Fact]
		public void AValueItemWithoutAnOperatorFiltersOnEquality()
		{
			Assert.Contains("\"filter\":\"(os eq 'Windows')\"", GetJson(new PlainValueItem("Windows")));
		}

		// substringof takes the searched-for text first and the field second.
		[Fact]
		public void AContainsItemPutsTheSearchedValueFirstInSubstringof()
		{
			Assert.Contains("\"filter\":\"(substringof('Win', os))\"", GetJson(new StringFilterItem(new StringVariable("Win")) { SearchType = SearchStringTypes.Contains }));
		}

		// The field stands on the left, so a less-than item reads "os lt value".
		[Fact]
		public void ALessThanItemFiltersOnLessThan()
		{
			Assert.Contains("\"filter\":\"(os lt '10')\"", GetJson(new IntFilterItem(new IntVariable(10)) { Operator = TalmeVio.ComparisonOperators.LessThan }));
		}
	}
}
