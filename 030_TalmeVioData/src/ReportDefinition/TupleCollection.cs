/*
 * A tuple collection bound to an XML node name, exposing its parent as a Report when one owns it.
 */
using System;

namespace TalmeVio.Data.ReportDefinition
{
    public class TupleCollection : ReportObjectCollection<Tuple>
    {
        public TupleCollection(string xmlNodeName) : base(xmlNodeName)
        { }

        public Report Report => Parent as Report;
    }
}
