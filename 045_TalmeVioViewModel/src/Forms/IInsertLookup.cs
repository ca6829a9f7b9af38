/*
 * Declares a form that is initialised with the connections, a destination range, a connection ID,
 * a writeable flag and a name-keyed slice of string variables. It exposes the slice, destination,
 * writeable flag and connection ID back, and the destination is also settable.
 */
using System.Collections.Generic;
using System;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;

using TalmeVio.Model;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IInsertLookup : TalmeVio.ViewModel.Forms.IForm
	{
		void Init(ConnectionCollection connections, Range destinationAddress, int connectionId, bool writeable, Dictionary<string, IVariable<string>> slice);

		Dictionary<string, IVariable<string>> Slice { get; }

		Range DestinationAddress { get; set; }

		bool InsertWriteable { get; }

		int ConnectionId { get; }
	}
}
