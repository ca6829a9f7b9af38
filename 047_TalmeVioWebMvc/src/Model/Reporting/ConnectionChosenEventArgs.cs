/*
 * Carries a data connection in event arguments. Both constructors create a fresh Connection, and
 * the three-argument one also sets its server, database and cube variables.
 */
using System;
using TalmeVio.Data;

namespace TalmeVio.Web.Mvc.Model.Reporting
{
    public class ConnectionChosenEventArgs : EventArgs
    {
        public Data.Connection Connection;

        public ConnectionChosenEventArgs(IVariable<string> Server, IVariable<string> Database, IVariable<string> Cube)
        {
            // Init must run first because Connection stays null until it does.
            Init();
            Connection.Server = Server;
            Connection.Database = Database;
            Connection.Cube = Cube;
        }

        public ConnectionChosenEventArgs()
        {
            Init();
        }

        private void Init()
        {
            Connection = new Connection();
        }
    }
}
