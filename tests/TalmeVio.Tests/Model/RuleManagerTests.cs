using TalmeVio.Data;
using System.Linq;
using System.Reflection;
using TalmeVio.Model.BusinessRules;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class RuleManagerTests
	{
		// The rule a sheet row of the given type is built into, as EnsureRulesForConnection builds it.
		static readonly MethodInfo CreateRule = typeof(RuleManager).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
			.Single(m => m.Name == "CreateRule" && !m.IsGenericMethodDefinition);

		[Fact]
		public void ACurrentRowBuildsASetRuleWithIbcsFormatting()
		{
			var rule = (Rule)CreateRule.Invoke(new RuleManager(), new object[] { RuleTypes.Current });

			Assert.Equal(RuleTypes.Current, rule.Type);
			Assert.IsType<SetRuleScope>(rule.Scope);
			Assert.IsAssignableFrom<IIbcsFormattingRuleAction>(rule.Action);
		}

		[Fact]
		public void ARuleNamingTheDatabaseAndCubeByTheirCaptionsAppliesToTheConnection()
		{
			// The rule sheet names the database and cube as the connection shows them (their captions), as the insert screen writes them.
			var conn = new Connection(ConnectionType.AnalysisServices, "127.0.0.1", "SALES_DB", "BUDGET_CUBE");
			conn.Properties["XL3_DATABASE_CAPTION"] = "Sales";
			conn.Properties["XL3_CUBE_CAPTION"] = "Budget";
			var manager = new RuleManager();
			var rule = (Rule)CreateRule.Invoke(manager, new object[] { RuleTypes.Actual });
			var scope = (CubeRuleScope)rule.Scope;
			scope.Database = "Sales";
			scope.Cube = "Budget";
			scope.Hierarchy = "[Scenario]";
			scope.ConnInfo = new CubeRuleScope.ConnectionInfo(conn);
			((RuleCollection)typeof(RuleManager).GetField("_rules", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager)).Add(rule);

			// No sheet has been read, so the lookup builds nothing and needs no data engine.
			Assert.Same(rule, manager.FindRule(null, conn, RuleTypes.Actual, "[Scenario]"));
		}
	}
}
