namespace TalmeVio.Extensions
{
	/// <summary>
	/// Represents a collection of Connections.
	/// </summary>
	public interface ISqlConnectionCollection
	{
		/// <summary>
		/// Gets the Count.
		/// </summary>
		/// <value>The count.</value>
		int Count { get; }

		/// <summary>
		/// SQL Connection Indexer, 1 based to match Excel.
		/// </summary>
		/// <param name="Index">The index.</param>
		/// <returns></returns>
		ISqlConnection this[int Index] { get; }
	}
}
