/*
 * Reads a SOAP Fault element into its code, string and actor texts. Writing always throws
 * NotSupportedException. ReadXml walks the children until the closing "Fault" node. Elements
 * inside "detail" go to the virtual ReadDetail, which by default skips them, and other unknown
 * elements are skipped. The constructor creates Detail empty, and nothing shown here fills it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JetBrains.Annotations;
using TalmeVio.Xml.Serialization;


namespace TalmeVio.Xml.Soap
{
    public class SoapFault : SerialisableObject
    {
        public string FaultCode { [UsedImplicitly] [PublicAPI] get; set; }

        public string FaultString { [UsedImplicitly] [PublicAPI] get; set; }

        public string FaultActor { [UsedImplicitly] [PublicAPI] get; set; }

        public List<SoapFaultDetail> Detail { [UsedImplicitly] [PublicAPI] get; private set; }


        public SoapFault ( )
        {
            Detail = new List<SoapFaultDetail> ( );
        }


        /// <inheritdoc />
        public override void ReadXml ( XmlReader reader )
        {
            
            if ( reader.LocalName != "Fault" ) throw new Exception ( "Unexpected Node" );
            // For <Fault/>, all three texts stay null.
            if ( reader.IsEmptyElement )
            {
                reader.Read ( );
                return;
            }


            reader.Read ( );
            var isDetail = false;

            while ( true )
                switch ( reader.LocalName )
                {
                    // The end tag of Fault finishes reading, and Read moves the reader past it.
                    case "Fault":

                        reader.Read ( );
                        return;

                    case "faultcode":
                        FaultCode = reader.ReadElementContentAsString ( );
                        break;
                    case "faultstring":
                        FaultString = reader.ReadElementContentAsString ( );
                        break;

                    case "faultactor":
                        FaultActor = reader.ReadElementContentAsString ( );
                        break;

                    case "detail":
                        // The start tag and the end tag of detail share a name, so each one flips
                        // the flag. For <detail><x/></detail>, the flag turns true, x goes to
                        // ReadDetail, and the end tag turns it false again.
                        isDetail = !isDetail;
                        reader.Read ( );
                        break;

                    default:

                        // Skip drops the whole unknown element, including its content.
                        if ( isDetail ) ReadDetail ( reader );
                        else reader.Skip ( );
                        break;
                }
        }

        /// <param name="reader"></param>
        protected virtual void ReadDetail ( XmlReader reader )
        {
            reader.Skip ( );
        }

        /// <inheritdoc />
        public override void WriteXml ( XmlWriter writer )
        {
            throw new NotSupportedException ( );
        }
    }
}
