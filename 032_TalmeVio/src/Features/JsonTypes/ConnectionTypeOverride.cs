/*
 * Decides, by case-insensitive name matching, whether one type name is allowed (true), denied
 * (false) or left to defaults (null).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Features.JsonTypes
{
	public class ConnectionTypeOverride
	{
		public List<string> Allow
		{
			get;
			set;
		}

		public List<string> Deny
		{
			get;
			set;
		}

		public bool IgnoreDefaults
		{
			get;
			set;
		}

		public bool? CheckOverride(string typeName)
		{
			if (!string.IsNullOrEmpty(typeName))
			{
				// With IgnoreDefaults and a non-empty Allow, unlisted names return false;
				// otherwise Allow beats Deny, and null or empty names return null.
				if (IgnoreDefaults)
				{
					if (Allow?.Any() ?? false)
					{
						return Allow?.Contains(typeName, StringComparer.OrdinalIgnoreCase) ?? false;
					}
				}
				if (Allow?.Contains(typeName, StringComparer.OrdinalIgnoreCase) ?? false)
				{
					return true;
				}
				if (Deny?.Contains(typeName, StringComparer.OrdinalIgnoreCase) ?? false)
				{
					return false;
				}
			}
			return null;
		}
	}
}
