/*
 * Holds the state that the Report and Dashboard display objects share: identity, embedding options
 * (URL, view mode, display option, pane flags), floating position and size, and the filters and
 * outputs bound to them. WriteXml emits one element whose name and extra attributes come from the
 * derived class through the three abstract members, then writes the associated rectangle, filters
 * and outputs as children. ReadXml mirrors this. It reads the known attributes, hands the others
 * to ReadAttribute, then walks child elements until it reaches its own closing tag.
 * GetDrivingRanges lists the ranges that filter values point to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.PowerBI
{
    public abstract class DisplayObject : SerialisableObject, IGuidObject, IFloatingObject, IRangeDrivenObject
    {
        #region protected methods
        /// <summary>Method to write any object specific attributes</summary>
        protected abstract void WriteAttributes(XmlWriter writer);
        /// <summary>Method to read the specific element name</summary>
        protected abstract void ReadAttribute(XmlReader reader);
        /// <summary>Method to return the specific XML element name</summary>
        protected abstract string XmlElementName { get; }
        #endregion
        /// <summary>
        /// Every new object gets a fresh Guid and empty filter and output collections, so Filters
        /// and Outputs are never null. ReadXml overwrites these defaults only for attributes that
        /// are present.
        /// </summary>
        public DisplayObject()
            : base()
        {
            this.Guid = System.Guid.NewGuid();
            this.Placement = FloatingObjectPlacement.MoveAndSize;
            this.Filters = new FilterCollection();
            this.Outputs = new OutputCollection();
            this.RefreshOnDrivingCellChange = true;
            this.ViewMode = ViewModes.View;
            this.DisplayOption = DisplayOptions.FitToPage;
            this.FilterPaneEnabled = false;
            this.NavContentPaneEnabled = false;
        }


        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string EmbedUrl { get; set; }

        public ViewModes ViewMode { get; set; }
        public DisplayOptions DisplayOption { get; set; }
        public bool FilterPaneEnabled { get; set; }
        public bool NavContentPaneEnabled { get; set; }

        /// <summary>
        /// The setter is private, so this collection instance is fixed for the object's life and
        /// ReadXml fills it in place.
        /// </summary>
        public FilterCollection Filters { get; private set; }
        public OutputCollection Outputs { get; private set; }
        public bool RefreshOnDrivingCellChange { get; set; }

        /// <summary>
        /// Builds a new list on each call from the filters whose value is a range variable with a
        /// non-null range, keeping the filter order. For example, take three filters: one holds a
        /// range variable with a range, one holds a range variable without one, and one holds
        /// another kind of variable. They give a list of one range.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            List<Range> ErgArray = new List<Range>();

            foreach (Filter f in Filters)
            {
                IRangeVariable tVariable = f.Value as IRangeVariable;

                // The null-conditional covers both a value that is not an IRangeVariable and a
                // null value, so neither case throws.
                if (tVariable?.Range != null)
                {
                    ErgArray.Add(tVariable.Range);
                }
            }

            return ErgArray;
        }

        #region IFloatingObject members
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public FloatingObjectPlacement Placement { get; set; }
        public string AssociatedShapeName { get; set; }
        public bool PrintObject { get; set; }
        public System.Drawing.Rectangle AssociatedRectangle { get; set; }
        public bool Hidden { get; set; }
        #endregion

        #region Reading and writing
        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(this.XmlElementName);
            writer.WriteAttributeString("guid", this.Guid.ToString());
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("embedurl", this.EmbedUrl);
            // Enums are stored as their integer values in invariant culture, so ReadXml can cast
            // them back. Renumbering an enum member would change how saved data loads.
            writer.WriteAttributeString("viewmode", ((int)this.ViewMode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("displayoption", ((int)this.DisplayOption).ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("filterpaneenabled", BoolToString(this.FilterPaneEnabled));
            writer.WriteAttributeString("navcontentpaneenabled", BoolToString(this.NavContentPaneEnabled));
            // Derived attributes are written here so they land on the same start element. They
            // must be written before any child element is started.
            this.WriteAttributes(writer);
            writer.WriteAttributeString("refreshondrivingcellchange", BoolToString(this.RefreshOnDrivingCellChange));
            writer.WriteAttributeString("left", this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", this.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", this.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("placement", ((int)this.Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(this.PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(this.Hidden));
            // Children follow all attributes. ReadXml finds them by element name, so it does not
            // rely on their order among themselves.
            this.WriteAssociatedRectangle(writer);
            this.Filters.WriteXml(writer);
            this.Outputs.WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>See <see cref="SerialisableObject"/>.</summary>
        public override void ReadXml(XmlReader reader)
        {
            // The reader must be on this object's own start element; otherwise an exception is
            // thrown before anything changes.
            if (reader.LocalName != this.XmlElementName)
                throw new Exception("Unexpected Node");

            // Captured before the attribute loop, because MoveToNextAttribute moves the reader
            // onto attribute nodes.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        // The Guid constructor throws on text that is not in a Guid format.
                        this.Guid = new Guid(reader.Value);
                        break;
                    case "name":
                        this.Name = reader.Value;
                        break;
                    case "embedurl":
                        this.EmbedUrl = reader.Value;
                        break;
                    case "viewmode":
                        this.ViewMode = (ViewModes)Int32.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "displayoption":
                        this.DisplayOption = (DisplayOptions)Int32.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "filterpaneenabled":
                        this.FilterPaneEnabled = IsTrue(reader.Value);
                        break;
                    case "navcontentpaneenabled":
                        this.NavContentPaneEnabled = IsTrue(reader.Value);
                        break;
                    case "refreshondrivingcellchange":
                        this.RefreshOnDrivingCellChange = IsTrue(reader.Value);
                        break;
                    case "left":
                        this.Left = Single.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "top":
                        this.Top = Single.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "height":
                        this.Height = Single.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "width":
                        this.Width = Single.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "placement":
                        this.Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
                        break;
                    case "print":
                        this.PrintObject = IsTrue(reader.Value);
                        break;
                    case "hidden":
                        this.Hidden = IsTrue(reader.Value);
                        break;
                    default:
                        // Every attribute not handled above goes to the derived class, including
                        // unknown ones.
                        this.ReadAttribute(reader);
                        break;
                }
            }
            // For an empty element, one Read leaves the reader on the node after it.
            if (isEmpty)
                reader.Read(); // Skip to next node
            else
            {
                reader.Read(); // Move to child element 

                bool finished = false;
                while (!finished)
                {
                    // This is checked before the switch so that the matching end tag ends the loop
                    // and is consumed. Each case below must advance the reader past its own
                    // element, or the loop never ends.
                    if (reader.LocalName == this.XmlElementName)
                    {
                        finished = true;
                        reader.Read();
                        continue;
                    }
                    switch (reader.LocalName)
                    {
                        case "associatedrange":
                            this.ReadAssociatedRectangle(reader);
                            break;

                        case "filters":
                            this.Filters.ReadXml(reader);
                            break;

                        case "outputs":
                            this.Outputs.ReadXml(reader);
                            break;

                        default:
                            // Unknown children are skipped whole, together with their content.
                            reader.Skip();
                            break;
                    }

                }
            }
        }
        #endregion

    }
}
