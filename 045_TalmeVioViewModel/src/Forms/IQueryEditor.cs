/*
 * Declares a serialisable-object form with a settable connection, table GUID, ITableQuery and a
 * Func<Type, bool> filter.
 */
using System.Reflection;
using System;

using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.Forms
{
	public interface IQueryEditor : ISerialisableObjectForm
	{
		IConnection Connection { get; set; }
		Guid TableGuid { get; set; }
		ITableQuery Query { get; set; }
		Func<Type, bool> TypeFilter { get; set; }
	}
}
