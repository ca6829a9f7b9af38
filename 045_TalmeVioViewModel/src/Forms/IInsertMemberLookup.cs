using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Alias;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// formula seeds the form from an existing cell formula.
	/// </summary>
	public interface IInsertMemberLookup : IVueForm
	{
		void Init(Workbook book, ConnectionCollection connections, Range destinationAddress, int connectionId, string formula);

		/// <summary>
		/// As above, with the hierarchy already read from the formula (the form reads it from formula too).
		/// </summary>
		void Init(Workbook book, ConnectionCollection connections, Range destinationAddress, int connectionId, string hierarchy, string formula);

		/// <summary>
		/// These values describe what to insert and are read after the dialog.
		/// </summary>
		Connection Connection { get; }
		RangeViewModel Destination { get; }
		IVariable<string> HierarchyVariable { get; }
		string HierarchyUniqueName { get; }
		IEnumerable<MemberSelection> MemberSelections { get; }

		/// <summary>
		/// Insert flags: text rather than formula, one cell only, and direction right.
		/// </summary>
		bool InsertAsText { get; }
		bool InsertSingleCell { get; }
		bool InsertRight { get; }
	}
}
