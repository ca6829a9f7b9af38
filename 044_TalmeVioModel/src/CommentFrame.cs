/*
 * Holds the settings of a floating comment frame on a sheet, such as its position, size, border,
 * title, display options and an optional hour limit, and converts them to and from a commentframe
 * XML element. Identity, position, placement, print and hidden state and border are stored as
 * attributes, and everything else as child elements; ReadXml reads each group from the matching
 * place. GetDrivingRanges reports the source range and, when the hour limit is a range variable,
 * that range too. Clone copies a frame by passing its XML through a new instance and then giving
 * the copy a fresh Guid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class CommentFrame : SerialisableObject, IFloatingObject, IGuidObject, IRangeDrivenObject
    {
        /// <summary>
        /// Sets a fresh Guid, free-floating placement and printing on. Every other flag starts
        /// false, numbers start at zero and references start null, and ReadXml keeps these defaults
        /// for any value the XML leaves out.
        /// </summary>
        public CommentFrame() : base()
        {
            Guid = System.Guid.NewGuid();
            Placement = FloatingObjectPlacement.FreeFloating;
            PrintObject = true;
        }

        public Rectangle AssociatedRectangle
        {
            get;
            set;
        }

        public Guid Guid
        {
            get;
            set;
        }

        public Guid ReportGuid
        {
            get;
            set;
        }

        public Range SourceRange
        {
            get;
            set;
        }

        public bool ExactMatch
        {
            get;
            set;
        }

        public int ConnectionID
        {
            get;
            set;
        }

        public bool ShowDetails
        {
            get;
            set;
        }

        public bool ShowReplies
        {
            get;
            set;
        }

        public bool AutoExpandReplies
        {
            get;
            set;
        }

        public bool HideUserName
        {
            get;
            set;
        }

        public bool HideTime
        {
            get;
            set;
        }

        public bool HideCommentSlice
        {
            get;
            set;
        }

        public bool AutoSize
        {
            get;
            set;
        }

        public float Left
        {
            get;
            set;
        }

        public float Top
        {
            get;
            set;
        }

        public float Width
        {
            get;
            set;
        }

        public float Height
        {
            get;
            set;
        }

        public FloatingObjectPlacement Placement
        {
            get;
            set;
        }

        public string AssociatedShapeName
        {
            get;
            set;
        }

        public bool PrintObject
        {
            get;
            set;
        }

        public bool Hidden
        {
            get;
            set;
        }

        public bool ShowTitle
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string DetailsCaption
        {
            get;
            set;
        }

        public bool ShowAddComment
        {
            get;
            set;
        }

        public System.Drawing.Color BorderColor
        {
            get;
            set;
        }

        public int BorderWidth
        {
            get;
            set;
        }

        public bool LimitByHours
        {
            get;
            set;
        }

        /// <summary>
        /// When this is a DoubleRangeVariable its range is one of the driving ranges; it stays null
        /// unless set directly or read from an element named hourlimit.
        /// </summary>
        public IVariable<double> HourLimit
        {
            get;
            set;
        }

        #region ICommentObject Methods
        /// <summary>
        /// Fixed at true for every frame, with no setter and no stored value.
        /// </summary>
        public bool RefreshOnDrivingCellChange
        {
            get
            {
                return true;
            }
        }
        #endregion ICommentObject Methods

        #region XML Methods

        /// <summary>
        /// Expects the reader on the start of a commentframe element and throws otherwise; on a
        /// normal return the reader sits on the node after the element.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "commentframe")
            {
                throw new Exception("Unexpected Node");
            }

            // IsEmptyElement must be captured here while the reader is still on the element,
            // because once MoveToNextAttribute moves it onto an attribute, IsEmptyElement reports
            // false.
            bool isempty = reader.IsEmptyElement;

            // Attributes may come in any order, and names not listed are ignored. Numbers are
            // parsed with the invariant culture, so "12.5" reads as twelve and a half whatever the
            // machine's locale.
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;

                    case "left":
                        Left = float.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "top":
                        Top = float.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "height":
                        Height = float.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "width":
                        Width = float.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "placement":
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
                        break;

                    case "print":
                        PrintObject = IsTrue(reader.Value);
                        break;

                    case "hidden":
                        Hidden = IsTrue(reader.Value);
                        break;

                    case "bordercolor":
                        // FromHtml accepts both the colour name and the #RRGGBB form that ToHtml
                        // can write.
                        BorderColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "borderwidth":
                        BorderWidth = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }

            // Reading from the attribute position moves on to the node after the empty element, so
            // no child values are read.
            if (isempty) { reader.Read(); return; }  // Nothing here

            // Moves from the last attribute to the first child node.
            reader.Read();

            // Each case must leave the reader on a later node. ReadElementContentAsString consumes
            // the whole element, and the loop ends only on reaching the closing commentframe tag,
            // whose LocalName matches the first case.
            do
            {
                switch (reader.LocalName)
                {
                    case "commentframe":
                        reader.Read();
                        return;


                    case "reportguid":
                        ReportGuid = new Guid(reader.ReadElementContentAsString());
                        break;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;

                    case "showtitle":
                        ShowTitle = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "title":
                        Title = reader.ReadElementContentAsString();
                        break;

                    case "showaddcomment":
                        ShowAddComment = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "sourcerange":
                        SourceRange = Workbook.ReadRangeElementWithName(reader, "sourcerange", this.ReadUnknownElement);
                        break;

                    case "exactmatch":
                        ExactMatch = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "connectionid":
                        // Int32.Parse throws FormatException on non-numeric text or
                        // OverflowException outside the int range, and either one stops the whole
                        // read.
                        ConnectionID = Int32.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture);
                        break;

                    case "autosize":
                        AutoSize = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "autoexpandreplies":
                        AutoExpandReplies = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "showreplies":
                        ShowReplies = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "showdetails":
                        ShowDetails = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hideusername":
                        HideUserName = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hidetime":
                        HideTime = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "hidecommentslice":
                        HideCommentSlice = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "detailscaption":
                        DetailsCaption = reader.ReadElementContentAsString();
                        break;

                    case "limitbyhours":
                        LimitByHours = IsTrue(reader.ReadElementContentAsString());
                        break;

                    default:
                        // Any other element goes to ReadUnknownElement. Its result is kept only
                        // when it is a variable named hourlimit, and the as cast leaves HourLimit
                        // null if that variable is not an IVariable<double>.
                        if (this.ReadUnknownElement(reader) is IVariable var)
                        {
                            if (var.Name == "hourlimit")
                            {
                                HourLimit = var as IVariable<double>;
                            }
                        }
                        break;
                }
            }
            while (true);
        }

        /// <summary>
        /// Writes one commentframe element in the layout ReadXml expects. All attributes come
        /// first, since XmlWriter accepts attributes only before any child content, and the
        /// associated rectangle and the child elements follow.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("commentframe");

            writer.WriteAttributeString("guid", Guid.ToString());

            // The invariant culture keeps the decimal point fixed, so ReadXml's invariant parse
            // reads the same value back on any locale.
            writer.WriteAttributeString("left", Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", Height.ToString(CultureInfo.InvariantCulture));

            // Placement is stored as its integer value, not its name.
            writer.WriteAttributeString("placement", ((int)Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(Hidden));

            // ToHtml gives a colour name for known colours and #RRGGBB for others.
            writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
            writer.WriteAttributeString("borderwidth", BorderWidth.ToString(CultureInfo.InvariantCulture));

            this.WriteAssociatedRectangle(writer);

            writer.WriteElementString("reportguid", ReportGuid.ToString());
            writer.WriteElementString("showtitle", ShowTitle.ToString());
            writer.WriteElementString("title", Title);

            writer.WriteElementString("showaddcomment", ShowAddComment.ToString());

            Workbook.WriteRangeElementWithName(writer, SourceRange, "sourcerange");

            writer.WriteElementString("exactmatch", ExactMatch.ToString());
            writer.WriteElementString("connectionid", ConnectionID.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("autosize", BoolToString(AutoSize));
            writer.WriteElementString("autoexpandreplies", BoolToString(AutoExpandReplies));
            writer.WriteElementString("showreplies", BoolToString(ShowReplies));
            writer.WriteElementString("showdetails", BoolToString(ShowDetails));
            writer.WriteElementString("hideusername", BoolToString(HideUserName));
            writer.WriteElementString("hidetime", BoolToString(HideTime));
            writer.WriteElementString("hidecommentslice", BoolToString(HideCommentSlice));
            writer.WriteElementString("detailscaption", DetailsCaption);
            writer.WriteElementString("limitbyhours", BoolToString(LimitByHours));
            // The element is omitted when there is no hour limit, and ReadXml then leaves
            // HourLimit null. The name hourlimit is what ReadXml's default branch looks for.
            if (HourLimit != null)
                HourLimit.WriteXml(writer, "hourlimit");

            writer.WriteEndElement();
        }

        #endregion XML Methods

        #region IDrivenObject Methods

        /// <summary>
        /// Returns the ranges that drive this comment frame: the source range
        /// and, if it is range based, the hour limit range.
        /// </summary>
        /// <returns></returns>
        public List<TalmeVio.Model.Range> GetDrivingRanges()
        {
            // Holds zero, one or two ranges. A frame with a source range and an hour limit of
            // another variable type returns just the source range, while one whose hour limit is a
            // DoubleRangeVariable returns both.
            List<Range> result = new List<Range>();

            if (SourceRange != null)
                result.Add(SourceRange);

            if (HourLimit != null && HourLimit is TalmeVio.Model.DoubleRangeVariable)
                result.Add(((TalmeVio.Model.DoubleRangeVariable)HourLimit).Range);

            return result;
        }

        #endregion IDrivenObject Methods

        /// <summary>
        /// Builds the copy by assigning this frame's Xml to a new instance. The
        /// UnknownElementReader made from book.ReadCustomXml is disposed when the using block ends,
        /// so it lasts only for that assignment.
        /// </summary>
        public CommentFrame Clone(DataEngine dataEngine, Workbook book)
        {
            CommentFrame result = new CommentFrame();

            using (new UnknownElementReader(book.ReadCustomXml))
            {
                // Any Guid this assignment sets is replaced just after, so the fresh Guid has to
                // be assigned after the copy.
                result.Xml = base.Xml;
            }

            // The copy gets its own identity, as the copy command finds the new frame by its Guid.
            result.Guid = System.Guid.NewGuid();

            return result;
        }

    }
}
