/*
 * Bundles a rule type with the scope that picks the members it covers and the action applied to
 * them, and serialises all three as one rule element. The type travels as an integer attribute,
 * and scope and action each sit inside a wrapper element. On reading, ReadScope and ReadAction
 * pick the concrete class from the element name and let it read its own content.
 */
using System;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using System.Xml.Schema;
using System.Globalization;

namespace TalmeVio.Model.BusinessRules
{
    [System.Diagnostics.DebuggerDisplay("{Type} - {Scope.GetType().Name} - {Action.GetType().Name}")]
    public class Rule : SerialisableObject, IRule
    {
        public RuleTypes Type { get; set; }

        public IRuleScope Scope { get; set; }

        public IRuleAction Action { get; set; }

        #region Serialisable Object Overrides
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("rule");
            // Stored as the enum's integer value in invariant culture, so changing the enum
            // numbering changes what saved rules mean.
            writer.WriteAttributeString("type", ((int)Type).ToString(CultureInfo.InvariantCulture));

            // Scope and Action must be set and implement IXmlSerializable; otherwise the as cast
            // gives null and the WriteXml call throws.
            writer.WriteStartElement("scope");
            (Scope as IXmlSerializable).WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteStartElement("action");
            (Action as IXmlSerializable).WriteXml(writer);
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "rule")
            {
                throw new Exception("Unexpected Node");
            }
            // IsEmptyElement is read first because once MoveToNextAttribute puts the reader on an
            // attribute, it no longer describes the element.
            var empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "type")
                {
                    // Any integer is cast to RuleTypes without checking that it is defined; a
                    // non-integer throws.
                    Type = (RuleTypes)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                }
            }
            if (empty)
            {
                reader.Read(); // go to next node
                return;
            }
            // From an attribute, Read moves to the first node inside the element.
            reader.Read();
            while (true)
            {
                // Loops until the reader reaches a node named rule, which is the closing tag;
                // unrecognised nodes are skipped.
                switch (reader.LocalName)
                {
                    case "rule":
                        reader.Read();
                        return;
                    case "scope":
                        reader.Read(); // move to next element
                        Scope = ReadScope(reader);
                        // Steps past the closing scope wrapper, where the concrete scope's ReadXml
                        // is expected to leave the reader.
                        reader.Read();
                        break;
                    case "action":
                        reader.Read(); // move to next element
                        Action = ReadAction(reader);
                        reader.Read();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        #endregion

        internal static IRuleScope ReadScope(XmlReader reader)
        {
            // Expects the reader on the concrete scope's start element; an unrecognised name
            // throws ArgumentException with no message.
            switch (reader.LocalName)
            {
                case "descendantsrulescope":
                    var descendantsRule = new DescendantsRuleScope();
                    descendantsRule.ReadXml(reader);
                    return descendantsRule;
                case "positioncomparisonrulescope":
                    var positionRule = new PositionComparisonRuleScope();
                    positionRule.ReadXml(reader);
                    return positionRule;
                case "setrulescope":
                    var setRule = new SetRuleScope();
                    setRule.ReadXml(reader);
                    return setRule;
                default:
                    throw new ArgumentException();
            }
        }

        internal static IRuleAction ReadAction(XmlReader reader)
        {
            // Maps each of seven element names to its action class; each instance reads its own
            // element, and any other name throws ArgumentException.
            switch (reader.LocalName)
            {
                case "noactionruleaction":
                    var noAction = new NoActionRuleAction();
                    noAction.ReadXml(reader);
                    return noAction;
                case "ibcsformattingruleaction":
                    var archiveProperty = new IbcsFormattingRuleAction();
                    archiveProperty.ReadXml(reader);
                    return archiveProperty;
                case "ibcspastyearformattingruleaction":
                    var pastYearProperty = new IbcsPastYearFormattingRuleAction();
                    pastYearProperty.ReadXml(reader);
                    return pastYearProperty;
                case "revenueruleaction":
                    var revenueProperty = new RevenueRuleAction();
                    revenueProperty.ReadXml(reader);
                    return revenueProperty;
                case "expenseruleaction":
                    var expenseProperty = new ExpenseRuleAction();
                    expenseProperty.ReadXml(reader);
                    return expenseProperty;
                case "totalruleaction":
                    var totalRuleAction = new TotalRuleAction();
                    totalRuleAction.ReadXml(reader);
                    return totalRuleAction;
                case "subtotalruleaction":
                    var subtotalRuleAction = new SubtotalRuleAction();
                    subtotalRuleAction.ReadXml(reader);
                    return subtotalRuleAction;
                default:
                    throw new ArgumentException();
            }
        }
    }
}
