using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.View.Formulae;
using TalmeVio.ViewModel.Forms;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Edits the lookup formula of the active cell through the lookup form (IInsertLookup): it opens on the lookup's
	/// connection, slice and writeability, and after OK the lookup the user built is written to the destination chosen.
	/// </summary>
	public class InsertLookup : VueFormHost<IInsertLookup>
	{
		private WorkbookSet _workbookSet;
		private Connection _connection;
		private Dictionary<IVariable<string>, IVariable<string>> _slice;
		private bool _writeable;

		public void InitInsertLookup(WorkbookSet workbookSet, Connection connection, Dictionary<IVariable<string>, IVariable<string>> slice, bool writeable)
		{
			_workbookSet = workbookSet;
			_connection = connection;
			_slice = slice;
			_writeable = writeable;
			Owner = workbookSet.Hwnd;
		}

		protected override void Configure(IInsertLookup form)
			=> form.Init(_workbookSet.GetWorkbook().Connections, _workbookSet.ActiveCell, _connection.Id, _writeable, XL3LookupSerialiser.KeysToString(_slice));

		protected override void Accept(IInsertLookup form)
		{
			var slice = form.Slice.ToDictionary(kv => (IVariable<string>)new StringVariable(kv.Key), kv => kv.Value);
			if (slice.Count > 0 && form.DestinationAddress != null)
			{
				form.DestinationAddress.Value = XL3LookupSerialiser.GenerateLookup(form.ConnectionId, slice, form.InsertWriteable);
			}
		}
	}
}
