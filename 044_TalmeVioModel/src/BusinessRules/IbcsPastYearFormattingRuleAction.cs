/*
 * Formatting rule action whose predicate holds only when the given positions select some but not
 * all members, e.g. 3 of 12.
 */
using System;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.Model.BusinessRules
{
  public class IbcsPastYearFormattingRuleAction : IbcsFormattingRuleAction, IPredicateFormattingRuleAction
  {
    public IbcsPastYearFormattingRuleAction() : base("ibcspastyearformattingruleaction") { }

    public bool Apply(MemberInfoList allmembers, System.Collections.Generic.List<int> positions)
    {
      return positions.Count > 0 && positions.Count < allmembers.Count;
    }
  }
}
