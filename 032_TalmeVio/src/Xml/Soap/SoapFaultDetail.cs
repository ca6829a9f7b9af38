/*
 * Abstract base for SOAP fault detail entries. Writing them always throws NotSupportedException.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Xml.Soap
{
    public abstract class SoapFaultDetail : SerialisableObject
    {
        /// <inheritdoc />
        public override void WriteXml ( XmlWriter writer )
        {
            throw new NotSupportedException ( );
        }
    }
}
