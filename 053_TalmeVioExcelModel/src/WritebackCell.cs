/*
 * Records one cell for writeback: its previous value, connection number, formula, member names and
 * whether it is a leaf. Only Connection and IsLeaf can be read from outside.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Excel.Model
{
    public class WritebackCell
    {
        private object _oldValue;
        public int Connection
        {
            get;
            private set;
        }
        public bool IsLeaf
        {
            get;
            private set;
        }
        private string _formula;
        private string[] _members;
        public WritebackCell(object oldValue, int connection, string formula, IEnumerable<string> members, bool isLeaf)
        {
            _oldValue = oldValue;
            this.Connection = connection;
            _formula = formula;
            // Copied to an array, so later changes to the passed sequence have no effect; a null
            // sequence throws.
            _members = members.ToArray();
            this.IsLeaf = isLeaf;
        }
    }
}
