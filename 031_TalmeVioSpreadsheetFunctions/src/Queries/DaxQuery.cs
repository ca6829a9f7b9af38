/*
 * Formula query holding fixed DAX text for one connection ID, with connection and error state
 * coming from FormulaQueryBase.
 */
using System.Collections.Concurrent;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.SpreadsheetFunctions.Queries
{
	public class DaxQuery : FormulaQueryBase
	{
		private readonly string m_Dax;

		#region constructors

		internal DaxQuery(int ConnectionID, string Dax)
			: base(ConnectionID)
		{
			m_Dax = Dax;
		}

		#endregion

		#region properties

		public string Dax
		{
			get { return m_Dax; }
		}

		#endregion
	}
}
