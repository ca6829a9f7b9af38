/*
 * Declares a form given a connection, slice members, a cellset-context flag and an initial value,
 * which returns a SpreadInstruction and a RefreshNumbersOnly flag.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.ViewModel.Forms
{
	public interface IWritebackSpreadEditor : IForm
	{
		void SetContext(Connection conn, IEnumerable<string> slice, bool hasCellsetContext, double initialValue);

		SpreadInstruction Spread { get; }

		bool RefreshNumbersOnly { get; }
	}
}
