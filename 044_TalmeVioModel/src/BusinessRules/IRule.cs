using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// A business rule: a scope selecting members, paired with the action applied to them.
    /// </summary>
    public interface IRule : ISerialisableObject
    {
        RuleTypes Type { get; }
        IRuleScope Scope { get; }
        IRuleAction Action { get; }
    }
}
