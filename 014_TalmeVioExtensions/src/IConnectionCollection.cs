namespace TalmeVio.Extensions
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents a collection of Connections.
	/// </summary>
	public interface IConnectionCollection
	{
		/// <summary>
		/// Gets the Count.
		/// </summary>
		/// <value>The count.</value>
		int Count { get; }

		/// <summary>
		/// Connection Indexer, 1 based to match Excel.
		/// </summary>
		/// <param name="Index">The index.</param>
		/// <returns></returns>
		IConnection this[int Index] { get; }


		/// <summary>
		/// Adds the connection.
		/// </summary>
		/// <param name="Server">The server.</param>
		/// <param name="Database">The database.</param>
		/// <param name="Cube">The cube.</param> 
		/// <param name="Properties">The additional properties</param>
		/// <returns></returns>
		IConnection AddConnection(string Server, string Database, string Cube, Dictionary<string,string> Properties);
	}
}
