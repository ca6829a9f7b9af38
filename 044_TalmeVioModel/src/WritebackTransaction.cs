/*
 * Records one batch of values written through a connection, along with the async result when the
 * write ran asynchronously. Json.NET serialisation is opt-in, so only ConnectionID and Values are
 * emitted; the connection object and the async result are not.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TalmeVio.Data;
using ValueTuple = TalmeVio.Data.ValueTuple;

namespace TalmeVio.Model
{
    [JsonObject(MemberSerialization.OptIn)]
    public class WritebackTransaction
    {
        private readonly Connection m_connection;
        private readonly IEnumerable<ValueTuple> m_values;
        private readonly System.IAsyncResult m_result;

        /// <summary>
        /// A write made synchronously, so there is no async result to wait for.
        /// </summary>
        public WritebackTransaction(Connection connection, IEnumerable<ValueTuple> values)
            : this(connection, values, null)
        {
        }

        /// <summary>
        /// Stores the arguments as given, so the values sequence is kept by reference rather than
        /// copied.
        /// </summary>
        public WritebackTransaction(Connection connection, IEnumerable<ValueTuple> values, System.IAsyncResult result)
        {
            this.m_connection = connection;
            this.m_values = values;
            this.m_result = result;
        }

        public Connection Connection { get { return this.m_connection; } }

        [JsonProperty]
        public int ConnectionID
        {
            // Reads Id from the connection on every call, so serialising requires a non-null
            // connection.
            get
            {
                return this.Connection.Id;
            }
        }

        [JsonProperty]
        public IEnumerable<ValueTuple> Values
        {
            get
            {
                return this.m_values;
            }
        }

        public System.IAsyncResult Result
        {
            get
            {
                return this.m_result;
            }
        }
    }
}
