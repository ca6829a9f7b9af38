/*
 * Reads a "functions" XML list by creating the right Function subclass for each child element,
 * chosen from the element's local name.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    public class FunctionCollection : SerialisableAbstractObjectCollection<Function>
    {
        public FunctionCollection() : base("functions") { }

        protected override Function New(XmlReader reader)
        {
            switch (reader.LocalName)
            {
                case "xl3setproperty":
                    return new Model.XL3SetPropertyFunction();
                case "subtotal":
                    return new Model.Subtotal();
                case "_xlfnsingle":
                    return new Model._xlfnSingle();
                // Any other element name throws ArgumentException, so each new Function subclass
                // needs its own case here.
                default:
                    throw new ArgumentException();
            }
        }
    }
}
