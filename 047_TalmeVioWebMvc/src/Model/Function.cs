/*
 * Base for serialisable functions that carry a formula together with row and column numbers.
 */
using System;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public abstract class Function : SerialisableObject
    {
        public Int32 Row { get; set; }

        public Int32 Column { get; set; }

        public String Formula { get; set; }
    }
}
