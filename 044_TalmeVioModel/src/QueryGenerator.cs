/*
 * Models a query anchored to a worksheet cell: an ITableQuery (possibly a Report), a Location
 * range, refresh flags and a caption, serialised as a "querygenerator" element. Position, Area,
 * Areas and Intersects all derive from Location when it is valid, and otherwise from the last
 * stored position, which gives the object a one-cell footprint. QueryPart decides whether an axis
 * or a hierarchy attribute is written alongside the query. Clone copies the object through its Xml
 * inside an UnknownElementReader scope, then reconnects the query to the target workbook and has
 * the DataEngine rebuild it. Many interface members return fixed values: no shifting, no autofit,
 * empty child lists and null ClientSets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;

using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model.DataModel;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public class QueryGeneratorCollection : SerialisableObjectCollection<QueryGenerator>
    {
        public QueryGeneratorCollection() : base("querygenerators") 
        {
        }

        /// <summary>
        /// Returns the first generator with this Guid, or null if none matches.
        /// </summary>
        public QueryGenerator this[Guid guid]
        {
            get { return this.FirstOrDefault( q => q.Guid == guid ); }
        }

    }

    public class QueryGenerator : SerialisableObject, IEmbeddedObject, IGuidObject, IRangeDrivenReport, ILinkedReport, IDataSourcedObject
    {
        /// <summary>
        /// Element names come from nameof on these members, so renaming a member changes the XML
        /// format.
        /// </summary>
        private enum XmlElements
        {
            location,
            querygenerator
        }

        #region Constructors

        public QueryGenerator() : base()
        {
            Guid = Guid.NewGuid();

            // By default all refresh flags are on and the whole query is used. The DataSourceType
            // assignment only checks its value, since that setter stores nothing.
            RefreshOnLoad = true;
            RefreshOnDrivingCellChange = true;
            RefreshOnReportLinkChange = true;
            DataSourceType = DataSourceTypes.Cube;
            QueryPart = QueryParts.Query;
            QueryAxis = Axes.Columns;
            LastSerialiseInfo = new SerialisationInfo();
        }

        #endregion Constructors

        #region Properties

        public QueryParts QueryPart { get; set; }

        public Axes QueryAxis { get; set; }

        public string QueryHierarchy { get; set; }

        public Guid Guid { get; set; }

        public bool AutomergeOverflowingText { get; set; }

        #region Serialisation

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != nameof(XmlElements.querygenerator))
            {
                throw new Exception("Unexpected Node");
            }

            // This must be read before the attribute loop moves the reader off the element.
            bool isElementEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        Guid = new Guid(reader.Value);
                        break;

                    case "querypart":
                        // QueryPart is stored as the enum's integer. int.Parse throws on
                        // non-numeric text, and an out-of-range number casts to an undefined value
                        // without error.
                        QueryPart = (QueryParts)int.Parse(reader.Value);
                        break;

                    case "queryaxis":
                        QueryAxis = (Axes)int.Parse(reader.Value);
                        break;

                    case "queryhierarchy":
                        QueryHierarchy = reader.Value;
                        break;

                    case "caption":
                        Caption = reader.Value;
                        break;

                    case "refreshondrivingcellchange":
                        RefreshOnDrivingCellChange = IsTrue(reader.Value);
                        break;

                    case "refreshonreportlinkchange":
                        RefreshOnReportLinkChange = IsTrue(reader.Value);
                        break;

                    case "refreshonload":
                        RefreshOnLoad = IsTrue(reader.Value);
                        break;

                    case "automergeoverflowingtext":
                        AutomergeOverflowingText = IsTrue(reader.Value);
                        break;
                }
            }

            // move to first child node
            if (isElementEmpty)
            {
                reader.Read();
                return;
            }
            reader.Read();

            //Read children
            while (true)
            {
                // The loop exits only on the closing querygenerator node. The location and
                // tablequery branches continue after their readers advance, and any other child is
                // skipped whole.
                switch (reader.LocalName)
                {
                    case nameof(XmlElements.querygenerator):
                        reader.Read();
                        return;

                    case nameof(XmlElements.location):
                        // The range sits inside a <location> wrapper: the first Read steps into it
                        // and the final Read is meant to step past </location>. A child that is
                        // not a Range leaves Location null.
                        reader.Read();
                        Location = ReadUnknownElement(reader) as Range;
                        reader.Read();
                        continue;

                    case nameof(TableQueryExtensions.XmlElements.tablequery):
                        // ReadTableQuery parses the element; the result may be a Report, which the
                        // Report property then exposes.
                        Query = reader.ReadTableQuery();
                        continue;

                    default:
                        reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement(nameof(XmlElements.querygenerator));
            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("querypart", ((int)QueryPart).ToString());
            // Only Axis writes queryaxis and only Hierarchy writes queryhierarchy. On reload, the
            // absent attribute leaves Columns or null in place.
            switch (QueryPart)
            {
                case QueryParts.Axis:
                    writer.WriteAttributeString("queryaxis", ((int)QueryAxis).ToString());
                    break;

                case QueryParts.Hierarchy:
                    writer.WriteAttributeString("queryhierarchy", QueryHierarchy);
                    break;

                default:
                    break;
            }
            // A null Caption is written as an empty attribute value, so it reloads as an empty
            // string; HasUserDefinedCaption treats the two alike.
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("refreshondrivingcellchange", BoolToString(RefreshOnDrivingCellChange));
            writer.WriteAttributeString("refreshonreportlinkchange", BoolToString(RefreshOnReportLinkChange));
            writer.WriteAttributeString("refreshonload", BoolToString(RefreshOnLoad));
            writer.WriteAttributeString("automergeoverflowingtext", BoolToString(AutomergeOverflowingText));

            // Location is always wrapped in its own element, matching the two Reads around
            // ReadUnknownElement in ReadXml.
            writer.WriteStartElement(nameof(XmlElements.location));
            Workbook.WriteRangeElement(writer, Location, false);
            writer.WriteEndElement();

            // Without a query, no tablequery child is written, so Query stays null after reading.
            if (Query is object)
            {
                writer.WriteTableQuery(Query);
            }

            writer.WriteEndElement();
        }

        #endregion Serialisation

        #endregion Properties

        #region IDataSourcedObject

        /// <summary>
        /// Only Cube is allowed: the getter always returns it, and setting anything else throws
        /// ArgumentException.
        /// </summary>
        public DataSourceTypes DataSourceType
        {
            get { return DataSourceTypes.Cube; }
            set
            {
                if (value != DataSourceTypes.Cube)
                {
                    throw new ArgumentException("Invalid DataSourceType:" + value.ToString());
                }
            }
        }
        public ITableQuery Query { get; set; }
        /// <summary>
        /// Report is a typed view of Query: it returns null when the query is not a Report, and
        /// setting it replaces Query.
        /// </summary>
        public Report Report
        {
            get { return Query as Report; }
            set { Query = value; }
        }

        #endregion IDataSourcedObject

        #region IRangeDrivenObject & IRangeDrivenReport

        public List<Range> GetDrivingRanges()
        {
            // With no Report, there are no driving ranges and an empty list is returned.
            return Report == null ? new List<Range>() : Report.GetDrivingRanges(true);
        }

        #endregion IRangeDrivenObject & IRangeDrivenReport

        #region ILinkedReport Members

        public bool RefreshOnLoad { get; set; }

        public bool RefreshOnDrivingCellChange { get; set; }

        public bool RefreshOnReportLinkChange { get; set; }

        public ClientSetCollection ClientSets { get { return null; } }

        public string Caption { get; set; }

        #endregion ILinkedReport Members

        #region Members

        public bool HasUserDefinedCaption
        {
            get { return !Caption.IsNullOrEmpty(); }
        }

        #endregion Members

        #region ILinkedReport

        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            return Enumerable.Empty<string>();
        }

        public IEnumerable<ILinkedReport> ChildLinkedReports { get { return Enumerable.Empty<ILinkedReport>(); } }

        #endregion ILinkedReport


        #region IEmbeddedObject

        /// <summary>
        /// Area is one cell at Position; for example, Position (3,5) gives the rectangle X=3, Y=5,
        /// 1 wide and 1 high, so Intersects is true only at that point.
        /// </summary>
        private Rectangle Area => new Rectangle(Position, new Size(1, 1));

        private Point _position;
        public Point Position
        {
            set { _position = value; }
            get
            {
                // A valid Location takes precedence; a null or invalid one falls back to the last
                // stored _position.
                if (Location == null || !Location.IsValid)
                {
                    return _position;
                }
                return Location.Location;
            }
        }

        private Range _location;
        public Range Location
        {
            set
            {
                _location = value;
                // Assigning null keeps the previous _position, so Position still reports the last
                // known cell.
                if (_location != null)
                {
                    _position = _location.Location;
                }
            }
            get { return _location; }
        }

        public ShiftCells ShiftColumns { get { return ShiftCells.NoShift; } }

        public ShiftCells ShiftRows { get { return ShiftCells.NoShift; } }

        public InsertedValueHandling InsertedValueHandling { get { return InsertedValueHandling.Clear; } }

        public bool AutoFitColumns { get { return false; } }

        public bool AutoFitRows { get { return false; } }

        public SerialisationInfo GetSerialiseInfo()
        {
            // A fresh one-cell area is computed on each call; it is independent of
            // LastSerialiseInfo.
            return new SerialisationInfo()
            {
                DataOuterArea = Area
            };
        }
        public SerialisationInfo LastSerialiseInfo { get; set; }

        public bool LeaveUserFormatting { get => true; }
        public bool HideIndicators { get; set; }

        public IEnumerable<Rectangle> Areas { get { return new Rectangle[] { Area }; } }

        public bool Intersects(Point p) { return Area.Contains(p); }

        #endregion IEmbeddedObject



        #region IDataSourcedObject

        public IEnumerable<ILinkedNamedRange> NamedRanges { get { return Enumerable.Empty<ILinkedNamedRange>(); } }

        public Range DataRange { set; get; }
        public bool DataRangeHasHeaders { set; get; }
        public bool DataRangeReadHiddenCells { set; get; }
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects { get { return Enumerable.Empty<IDataSourcedObject>(); } }

        #endregion IDataSourcedObject


        public QueryGenerator Clone(DataEngine de, Workbook book)
        {

            QueryGenerator retVal = new QueryGenerator();

            // The clone's state comes from assigning this object's Xml while the
            // UnknownElementReader scope built from book.ReadCustomXml is open; the scope ends
            // with the using block.
            using (new UnknownElementReader(book.ReadCustomXml))
            {
                retVal.Xml = this.Xml;
            }

            // Update the database contents                
            book.UpdateConnection(retVal.Query);

            // A Report query is rebuilt with RebuildReport and any other query with RebuildQuery;
            // nothing is rebuilt when Query is null.
            if (retVal.Report != null)
            {
                de.RebuildReport(retVal.Report);
            }
            else if (retVal.Query != null)
            {
                de.RebuildQuery(retVal.Query);
            }
            return retVal;
        }

        /// <summary>
        /// These values are written as the integers 0, 1 and 2 in the querypart attribute, so
        /// reordering them changes what saved files mean.
        /// </summary>
        public enum QueryParts
        {
            Query,
            Axis,
            Hierarchy
        }
    }
}
