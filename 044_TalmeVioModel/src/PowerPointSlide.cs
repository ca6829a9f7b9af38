/*
 * Holds the settings for one slide and round-trips them through XML: an identifier, an optional
 * title variable, a source worksheet range and four flags. ReadXml expects the reader on a "slide"
 * start element. It takes the Guid and flags from attributes, then walks the child elements until
 * it reaches the closing "slide" node. WriteXml emits the same attribute and element names, so
 * what it writes can be read back. The collection, built with the "slides" element name, finds
 * slides by Guid and hands back a blank slide from New.
 */
using System;
using System.Linq;
using System.Xml;

using GemBox.Presentation;

using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class PowerPointSlideCollection : SerialisableAbstractObjectCollection<PowerPointSlide>
    {
        public PowerPointSlideCollection() : base("slides") 
        {
        } 

        /// <summary>
        /// Returns the first slide whose Guid matches, or null when none does; if two slides share
        /// a Guid, the earlier one wins.
        /// </summary>
        public PowerPointSlide this[ Guid guid ]
        {
            get
            {
                return this.FirstOrDefault( slide => (slide.Guid == guid) );
            }
        }

		protected override PowerPointSlide New( XmlReader reader )
		{
			return new PowerPointSlide();
		}
	}

	public class PowerPointSlide : SerialisableObject, IGuidObject
	{
		#region Constructors

		public PowerPointSlide()
		{		
			// Each new slide gets its own Guid, which ReadXml replaces when the element carries a
			// guid attribute.
			Guid = Guid.NewGuid();
		}

		#endregion Constructors

		#region Properties

        public Guid Guid { get; set; }

        public IVariable<String> Title { get; set; }

		
		public Range SourceRange { get; set; }

        public bool ResizeToFit { get; set; }

        public bool KeepAspectRatio { get; set; }

        public bool UseTitle { get; set; }

        public bool CreatePowerpointCharts { get; set; }

		#region Serialisation

		public override void ReadXml( XmlReader reader )
		{
			if( reader.LocalName != "slide" )
			{
				throw new Exception( "Unexpected Node" );
			}

			// IsEmptyElement has to be captured before MoveToNextAttribute moves the reader onto
			// the attributes, where it no longer describes the element.
			bool isElementEmpty = reader.IsEmptyElement;

			// Unrecognised attributes fall through the switch and are ignored; missing ones leave
			// the constructor's new Guid and the flags false.
			while( reader.MoveToNextAttribute() )
			{
				switch( reader.Name )
				{
                    case "guid":
                        // The Guid constructor throws FormatException if the attribute text is not
                        // a valid Guid.
                        Guid = new Guid( reader.Value );
						break;

					case "resizetofit":
                        ResizeToFit = IsTrue( reader.Value );
						break;

                    case "keepaspectratio":
                        KeepAspectRatio = IsTrue(reader.Value);
						break;

                    case "usetitle":
                        UseTitle = IsTrue(reader.Value);
                        break;

                    case "createpowerpointcharts":
                        CreatePowerpointCharts = IsTrue(reader.Value);
                        break;
                }
			}
            // move to first child node
			if( isElementEmpty )
			{
                // A self-closing <slide/> has no children and no end tag, so one Read steps past
                // it and leaves the reader on whatever follows.
                reader.Read();
				return;
			}
			reader.Read();

            while (true)
            {
                // The loop exits only on the closing slide node, so each branch relies on the call
                // it makes to move the reader forward; without that, it would spin on the same
                // node.
                switch (reader.LocalName)
                {
                    case "slide":
                        // The reader is on </slide> here, and this Read consumes it so the caller
                        // resumes at the next sibling.
                        reader.Read();
                        return;

                    case "sourceRange":
                        this.SourceRange = Workbook.ReadRangeElementWithName( reader, "sourceRange", ReadUnknownElement );
                        continue;

                    default:
                        {
                            // Other children are parsed generically and only a variable named
                            // "title" is kept; if it is not an IVariable<string>, the as cast
                            // stores null in Title.
                            IVariable oVar = ReadUnknownElement( reader ) as IVariable;
                            if (oVar != null )
                            {
                                switch (oVar.Name)
                                {
                                    case "title":
                                        this.Title = oVar as IVariable<string>;
                                        break;
                                }
                            }
                        }
                        break;
                }
            }
        }

		public override void WriteXml( XmlWriter writer )
		{
            // Start the element and attributes
            writer.WriteStartElement( "slide" );
            writer.WriteAttributeString( "guid", this.Guid.ToString() );
            writer.WriteAttributeString( "resizetofit", BoolToString( this.ResizeToFit ) );
            writer.WriteAttributeString( "keepaspectratio", BoolToString( this.KeepAspectRatio ) );
            writer.WriteAttributeString( "usetitle", BoolToString( this.UseTitle ) );
            writer.WriteAttributeString( "createpowerpointcharts", BoolToString( this.CreatePowerpointCharts ) );

            Workbook.WriteRangeElementWithName( writer, this.SourceRange, "sourceRange" );

            // Title is optional; when it is not written, ReadXml leaves Title null on reload.
            if (this.Title != null)
            {
                this.Title.WriteXml( writer, "title" );
            }
            writer.WriteEndElement();  // End the slide element
		}

	
		#endregion Serialisation

		#endregion Properties
	}
}
