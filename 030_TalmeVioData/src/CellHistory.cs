/*
 * Holds a tuple of strings together with a DataTable of its history; both are set in the
 * constructor and can't be changed afterwards.
 */
namespace TalmeVio.Data
{
    using System;
    using System.Data;

    public class CellHistory
    {
        public CellHistory(string[] tuple, DataTable history)
        {
            this.Tuple = tuple;
            this.History = history;        
        }

        public string[] Tuple { get; private set; }

        public DataTable History { get; private set; }
    }
}
