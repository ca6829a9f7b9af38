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
	}
}
