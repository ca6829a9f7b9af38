/*
 * Holds a group's display and distinguished names; groups sort by display name.
 */
using System;

namespace TalmeVio.Web.Security
{
	public class Group : IComparable<Group>
	{
		public string DisplayName;
		public string DistinguishedName;

		/// <summary>
		/// The distinguished name comes first, the reverse of the field order, so callers must pass
		/// arguments in this order.
		/// </summary>
		public Group(string DistinguishedName, string DisplayName)
		{
			this.DisplayName = DisplayName;
			this.DistinguishedName = DistinguishedName;
		}

		public int CompareTo(Group other)
		{
			return DisplayName.CompareTo(other.DisplayName);
		}
	}
}
