/*
 * Holds a tuple-set instruction's filter sets, hierarchy names and string-array tuples, all
 * created empty by the constructor for callers to fill.
 */
using System.Collections.Generic;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.AnalysisServices
{
    public class TupleSetInstruction : CustomInstruction
    {
        /// <summary>
        /// Each key maps to a HashSet, so adding the same value twice under one key stores it once.
        /// </summary>
        public Dictionary<string, HashSet<string>> Where { get; private set; }

        public List<string> Hierarchies { get; private set; }
        public List<string[]> Tuples { get; private set; }


        public TupleSetInstruction()
        {
            Where = new Dictionary<string, HashSet<string>>();

            Hierarchies = new List<string>();
            Tuples = new List<string[]>();
        }
    }
}
