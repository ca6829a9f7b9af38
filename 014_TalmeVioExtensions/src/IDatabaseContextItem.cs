namespace TalmeVio.Extensions
{
	/// <summary>
	/// Represents an item within the context that describes an object
	/// </summary>
	public interface IDatabaseContextItem
	{
		/// <summary>
		/// Gets or sets the value of the item
		/// </summary>
		object Value { get; set; }

		/// <summary>
		/// Gets the a value indicating whether this is a read-only item
		/// </summary>
		bool ReadOnly { get; set; }
	}
}
