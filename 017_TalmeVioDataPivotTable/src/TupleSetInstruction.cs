/*
 * Extends CustomInstruction with three collections (Where, Hierarchies and Tuples) that the
 * constructor creates empty, so callers can add to them at once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using NReco.PivotData;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.PivotTable
{
    public class TupleSetInstruction : CustomInstruction
    {
        /// <summary>
        /// Maps each key to a set of strings, so adding the same value twice under one key keeps a
        /// single copy.
        /// </summary>
        public Dictionary<string, HashSet<string>> Where { get; private set; }
        public List<string> Hierarchies { get; private set; }
        public List<string[]> Tuples { get; private set; }

        public TupleSetInstruction() : base()
        {
            Where = new Dictionary<string, HashSet<string>>();
            Hierarchies = new List<string>();
            Tuples = new List<string[]>();
        }
    }
}
