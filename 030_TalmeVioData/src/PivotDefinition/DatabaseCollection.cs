using System;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.PivotDefinition
{
	/// <summary>
	/// A collection of <see cref="Database"/> objects
	/// </summary>
	public class DatabaseCollection : SerialisableObjectCollection<Database>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseCollection"/> class.
		/// </summary>
		public DatabaseCollection() : base("pivotdatabases") { }

		/// <summary>
		/// Gets the database by the specified name.
		/// </summary>
		/// <value>
		/// The Database with the specified name; otherwise <c>null</c>.
		/// </value>

		public Database this[string name]
		{
			// Exact name match; returns the first match, or null when none matches.
			get { return this.FirstOrDefault(c => c.Name == name); }
		}

		/// <summary>
		/// Gets the database with the specified guid.
		/// </summary>
		/// <value>
		/// The Database.
		/// </value>		
		public Database this[Guid guid]
		{
			// Returns the first database with this Guid, or null when none has it.
			get { return this.FirstOrDefault(c => c.Guid == guid); }
		}
	}
}
