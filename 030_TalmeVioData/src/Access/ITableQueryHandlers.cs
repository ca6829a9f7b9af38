/*
 * Callbacks in event-handler shape that mirror several IRelationalAccessor operations. Each takes
 * a sender and an argument object whose second type parameter is the result type, such as string
 * for command text or RowsetSchema for GetSchema. The two execute handlers instead receive a tuple
 * that pairs an object with the callback that consumes the reader.
 */
using System;
using System.Data;
using TalmeVio.Data.Relational;

namespace TalmeVio.Data.Access
{
    public interface ITableQueryHandlers
    {
        void GetConnectionString(object sender, EventArgsWithReturnValue<object, string> e);
        void GetOleDbOrOdbcConnectionString(object sender, EventArgsWithReturnValue<object, string> e);
        void GetManagedProviderType(object sender, EventArgsWithReturnValue<object, string> e);
        void GetCommandText(object sender, EventArgsWithReturnValue<object, string> e);
        void GetCommandTextWithoutParameters(object sender, EventArgsWithReturnValue<object, string> e);
        void GetSchema(object sender, EventArgsWithReturnValue<object, RowsetSchema> e);
        /// <summary>
        /// The input tuple pairs the query object with the calculation kind, and the result is a
        /// Type.
        /// </summary>
        void GetCalculationDataType(object sender, EventArgsWithReturnValue<Tuple<object, CalculationTypes>, Type> e);
        void ExecuteDataReader(object sender, EventArgs<Tuple<object, Action<IDataReader>>> e);
        void ExecuteQueryReader(object sender, EventArgs<Tuple<object, RowsetReaderHandler>> e);
    }
}
