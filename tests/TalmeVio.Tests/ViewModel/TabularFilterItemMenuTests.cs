using System;
using System.Linq;
using System.Runtime.Serialization;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.ViewModel.Tabular;
using Xunit;

namespace TalmeVio.Tests.ViewModel
{
	public class TabularFilterItemMenuTests
	{
		[Fact]
		public void ALessThanPickedFromTheFilterItemMenuIsLessThan()
		{
			// The menu and the operator setter read nothing of the editor's report, so the editor is taken unbuilt.
			var editor = (TabularReportEditorViewModel)FormatterServices.GetUninitializedObject(typeof(TabularReportEditorViewModel));
			var item = new DoubleNullFilterItem();

			var entry = editor.GetFilterItemMenu(item).Single(kv => kv.Key.StartsWith("< ", StringComparison.Ordinal));
			editor.SetFilterItemOperator(item, entry.Value);

			Assert.Equal(TalmeVio.ComparisonOperators.LessThan, item.Operator);
		}
	}
}
