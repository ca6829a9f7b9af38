/*
 * Builds a batched lookup query over three hierarchies and checks which further requests Match
 * lets join it. It also checks which positions IdentifyCommonMembers reports as shared by every
 * request in the batch.
 */
using System.Collections.Concurrent;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.Queries;
using Xunit;

namespace TalmeVio.Tests.Functions {
  public class LookupQueryTests {
    [Fact]
    public void ALookupJoinsABatchedQueryOnlyWhenItsCalculatedMembersFitAndSharedMembersAreFound() {
      var hiers = new[] { "[Measures]", "[Date].[Year]", "[Region].[Region]" };
      var withMembers = new ConcurrentDictionary<string, ConcurrentDictionary<string, WithMember>>();
      withMembers["[Measures]"] = new ConcurrentDictionary<string, WithMember> { ["[Measures].[Calc 1]"] = new WithMember("[Measures].[Calc 1]", "1", null, false) };
      var query = new LookupQueryWithMembersOnWhere(1, hiers);
      query.AddRequest(new[] { "[Measures].[Calc 1]", "[Date].[Year].&[2020]", "[Region].[Region].&[N]" }, "Sheet1!B2");

      var nextYear = new[] { "[Measures].[Calc 1]", "[Date].[Year].&[2021]", "[Region].[Region].&[N]" };
      // Same first value and same calculated member, with only the year differing: the request may
      // join.
      Assert.True(query.Match(1, hiers, nextYear, withMembers));
      // A different first value refuses the request, even with the same members.
      Assert.False(query.Match(2, hiers, nextYear, withMembers));
      // A plain measure in place of the query's calculated member refuses the request.
      Assert.False(query.Match(1, hiers, new[] { "[Measures].[Amount]", "[Date].[Year].&[2020]", "[Region].[Region].&[N]" }, withMembers));

      query.AddRequest(nextYear, "Sheet1!C2");
      // The two requests differ only in year, so the measure and region positions are common and
      // the year position is not.
      Assert.Equal(new[] { true, false, true }, query.IdentifyCommonMembers());
    }
  }
}
