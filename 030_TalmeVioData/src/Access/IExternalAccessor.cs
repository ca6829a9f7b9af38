using System;
using System.Data;

namespace TalmeVio.Data.Access
{
    /// <summary>
    /// The host's accessor for linked tables: it serves query objects that are not an <see cref="Relational.ITableQuery"/>
    /// (worksheet ranges and the like) as row sets.
    /// </summary>
    public interface IExternalAccessor : IRelationalAccessor
    {
        RowsetSchema GetColumns(object Query);

        string GetCommandText(object Query);

        void ExecuteQueryReader(object Query, RowsetReaderHandler Handler);

        void ExecuteDataReader(object Query, Action<IDataReader> action);
    }
}
