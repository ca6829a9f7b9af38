/*
 * Value equality for a freestyle report's state, made of the stored XML text plus header, column
 * and row axis states, each holding two-dimensional arrays. FreestyleState compares the three axes
 * through the null-aware static FreestyleAxisState.Equals and compares the XML with ordinal string
 * equality.
 */
using System;
using TalmeVio.Collections;

namespace TalmeVio.Model.Freestyle
{
    public class FreestyleState : IEquatable<FreestyleState>
    {
        public string Xml { get; set; }

        public FreestyleAxisState Headers { get; set; }
        public FreestyleAxisState Columns { get; set; }
        public FreestyleAxisState Rows { get; set; }

        public bool Equals(FreestyleState other)
        {
            if (other == null)
            {
                return false;
            }

            // Calls the static two-argument overload, so two null axes count as equal and a single
            // null axis makes the states unequal.
            return FreestyleAxisState.Equals(Headers, other.Headers) && 
                   FreestyleAxisState.Equals(Columns, other.Columns) && 
                   FreestyleAxisState.Equals(Rows, other.Rows)  &&
                   Xml == other.Xml;
        }
    }

    public class FreestyleAxisState : IEquatable<FreestyleAxisState>
    {
        public object[,] Hierarchies { get; set; }
        public object[,] Members { get; set; }
        public string[,] FormulaeR1C1 { get; set; }

        public bool Equals(FreestyleAxisState other)
        {
            if (other == null)
            {
                return false;
            }

            return IList.Equals(Hierarchies, other.Hierarchies) &&
                   IList.Equals(Members, other.Members) &&
                   IList.Equals(FormulaeR1C1, other.FormulaeR1C1);
        }

        public static bool Equals(FreestyleAxisState state1, FreestyleAxisState state2)
        {
            // Two nulls are equal and exactly one null is unequal; otherwise the instance Equals
            // decides.
            if (state1 == null && state2 == null)
            {
                return true;
            }

            return state1 != null && state2 != null && state1.Equals(state2);
        }
    }
}
