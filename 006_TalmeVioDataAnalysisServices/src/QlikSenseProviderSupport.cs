using System;

namespace TalmeVio.Data.AnalysisServices
{
	/// <summary>
	/// Provider quirks for this server; properties not listed here fall through to the generic
	/// defaults.
	/// </summary>
	internal class QlikSenseProviderSupport : GenericProviderSupport
	{
		/// <summary>
		/// Case-sensitive match on the property name, so "Not" and "MDX" must be spelled exactly as
		/// callers pass them.
		/// </summary>
		public override bool SupportsRowsetProperty(string Property)
		{
			switch (Property)
			{
				case "MEMBER_TYPE":
				case "HIERARCHY_ORIGIN":
					return true;

				// Not what we thought they are
				case "TABULAR_RELATIONSHIPS":   // MDX functions, e.g.: NAMED_SET
				case "ALL_LEVEL":				// Only semantic metamodel
				case "WITH_MEMBERS_SUPPORT":	// Generic latest MDX feature
				case "Not":						// String operator, but has no equivalent
				case "MDX":						// 'BLANK' appended to the end a of the query
					return false;
			}
			return base.SupportsRowsetProperty(Property);
		}
	}
}
