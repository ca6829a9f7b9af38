/*
 * Data contract that GetProxyInfo fills from a mapped connection and returns across a serialized
 * boundary. Type is the integer value of the connection type, and Server, Database and Cube are
 * the mapped target's names, not the caller's. ServerVersion is the engine's version string.
 * RequiresPassword is copied from the mapped connection.
 */
#region "Using directives"

using System;
using System.Runtime.Serialization;

#endregion

namespace TalmeVio.Data.Proxy
{
    [DataContract]
    public class ProxyInformation
    {
        //Constructor 
        public ProxyInformation()
        {

        }

        /// <summary>
        /// Until they are set, Type is 0, RequiresPassword is false and the strings are null.
        /// </summary>
        int type;
        string server;
        string database;
        string cube;
        string serverversion;
        bool requirespassword;

        [DataMember]
        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        [DataMember]
        public string Server
        {
            get { return server; }
            set { server = value; }
        }

        [DataMember]
        public string Database
        {
            get { return database; }
            set { database = value; }
        }

        [DataMember]
        public string Cube
        {
            get { return cube; }
            set { cube = value; }
        }

        [DataMember]
        public string ServerVersion
        {
            get { return serverversion; }
            set { serverversion = value; }
        }

        [DataMember]
        public bool RequiresPassword
        {
            get { return requirespassword; }
            set { requirespassword = value; }
        }
    }
}
