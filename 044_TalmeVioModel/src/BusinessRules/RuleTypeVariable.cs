/*
 * Holds a single business rule type and stores it in XML as the enum's integer value, written with
 * the invariant culture and read back by casting that integer.
 */
using System;
using System.Xml;
using System.Globalization;

using TalmeVio.Model.BusinessRules;

namespace TalmeVio.Model.BusinessRules
{
	/// <summary>
	/// Single value (not range) variable for a business rule type
	/// </summary>
	public class RuleTypeVariable : TalmeVio.Variable<TalmeVio.Model.BusinessRules.RuleTypes>
	{
		public RuleTypeVariable()
		{
		}

		public RuleTypeVariable(RuleTypes ruleType) : base(ruleType)
		{
		}

		protected override string TypeString => "BusinessRuleType";

		protected override void ReadValue(XmlReader reader)
		{
			// The cast accepts any integer, including ones outside the defined RuleTypes values.
			Value = (RuleTypes)reader.ReadElementContentAsInt();
		}

		protected override void WriteValue(XmlWriter writer)
		{
			writer.WriteElementString("value", ((int)Value).ToString(CultureInfo.InvariantCulture));
		}
	}
}
