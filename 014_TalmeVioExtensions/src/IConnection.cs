namespace TalmeVio.Extensions
{
	using System.Collections.Generic;

	/// <summary>
	/// Represents an endpoint to a database
	/// </summary>
	public interface IConnection
	{
		/// <summary>
		/// Gets the unique ID of the connection
		/// </summary>
		int Id { get; }

		/// <summary>
		/// Gets or sets the Server.
		/// </summary>
		/// <value>The server.</value>
		string Server { get; set; }

		/// <summary>
		/// Gets or sets the Database.
		/// </summary>
		/// <value>The database.</value>
		string Database { get; set; }

		/// <summary>
		/// Gets or sets the Cube.
		/// </summary>
		/// <value>The cube.</value>
		string Cube { get; set; }

		/// <summary>
		/// The connection backend type, e.g. "SapBwEntity_V2", "xla14", "XlcSqlPump_V1"
		/// </summary>
		string ConnectionBackendType { get;  }

		/// <summary>
		/// Gets or sets a value indicating whether [requires logon].
		/// </summary>
		/// <value><c>true</c> if [requires logon]; otherwise, <c>false</c>.</value>
		bool RequiresLogon { get; set; }

		/// <summary>
		/// Gets or sets the Username.
		/// </summary>
		/// <value>The username.</value>
		string Username { get; set; }

		/// <summary>
		/// Gets or sets the Password.
		/// </summary>
		/// <value>The password.</value>
		string Password { get; set; }


		/// <summary>
		/// Gets the properties.
		/// </summary>
		/// <value>The properties.</value>
		IDictionary<string, string> Properties { get; }
	}
}
