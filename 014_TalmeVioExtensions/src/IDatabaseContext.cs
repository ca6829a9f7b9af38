namespace TalmeVio.Extensions
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents a set of items that describe the state of an object
	/// </summary>
	public interface IDatabaseContext : IDictionary<string, IDatabaseContextItem>
	{
		/// <summary>
		/// Adds an item to the dictionary with the specified name
		/// </summary>
		/// <param name="name">
		/// The name by which to identify the object
		/// </param>
		/// <param name="value">
		/// The item to add to the dictionary
		/// </param>
		/// <param name="readOnly">
		/// A value indicating if the object should be read-only
		/// </param>
		/// <returns>
		/// The newly-created <see cref="IDatabaseContextItem"/>
		/// </returns>
		IDatabaseContextItem Add(string name, object value, bool readOnly = false);
	}
}
