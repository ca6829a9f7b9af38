/*
 * Checks that setting a SearchType the combo box cannot show falls back to StartsWith. The private
 * ddlbType is reached by reflection and filled only with items that have no Not variants.
 */
using System.Reflection;
using System.Windows.Forms;
using TalmeVio.Excel.UserInterface.Controls;
using Xunit;

namespace TalmeVio.Tests.Excel {
  public class MemberSearchCriteriaTests {
    [Fact]
    public void ASavedNotTypeWithoutTheProvidersNotItemsSelectsStartsWith() {
      using (var criteria = new MemberSearchCriteria()) {
        // The four items a provider without "Not" gets.
        var types = (ComboBox)typeof(MemberSearchCriteria).GetField("ddlbType", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(criteria);
        types.Items.AddRange(new object[] { "Starts with", "Exact match", "Contains", "Ends with" });

        // NotContains has no matching item among those four.
        criteria.SearchType = SearchStringTypes.NotContains;

        Assert.Equal(SearchStringTypes.StartsWith, criteria.SearchType);
      }
    }
  }
}
