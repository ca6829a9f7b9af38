using System;
using System.Collections.Generic;
using System.Xml;
using TalmeVio.Xml.Serialization;
namespace TalmeVio.Model
{
	/// <summary>
	/// Represents an excel picture that XL3 can use to perform hyper linking.
	/// </summary>
    public class PictureLink : TalmeVio.Xml.Serialization.SerialisableObject, IGuidObject, IRangeDrivenObject
    {
        /// <summary>
        /// Prefix text for toolbar links. Nothing in this class reads it, so other code defines its
        /// meaning.
        /// </summary>
        public const string ToolbarPrefix = "XL3Toolbar:";
		 /// <summary>
        /// The Link type
        /// </summary>
        public PictureLinkType LinkType { get; set; }
		 /// <summary>
        /// Link to this range when the LinkType is a range link
        /// </summary>
        public Range LinkTo { get; set; }
		 /// <summary>
        /// Link to this url when the LinkType is a ULR
        /// </summary>
        public String LinkToUrl { get; set; }
		 /// <summary>
        /// When the LinkType is "Range".  Use the value in the Built range as the target of the link, rather than the range
        /// </summary>
        [Obsolete("No longer used, now just uses the value of a cell.")]
        public bool UseLinkToValue { get; set; }
		 /// <summary>
        /// If this picturelink is enabled.
        /// </summary>
        public bool Enabled { get; set; }
		 /// <summary>
        /// Constructor
        /// </summary>
        public PictureLink()
        {
            // Each new link gets a fresh Guid. Name is derived from it, so two new links never
            // share a name unless the Guid is later overwritten by ReadXml or Clone.
            Guid = Guid.NewGuid();
            // Parameters has a private setter, so it is never null after construction. WriteXml
            // relies on this when it calls Parameters.WriteXml without a check.
            Parameters = new OutputParameterCollection();
            // Links start enabled. A saved link with no "enabled" element therefore reads back as
            // enabled.
            Enabled = true;
        }
		 /// <summary>
        /// Get the name of this Picture Link. 
        /// </summary>
        public string Name
        {
            // The name is "@PL" plus the first 27 of the 32 hex digits of the Guid with its dashes
            // removed, giving 30 characters in all. For example, Guid 1234abcd-... gives
            // "@PL1234abcd...".
            get { return "@PL" + Guid.ToString().Replace("-", "").Substring(0, 27); }
        }
		 /// <summary>
        /// Read XML
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            // Callers must position the reader on the picturelink start element. Any other node is
            // rejected before anything is read.
            if (reader.LocalName != "picturelink")
                throw new Exception("Unexpected Node");
            // Capture this before moving through the attributes, because IsEmptyElement only
            // describes the element node itself.
            bool empty = reader.IsEmptyElement;
            // Steps past every attribute; their values are ignored.
            do { } while (reader.MoveToNextAttribute());
            // A self-closing element has no children and no end tag, so a single Read moves past
            // it and all defaults stay in place.
            if (empty){
                reader.Read();
                return;
            }
            reader.Read();
            // The loop exits only when the closing picturelink tag is reached. Every branch must
            // advance the reader, or the loop never ends.
            while (true){
                switch (reader.LocalName){
                    case "picturelink": // End of Element
                        reader.Read(); // Move beyond end element
                        return;
                    case "guid":
                        Guid = new Guid(reader.ReadElementContentAsString());
                        break;
                    case "linktype":
                        LinkType = (PictureLinkType)reader.ReadElementContentAsInt();
                        break;
                    case "linkto":
                        // Steps into the linkto wrapper, so the range element itself is read as an
                        // unknown element.
                        reader.Read();
                        // If the element is not a Range, the as-cast leaves LinkTo null instead of
                        // throwing.
                        LinkTo = ReadUnknownElement(reader) as Range;
                        // Moves past the closing linkto tag.
                        reader.Read();
                        break;
                    case "uselinktovalue":
                        UseLinkToValue = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "enabled":
                        Enabled = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "linktourl":
                        LinkToUrl = reader.ReadElementContentAsString();
                        break;
                    case "parameters":
                        // A fresh collection replaces the one from the constructor, so existing
                        // parameters are not merged with the ones read.
                        Parameters = new OutputParameterCollection();
                        Parameters.ReadXml(reader);
                        break; 

                    // Unrecognised elements are consumed through the unknown-element reader. Only
                    // a variable named "tooltip" is kept; anything else is discarded.
                    default:
                        var potentialVariable = ReadUnknownElement(reader) as IVariable;
                        if(potentialVariable != null)
                        {
                            if(potentialVariable.Name == "tooltip")
                            {
                                // If the variable is not a string variable, Tooltip becomes null.
                                Tooltip = potentialVariable as IVariable<string>;    
                            }
                        }
                        break;
                }
            }
        }
		 /// <summary>
        /// Write XML
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("picturelink");
            writer.WriteElementString("guid", this.Guid.ToString());
            // linkto is written only when a range is set. On read-back LinkTo then keeps its
            // default of null.
            if (this.LinkTo != null)
            {
                writer.WriteStartElement("linkto");
                Workbook.WriteRangeElement(writer, this.LinkTo, false);
                writer.WriteEndElement();
            }
            // The enum is stored as its integer value, which matches the ReadElementContentAsInt
            // cast in ReadXml.
            writer.WriteElementString("linktype", System.Convert.ToInt32(LinkType).ToString());
            writer.WriteElementString("linktourl", LinkToUrl);
            writer.WriteElementString("uselinktovalue", BoolToString(UseLinkToValue));
            writer.WriteElementString("enabled", BoolToString(Enabled));
            this.Parameters.WriteXml(writer);
            
