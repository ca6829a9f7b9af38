/*
 * Abstract base for SOAP headers with an optional MustUnderstand flag.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Xml.Soap
{
    public abstract class SoapHeader : SerialisableObject
    {
        public bool? MustUnderstand { get; set; }
    }
}
