using System;
using System.Collections.Generic;
using TalmeVio.Resources;

namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Base class for olap related exceptions.
	/// We derive from this so we can distinguish well known exceptions from unknown exceptions
	/// </summary>
	public abstract class OlapException : Exception
	{
		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public OlapException(Exception InnerException)
			: base(InnerException.Message, InnerException)
		{
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public OlapException(string Message)
			: base(Message)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public OlapException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{

		}

		/// <summary>
		/// The ordinal of this error message
		/// </summary>
		public int ErrorCode { get; protected set; }

		/// <summary>
		/// The name of the XMLA element, if any, where this error was detected
		/// </summary>
		public string XmlaEmlementName { get; protected set; }
	}
	/// <summary>
	/// Exception used to indicate that the underlying connection was lost
	/// </summary>
	public class LostConnectionException : OlapException
	{
		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public LostConnectionException(Exception InnerException)
			: base(InnerException)
		{
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public LostConnectionException(string Message)
			: base(Message)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public LostConnectionException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{

		}
	}
	/// <summary>
	/// Exception used to indicate that a connection could not be made or used.
	/// </summary>
	public class ConnectionException : OlapException
	{
		/// <summary></summary>
		public enum Reasons
		{
			/// <summary>Unknown</summary>
			Unknown,
			/// <summary>Requires logon - ie you need to try again to send logon credentials</summary>
			RequiresLogon,
			/// <summary>Requires logon  - ie you need to redirect the browser to weblogon</summary>
			RequiresWebAuth,
			/// <summary>Not licensed to connect - need to logon and activate our license</summary>
			NotLicensed,
			/// <summary>Server is not available</summary>
			Disabled,
			Excel,
			NotFoundForUserAccount
		}

		/// <summary></summary>
		public Reasons Reason { get; private set; }

		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public ConnectionException(Exception InnerException)
			: base(InnerException)
		{
		}

		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public ConnectionException(string Message, Reasons Reason = Reasons.Unknown)
			: base(Message)
		{
			// Defaults to Unknown when the caller gives no reason.
			this.Reason = Reason;
		}

		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public ConnectionException(string Message, Exception InnerException, Reasons Reason = Reasons.Unknown)
			: base(Message, InnerException)
		{
			this.Reason = Reason;
		}
	}
	/// <summary>
	/// Exception used to indicate that the request was cancelled, either by the user or the system.
	/// </summary>
	public class QueryCancelledException : OlapException
	{
		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public QueryCancelledException(Exception InnerException)
			: base(InnerException)
		{
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public QueryCancelledException(string Message)
			: base(Message)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public QueryCancelledException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{

		}
	}
	/// <summary>
	/// Exception used to indicate a problem with metadata.
	/// </summary>
	public class MetadataException : OlapException
	{
		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public MetadataException(Exception InnerException)
			: base(InnerException)
		{
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public MetadataException(string Message)
			: base(Message)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public MetadataException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{

		}
	}
	/// <summary>
	/// Exception used to indicate a problem with data.
	/// </summary>
	public class DataException : OlapException
	{
		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public DataException(Exception InnerException)
			: base(InnerException)
		{
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public DataException(string Message)
			: base(Message)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public DataException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{

		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public DataException(string Message, int errorCode)
			: base(Message)
		{
			ErrorCode = errorCode;
		}
		// Olap exceptions are created with a specific instruction on what to do.
		/// <summary></summary>
		public DataException(string Message, int errorCode, string xmlaElemName)
			: this(Message, errorCode)
		{
			XmlaEmlementName = xmlaElemName;
		}
		// Creates an Olap exception with an error code that contains another.
		/// <summary></summary>
		public DataException(string Message, int errorCode, Exception InnerException)
			: base(Message, InnerException)
		{
			this.ErrorCode = errorCode;
		}
		// Creates an Olap exception with an error code that contains another.
		/// <summary></summary>
		public DataException(Exception InnerException, int errorCode)
			: base(InnerException)
		{
			this.ErrorCode = errorCode;
		}
	}

	/// <summary>
	/// Exception about writeback
	/// </summary>
	public class WritebackException : OlapException
	{
		/// <summary></summary>
		public enum Reasons
		{
			/// <summary>Unknown</summary>
			Unknown,
			/// <summary>Error that can be analysed to fix the issue, and retry</summary>
			CanRetry,
			SavedOffline,
			VersionChanged,
			WritebackNotAllowed
		}

		/// <summary></summary>
		public Reasons Reason { get; private set; }
		/// <summary></summary>
		public IEnumerable<ValueTuple> Writes { get; private set; }
		/// <summary></summary>
		public string Statement { get; private set; }
		/// <summary></summary>
		public object State { get; private set; }

		/// <summary>
		/// The index of the writeback item that caused the problem.
		/// Only used if it is a cellset with many lock requests.
		/// </summary>
		public int WriteIndex { get; private set; } = -1;

		/// <summary>
		/// List of index values of failed write commands from a OnCellsetComplete batch.
		/// Can be used for multiple errors for any cellset command.
		/// For a single error, this is a list with one element.
		/// </summary>
		public IReadOnlyList<int> WriteIndexes { get; private set; }

		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public WritebackException(string Message, Reasons reason = Reasons.Unknown, IEnumerable<ValueTuple> writes = null, object state = null)
			: base(Message)
		{
			Reason = reason;
			Writes = writes;
			State = state;
		}

		/// <summary>Create a WritebackException with an inner exception.</summary>
		public WritebackException(string Message, Exception InnerException, Reasons reason = Reasons.Unknown, IEnumerable<ValueTuple> writes = null, object state = null)
			: base(Message, InnerException)
		{
			Reason = reason;
			Writes = writes;
			State = state;
		}

		/// <summary>Create with messages and exception</summary>
		public WritebackException(string Message, Exception InnerException, string statement, Reasons reason = Reasons.Unknown, IEnumerable<ValueTuple> writes = null, object state = null, int writeIndex = -1, IReadOnlyList<int> writeIndexes = null)
			: base(Message, InnerException)
		{
			Statement = statement;
			Reason = reason;
			Writes = writes;
			State = state;
			WriteIndex = writeIndex;
			WriteIndexes = writeIndexes;
		}
	}

	/// <summary>
	/// The database status indicates that the databse is exclusivly locked pending an action (reset).
	/// </summary>
	public class DatabaseStatusException : Exception
	{
		/// <summary></summary>
		public IConnection Connection { get; private set; }
		/// <summary></summary>
		public DatabaseStatus Status { get; private set; }
		/// <summary></summary>
		public bool WaitOnModels { get; private set; }

		// Creates an exception where the database is not available.
		/// <summary></summary>
		public DatabaseStatusException(IConnection conn, DatabaseStatus status, bool waitOnModels, string message)
			: base(message)
		{
			// Keeps the connection and status so a catcher can inspect or wait on the database.
			this.Connection = conn;
			this.Status = status;
			this.WaitOnModels = waitOnModels;
		}

		/// <summary></summary>
		public DatabaseStatusException(IConnection conn, DatabaseStatus status, bool waitOnModels)
			: this(conn, status, waitOnModels, "Database not available")
		{
		}
	}

	/// <summary>
	/// Exception used to wrap errors from a driver for a particular provider.
	/// </summary>
	public class DataProviderException : Exception
	{
		/// <summary></summary>
		public static string GetDataProviderMessage(string providerName, int langId = 1)
		{
			// langId selects the language of the resource text; the provider name is placed into
			// its format placeholder.
			return String.Format(TextResources.GetString("DataProviderException", langId), providerName);
		}

		// Exception factory
		/// <summary></summary>
		public static DataProviderException Create(string providerName, Exception innerEx, int langId = 1)
		{
			// The inner message is appended to the text, so a null inner exception is rejected up
			// front.
			if (innerEx == null)
				throw new ArgumentNullException("innerEx");
			// The provider text and the driver message are joined on separate lines.
			return new DataProviderException(GetDataProviderMessage(providerName, langId) + Environment.NewLine + innerEx.Message, innerEx);
		}

		// Exception constructor
		/// <summary></summary>
		public DataProviderException(string Message, Exception InnerException)
			: base(Message, InnerException)
		{
		}
	}
	/// <summary>
	/// Exception used to indicate that an object is no longer valid
	/// </summary>
	public class ObjectInvalidException : OlapException
	{
		/// <summary>
		/// Object which is invalid
		/// </summary>
		public object InvalidObject { get; private set; }

		// Creates an Olap exception that contains another.
		/// <summary></summary>
		public ObjectInvalidException(Exception InnerException, object invalidObject)
			: base(InnerException)
		{
			this.InvalidObject = invalidObject;
		}
		// Indicates that the object is no longer valid.
		/// <summary></summary>
		public ObjectInvalidException(string Message, object invalidObject)
			: base(Message)
		{
			this.InvalidObject = invalidObject;
		}
		// Indicates that the object is no longer valid.
		/// <summary></summary>
		public ObjectInvalidException(string Message, Exception InnerException, object invalidObject)
			: base(Message, InnerException)
		{
			this.InvalidObject = invalidObject;
		}
	}

}
