/*
 * Holds a list of variables that is stored as one "variables" XML element and can be read from or
 * written to a string or a file. ReadXml first clears the list. It then adds each child element
 * that SerialisableObject.ReadUnknownElement turns into an IVariable, and stops at the closing
 * "variables" node. WriteXml writes nothing at all for an empty list.
 */
using System;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using TalmeVio.Xml.Serialization;

namespace TalmeVio
{
    /// <inheritdoc cref="List{T}" />
    /// <inheritdoc cref="ISerialisableObject" />
    /// <inheritdoc cref="IXmlSerializable" />
    public class VariableCollection : List<IVariable> , ISerialisableObject , IXmlSerializable
    {
        /// <summary>
        /// Gives the first variable whose Name equals name (case-sensitive), or null if none
        /// matches, so a later duplicate name is never returned.
        /// </summary>
        public IVariable this [ string name ] => this.FirstOrDefault ( v => v.Name == name );
        #region IXmlSerializable Members

        /// <inheritdoc />
        public void WriteXml ( XmlWriter writer )
        {
            // An empty list leaves no element behind, and ReadXml accepts an empty <variables/>
            // for the same state.
            if ( Count == 0 ) return;
            writer.WriteStartElement ( "variables" );
            foreach ( var setting in this )
                setting.WriteXml ( writer );
            writer.WriteEndElement ( );
        }

        /// <inheritdoc />
        public void ReadXml ( XmlReader reader )
        {
            Clear();
            if ( reader.LocalName != "variables" ) throw new Exception ( "Unexpected Node" );

            // An empty element has no end tag, so one Read moves past it and the list stays empty.
            if ( reader.IsEmptyElement )
            {
                reader.Read ( );
                return;
            }

            reader.Read ( );
            while ( true )
            {
                // The loop only returns at a node named "variables". Every other node goes to
                // ReadUnknownElement, which must move the reader forward for the loop to progress.
                switch ( reader.LocalName )
                {
                    case "variables":
                        reader.Read ( );
                        return;
                    default:
                        // A result that is not an IVariable is dropped.
                        if ( SerialisableObject.ReadUnknownElement ( this , reader ) is IVariable set ) Add ( set );
                        break;
                }
            }
        }

        /// <inheritdoc />
        public string Xml
        {
            // The string and file members hand this object to the SerialisableObject helpers,
            // which use ReadXml and WriteXml.
            get => SerialisableObject.GetXml ( this );
            set => SerialisableObject.SetXml ( this , value );
        }

        /// <inheritdoc />
        public void LoadXml ( string Path )
        {
            SerialisableObject.LoadXml ( this , Path );
        }

        /// <inheritdoc />
        public void SaveXml ( string Path )
        {
            SerialisableObject.SaveXml ( this , Path );
        }

        /// <inheritdoc />
        public XmlSchema GetSchema ( ) { return null; }
        #endregion

    }
}
