using System;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    public static class SqlQueryController
    {

        /// <summary>
        /// The ID is looked up among relational connections first, then among ordinary connections.
        /// A Variable relational connection, or a plain connection with no relational form, reports
        /// success with both relconn and connstr null. Only an ID found in neither collection
        /// returns false.
        /// </summary>
        public static bool TryGetRelationalCapableConnection(DataEngine de, Workbook book, int connectionID, out string connstr, out Connection conn, out RelationalConnection relconn)
        {
            connstr = null;
            conn = null;
            relconn = null;

            //So check Relational first
            relconn = book.RelationalConnections[connectionID];
            if (relconn != null)
            {
                connstr = relconn.ConnectionString.Value;
                return true;
            }

            conn = book.Connections[connectionID];
            if (conn != null)
            {
                //It's a connection saved with regular connections
                relconn = de.TryGetRelationalConnection(conn);
                if (relconn != null)
                {
                    if (relconn.Type != RelationalConnectionType.Variable)
                    {
                         connstr = relconn.ConnectionString.Value;
                         return true;
                    }
                    else
                    {
                        // can't cast Variable relational connections
                        relconn = null;
                        // Variable connections return true with no connection or connection string
                        // set, so Execute falls through to QueryTable.ExecuteCommand with a null
                        // connection string.
                        return true;
                    }
                }
                else
                {
                    //Ordinary OLE DB connection, atypical for anything we'd want to SQL execute.
                    conn = null;
                    // conn has just been set to null, so this always returns true.
                    return conn != null;
                }
            }

            return false;
        }

        public static void ExecuteWithFixedParameters(DataEngine de, string datasource, Connection conn, RelationalConnection relconn, string sql, List<object> parameters)
        {
            SqlQuery qry = new SqlQuery();
            qry.Connection = conn;
            qry.RelationalConnection = relconn;
            qry.CommandText = sql;
            qry.Datasource = datasource;

            // Values are bound positionally as @p1, @p2 and so on, in list order. The SQL text
            // must use those names. The rows returned are discarded by the dummy reader.
            int i = 1;
            foreach (object v in parameters)
            {
                var p = new TalmeVio.Data.Relational.Parameter();
                p.Variable = new ObjectVariable
                {
                    Value = v,
                    Name = "@p" + i
                };
                i++;
                qry.Parameters.Add(p);
            }

            de.ExecuteQueryReader(qry, new TalmeVio.Data.Access.DummyRowsetReaderHandler());
        }

        /// <summary>
        /// A relational connection takes precedence over a plain one. With neither, the raw
        /// connection string is used directly.
        /// </summary>
        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, string sql)
        {
            if (relconn != null)
            {
                de.ExecuteNonQuery(relconn, de.CreateInstruction(relconn, sql));
            }
            else if (conn != null)
            {
                de.ExecuteNonQuery(conn, de.CreateInstruction(conn, sql));
            }
            else
            {
                QueryTable.ExecuteCommand(connstr, sql);
            }
        }

        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, string proc, IEnumerable<object> parameters)
        {
            if (relconn != null)
            {
                TalmeVio.Data.Access.StoredProcedureInstruction instruction = new TalmeVio.Data.Access.StoredProcedureInstruction(proc, parameters);
                de.ExecuteNonQuery(relconn, instruction);
            }
            else if (conn != null)
            {
                TalmeVio.Data.Access.StoredProcedureInstruction instruction = new TalmeVio.Data.Access.StoredProcedureInstruction(proc, parameters);
                de.ExecuteNonQuery(conn, instruction);
            }
            else
            {
                QueryTable.ExecuteCommand(connstr, proc, parameters);
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one has no connection-string fallback and throws when
        /// both connections are null.
        /// </summary>
        public static void Execute(DataEngine de, string connstr, Connection conn, RelationalConnection relconn, TalmeVio.Data.Access.StoredProcedureInstruction proc)
        {
            if (relconn != null)
            {
                de.ExecuteNonQuery(relconn, (TalmeVio.Data.Access.CustomInstruction)proc);
            }
            else if (conn != null)
            {
                de.ExecuteNonQuery(conn, (TalmeVio.Data.Access.CustomInstruction)proc);
            }
            else
            {
                throw (new NotImplementedException("No connection found."));
            }
        }
    }
}
