using System;
using TalmeVio.Data;
using TalmeVio.Data.PivotDefinition;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Utility interface to get data relevant to the visualizing of the run time structure of a DataSource.
	/// </summary>
	public interface ICubeBuilderDataAccessor : IDataAccessor, IRawDataAccessor, IDisposable
	{
		/// <summary>
		/// Handle instructions to run a Query for the specified Connection object.
		/// </summary>
		event EventHandler<EventArgs<System.Tuple<object, RowsetReaderHandler>>> ExecuteQueryReaderRequired;

		/// <summary>
		/// Handles a request for the schema of a query.
		/// </summary>
		event EventHandler<EventArgsWithReturnValue<object, RowsetSchema>> GetQuerySchema;
		
		/// <summary>
		/// Handles instructions to build a query connection string from the supplied Connection object.
		/// </summary>
		event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryConnectionString;

		/// <summary>
		/// Handles instructions to build an <b>Ole Db</b> or <b>Odbc</b> query connection string from the supplied Connection object.
		/// </summary>
		event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryOleDbOrOdbcConnectionString;

		/// <summary>
		/// Handles instructions to get the managed provider type from the supplied Connection object.
		/// </summary>
		event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryManagedProviderType;

		/// <summary>
		/// Handles instructions to build a query command text from the supplied Connection object.
		/// </summary>
		event EventHandler<EventArgsWithReturnValue<object, string>> GetQueryCommandText;
	}
}