            // The tooltip is written as a variable named "tooltip", so ReadXml's default branch
            // can recognise it by name.
            if(Tooltip != null)
                Tooltip.WriteXml(writer, "tooltip");
            
            writer.WriteEndElement();
        }
		 /// <summary>
        /// The tooltip - used as the heading of the popup window
        /// </summary>
        public IVariable<string> Tooltip { get; set; }
		 /// <summary>
        /// Returns the list of parameters to the report.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This collection allows you to set a parameter on a property.  For instance,
        /// on the <see cref="DimensionSlicer.FilterOn"/> property, you can set an
        /// OutputParameter, which is an XL3 expression that can itself reference or concatenate
        /// in other spreadsheet values.
        /// </para>
        /// </remarks>
        public OutputParameterCollection Parameters { get; private set; }
		 /// <summary>
        /// This picturelink's guid value
        /// </summary>
        public Guid Guid { get; set; }
        /// <summary>
        /// Always true: a link refreshes whenever any of its driving ranges changes.
        /// </summary>
        public bool RefreshOnDrivingCellChange { get { return true; } }
		 /// <summary>
        /// Create a clone of this picturelink
        /// </summary>
        /// <param name="book">Book containing the object.  Used to match objects to slicers or variables, etc.</param>
        /// <returns>A copy of this picturelink</returns>
        public PictureLink Clone(Workbook book)
	    {
			// The new link gets its own Guid here, but assigning Xml below overwrites it with the
			// source's guid. The clone therefore shares Guid and Name with the original.
			var ret = new PictureLink();
			// While this scope is open, unknown elements met during deserialisation are resolved
			// through the book's custom reader. The scope ends after the single assignment.
			using (new UnknownElementReader(book.ReadCustomXml))
				ret.Xml = this.Xml;
			return ret;
		}
		 /// <summary>
		 /// Only the tooltip can drive a refresh, and only when it is range-backed and its range is
		 /// valid. Otherwise the list is empty.
		 /// </summary>
		 public List<Range> GetDrivingRanges()
        {
            var ret = new List<Range>();

            if (Tooltip != null)
            {
                if (Tooltip is StringRangeVariable)
                {
                    StringRangeVariable rng = Tooltip as StringRangeVariable;
                    if (rng.RangeIsOK)
                        ret.Add(rng.Range);
                }
            }

            return ret;
        }
    }
}
