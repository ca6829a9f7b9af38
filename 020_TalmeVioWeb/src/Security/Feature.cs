/*
 * Pairs a feature name with its description and sorts features by description.
 */
using System;

namespace TalmeVio.Web.Security
{
	public class Feature : IComparable<Feature>
	{
		public string Name;
		public string Description;

		public Feature(string Name, string Description)
		{
			this.Name = Name;
			this.Description = Description;
		}

		public int CompareTo(Feature other)
		{
			// Compares only Description, culture-sensitively, so features with equal descriptions
			// compare equal whatever their Name.
			return Description.CompareTo(other.Description);
		}
	}
}
