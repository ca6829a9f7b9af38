/*
 * Rule action that does nothing and serialises as an empty noactionruleaction element.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules {
    public class NoActionRuleAction: RuleActionBase {
        public NoActionRuleAction() : base("noactionruleaction") {
        }
    }
}
