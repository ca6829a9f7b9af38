/*
 * Marker action with no behaviour of its own; the protected constructor lets derived classes
 * serialise under another element name.
 */
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model.BusinessRules {
    public class IbcsFormattingRuleAction : RuleActionBase, IIbcsFormattingRuleAction {
        public IbcsFormattingRuleAction() : this("ibcsformattingruleaction") { }
        protected IbcsFormattingRuleAction(string elementName) : base(elementName) { }
    }
}
