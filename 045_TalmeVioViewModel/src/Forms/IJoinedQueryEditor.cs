/*
 * Declares a serialisable-object form that is loaded asynchronously with a JoinedQuery and a table
 * GUID.
 */
using System;
using System.Threading.Tasks;
using TalmeVio.Data.Relational;

namespace TalmeVio.ViewModel.Forms
{
	public interface IJoinedQueryEditor : ISerialisableObjectForm
	{
		Task SetQuery(JoinedQuery query, Guid tableGuid);
	}
}
