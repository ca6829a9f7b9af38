/*
 * Holds the connection target and error state shared by formula queries, and reports execution
 * failures. A query targets either a connection ID or a Connection object: the constructor not
 * used leaves the other as -1 or null. SetException and OnExecutionException both record the
 * exception, set the cell error text and raise one static event shared by every query, so one
 * subscriber sees failures from all of them. ValidateQueryHierarchies is a static check for a
 * hierarchy list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public abstract class FormulaQueryBase
	{
		protected readonly int m_ConnectionID;
		protected readonly Connection m_Connection;
		protected Exception m_Exception;
		protected string m_FunctionErrorMessage;
		private readonly List<string> m_MdxColonWithMembers;

		public FormulaQueryBase(int ConnectionID)
			: this()
		{
			m_ConnectionID = ConnectionID;
			m_Connection = null;
		}

		public FormulaQueryBase(Connection Connection)
		  : this()
		{
			m_ConnectionID = -1;
			m_Connection = Connection;
		}

		/// <summary>
		/// Both public constructors chain here first, so MdxColonWithMembers is never null.
		/// </summary>
		private FormulaQueryBase()
		{
			m_MdxColonWithMembers = new List<string>();
		}

		#region properties

		public int ConnectionID
		{
			get { return m_ConnectionID; }
		}

		public Connection Connection
		{
			get { return m_Connection; }
		}

		/// <summary>
		/// If this query has an exception.
		/// </summary>
		public bool HasException
		{
			get { return m_Exception != null; }
		}

		public List<string> MdxColonWithMembers
		{
			get { return m_MdxColonWithMembers; }
		}

		/// <summary>
		/// Parses the form XML:&lt;hierarchy&gt;:=&lt;xml&gt;, splitting at the first ":=". For
		/// "XML:[Geo]:=&lt;a/&gt;", ":=" is at index 9, so hierarchy is "[Geo]" and xml is
		/// "&lt;a/&gt;". "XML:=x" fails because ":=" sits at index 3. On failure both outputs are
		/// null.
		/// </summary>
		public static bool IsXmlColon(string s, out string hierarchy, out string xml)
		{
			if (!string.IsNullOrEmpty(s) && s.StartsWith("XML:") && s.IndexOf(":=") >= 4)
			{
				int colon = s.IndexOf(":=");
				hierarchy = s.Substring(4, colon - 4);
				xml = s.Substring(colon + 2);
				return true;
			}

			hierarchy = xml = null;
			return false;
		}

		#endregion

		/// <summary>
		/// The exception arising from executing this query.
		/// </summary>
		public Exception Exception
		{
			get { return m_Exception; }
		}

		public string FunctionErrorMessage
		{
			get { return m_FunctionErrorMessage; }
		}

		#region exception events

		public virtual void SetException(string Mdx, Exception ex)
		{
			m_Exception = ex;
			m_FunctionErrorMessage = "#queryex!";

			OnExcecutionException(Mdx, ex);
		}

		/// <summary>
		/// This base uses only Mdx and ex; overrides receive the other arguments.
		/// </summary>
		public virtual void OnExecutionException(DataEngine de, Connection conn, IDictionary<string, List<WithMember>> WithMembersByHier, IDictionary<string, CalcMemberFunctionBase> CalcMeasures, string Mdx, Exception ex, IHierarchyNameFixer hierNameFixer)
		{
			m_Exception = ex;
			m_FunctionErrorMessage = "#queryex!";

			OnExcecutionException(Mdx, ex);
		}

		public static event EventHandler<FormulaQueryExceptionEventArgs> ExcecutionException;

		private void OnExcecutionException(string query, Exception ex)
		{
			// Copying the delegate first means an unsubscribe on another thread between the null
			// check and the call cannot leave a null handler.
			EventHandler<FormulaQueryExceptionEventArgs> handler = ExcecutionException;
			if (handler != null)
				handler(this, new FormulaQueryExceptionEventArgs(query, ex));
		} 
		#endregion

		/// <summary>
		/// Returns false at the first problem, with the message and the offending name as given. On
		/// success both outputs are null. Exceptions other than MetadataException from the name
		/// lookup propagate.
		/// </summary>
		protected static bool ValidateQueryHierarchies(DataEngine de, Connection conn, IEnumerable<string> Hierarchies, IHierarchyNameFixer hierNameFixer, out string Message, out string UniqueName)
		{
			List<string> dupTest = new List<string>();
			List<string> hierUniqueTest = new List<string>();

			foreach (string s in Hierarchies)
			{
				// Check user has specified hier twice
				if (dupTest.Contains(s))
				{
					Message = InvalidQueryException.GetDuplicateHierarchyMessage(s);
					UniqueName = s;
					return false;
				}

				dupTest.Add(s);

				string hierUniqueName;
				// A second spelling of an already listed hierarchy passes the exact-name check, so
				// each name is resolved to its unique name and that is checked as well.
				string hierResourceString = hierNameFixer.FixHierName(conn, s);
				try
				{
					hierUniqueName = de.GetHierProp(conn, hierResourceString, "HIERARCHY_UNIQUE_NAME");
				}
				catch (MetadataException)
				{
					Message = InvalidQueryException.GetInvalidHierarchyMessage(s);
					UniqueName = s;
					return false;
				}


				// Check user has specified same hier again with different name
				if (hierUniqueTest.Contains(hierUniqueName))
				{
					Message = InvalidQueryException.GetDuplicateHierarchyMessage(s);
					UniqueName = s;
					return false;
				}

				hierUniqueTest.Add(hierUniqueName);
			}

			Message = null;
			UniqueName = null;
			return true;
		}
	}

	public class FormulaQueryExceptionEventArgs : EventArgs
	{
		public string Query { get; private set; }
		public Exception Exception { get; private set; }

		internal FormulaQueryExceptionEventArgs(string query, Exception ex)
		{
			Query = query;
			Exception = ex;
		}
	}
}
