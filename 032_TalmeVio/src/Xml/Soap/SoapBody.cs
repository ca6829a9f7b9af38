/*
 * Abstract base for SOAP body content; it adds nothing to SerialisableObject.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Xml.Soap
{
    public abstract class SoapBody : SerialisableObject
    {

    }
}
