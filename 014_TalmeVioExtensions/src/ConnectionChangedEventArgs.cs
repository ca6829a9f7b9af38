namespace TalmeVio.Extensions
{
	using System;

	/// <summary>
	/// Event data for a connection that a widget or extension has changed.
	/// </summary>
	public class ConnectionChangedEventArgs : EventArgs
	{
		/// <summary>
		/// Initialises a new instance of the <see cref="ConnectionChangedEventArgs"/> class.
		/// </summary>
		/// <param name="connection">The connection</param>
		public ConnectionChangedEventArgs( IConnection connection )
		{
			Connection = connection;
		}

		/// <summary>
		/// Gets the connection
		/// </summary>
		public IConnection Connection{ get; private set; }
	}
}
