namespace TalmeVio.Extensions
{
	/// <summary>
	/// Represents an endpoint to a database
	/// </summary>
	public interface ISqlConnection
	{
		/// <summary>
		/// Gets the unique ID of the connection
		/// </summary>
		int Id { get; }

		/// <summary>
		/// Gets or sets the Connection String
		/// </summary>
		/// <value>The connection string.</value>
		string ConnectionString { get; set; }

		/// <summary>
		/// Gets the connection context
		/// </summary>
		IDatabaseContext Context { get; }
	}
}
