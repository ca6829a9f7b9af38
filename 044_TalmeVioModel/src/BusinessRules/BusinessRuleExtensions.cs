/*
 * Holds two fixed read-only lists of rule types: the scenario kinds Actual, Forecast and Plan, and
 * the account kinds Revenue, Expense, Subtotal and Total.
 */
using System.Collections.Generic;

namespace TalmeVio.Model.BusinessRules
{
  public static class BusinessRuleExtensions
  {
    public static IReadOnlyList<RuleTypes> ScenarioRuleTypes { get; private set; } = new List<RuleTypes>() { RuleTypes.Actual, RuleTypes.Forecast, RuleTypes.Plan }.AsReadOnly();
    public static IReadOnlyList<RuleTypes> AccountRuleTypes { get; private set; } = new List<RuleTypes>() { RuleTypes.Revenue, RuleTypes.Expense, RuleTypes.Subtotal, RuleTypes.Total }.AsReadOnly();
  }
}
