/*
 * Holds repeaters saved under a repeaters element and finds one by its Guid.
 */
namespace TalmeVio.Model
{
    using System;
    using TalmeVio.Collections;
    using TalmeVio.Xml.Serialization;

    public class RepeaterCollection : SerialisableObjectCollection<Repeater>
    {
        public RepeaterCollection() : base("repeaters")
        {
        }

        /// <summary>
        /// Scans in order and returns the first repeater with a matching Guid, or null when none
        /// matches.
        /// </summary>
        public Repeater this[Guid Guid]
        {
            get
            {
                foreach (var r in this)
                {
                    if (r.Guid == Guid)
                    {
                        return r;
                    }
                }
                return null;
            }
        }
    }
}
