/*
 * Checks the text the PostgreSQL SqlGenerator writes for aggregate queries over raw SQL, with
 * identifiers double-quoted and the source wrapped as an aliased derived table.
 */
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using Xunit;

namespace TalmeVio.Tests.Data {
  public class SqlGeneratorTests {
    [Fact]
    public void AnAggregateOverASqlQueryIsGroupedFilteredAndLimitedInThePostgreSqlDialect() {
      var query = new AggregateQuery(new SqlQuery { CommandText = "select * from sales" });
      query.GroupBy.Add("region");
      query.Aggregates.Add(new AggregateQuery.Aggregate("amount", AggregateTypes.Sum, "total"));
      query.Aggregates.Add(new AggregateQuery.Aggregate("customer", AggregateTypes.CountDistinct, "customers"));
      // A null among the IN values becomes an Is Null test ORed with the equality for the
      // remaining value.
      query.Where["region"] = new AggregateQuery.InClause { Values = new object[] { "North", null } };
      // A case-insensitive starts-with on "Ab" lowercases both sides and compares the first 2
      // characters, the length of the search text.
      query.Where["product"] = new AggregateQuery.SearchClause { Text = "Ab", CaseSensitivity = CaseSensitivities.Insensitive, SearchStringType = SearchStringTypes.StartsWith };

      // The second argument 10 becomes the Limit clause; passing null, as below, leaves it out.
      var sql = new TalmeVio.Data.Sql.PostgreSQL.SqlGenerator(CultureInfo.InvariantCulture).GenerateSql(query, 10);

      Assert.Equal("Select \"region\", Sum(\"amount\") as \"total\", Count(Distinct \"customer\") as \"customers\"" +
        " From (select * from sales) \"__xl3_table_alias__0\"" +
        " Where (\"region\" Is Null Or \"region\" = 'North') And (Left(Lower(\"product\"),2) = 'ab')" +
        " Group By \"region\" Limit 10", sql);
    }

    [Fact]
    public void AnInClauseWithNoValuesLeavesNoWhere() {
      var query = new AggregateQuery(new SqlQuery { CommandText = "select * from sales" });
      query.GroupBy.Add("region");
      query.Aggregates.Add(new AggregateQuery.Aggregate("amount", AggregateTypes.Sum, "total"));
      // A combination holding only an empty IN clause yields no condition, so no Where clause is
      // written at all.
      query.Where["region"] = new AggregateQuery.CombinationClause { Clauses = { new AggregateQuery.InClause { Values = new object[0] } } };

      var sql = new TalmeVio.Data.Sql.PostgreSQL.SqlGenerator(CultureInfo.InvariantCulture).GenerateSql(query, null);

      Assert.Equal("Select \"region\", Sum(\"amount\") as \"total\" From (select * from sales) \"__xl3_table_alias__0\" Group By \"region\"", sql);
    }
  }
}
