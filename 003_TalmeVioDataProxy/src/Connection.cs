/*
 * Data contract that carries a caller's connection request across a serialized boundary as plain
 * strings. ProxyAccessor maps its Database and Cube onto a configured connection. Server is only
 * checked and copied and is not used to choose the target. SessionID is always passed on. UserID
 * and Password are used only when the mapped connection requires a password.
 */
#region "Using directives"

using System.Runtime.Serialization;

#endregion

namespace TalmeVio.Data.Proxy
{
    [DataContract]
    public class Connection
    {
        //Constructor 
        public Connection()
        {

        }

        string _server;
        string _database;
        string _cube;
        string _sessionid;
        string _userid;
        string _password;

        [DataMember]
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        [DataMember]
        public string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        [DataMember]
        public string Cube
        {
            get { return _cube; }
            set { _cube = value; }
        }

        [DataMember]
        public string SessionID
        {
            get { return _sessionid; }
            set { _sessionid = value; }
        }

        [DataMember]
        public string UserID
        {
            get { return _userid; }
            set { _userid = value; }
        }

        [DataMember]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }
    }
}
