/*
 * Carries a set formula's request: the set expression, a sort order and sort-by value, and a
 * reverse flag. It also carries UniqueNames and Captions lists that start null. The IQueryExecutor
 * overload for SetQuery takes no result collection, so these settable lists are where an executor
 * can leave output. SetHierarchies is static, so one dictionary is shared by every SetQuery.
 */
using System.Collections.Generic;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class SetQuery : FormulaQueryBase
	{
		static Dictionary<string, string> SetHierarchies = new Dictionary<string, string>();

		private List<string> m_UniqueNames = null;
		private List<string> m_Captions = null;
		private bool m_ReverseOrder = false;

		private string m_SetExpression = null;
		private int m_SortOrder = 0;
		private string m_SortBy = null;

        public SetQuery(int ConnectionID) : base(ConnectionID) { }
        public SetQuery(TalmeVio.Data.Connection conn) : base(conn) { }

		public List<string> UniqueNames { get { return m_UniqueNames; } set { m_UniqueNames = value; } }
		public List<string> Captions { get { return m_Captions; } set { m_Captions = value; } }
		public bool ReverseOrder { get { return m_ReverseOrder; } set { m_ReverseOrder = value; } }
		public string SetExpression { get { return m_SetExpression; } set { m_SetExpression = value; } }
		public int SortOrder { get { return m_SortOrder; } set { m_SortOrder = value; } }
		public string SortBy { get { return m_SortBy; } set { m_SortBy = value; } }
	}
}
