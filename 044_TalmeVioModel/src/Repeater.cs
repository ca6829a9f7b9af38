/*
 * Models a floating repeater object on a worksheet, together with its data sources, and saves and
 * restores both as XML. A Repeater owns a DataSourceCollection, and its driving-range list gathers
 * each DataSource's driving ranges and can add its own repeat range. Each DataSource takes its
 * data from a report (Cube), a worksheet range or a table query, chosen by DataSourceType, and its
 * setters keep Query and Report in step. Every ReadXml reads attributes first and then loops over
 * child elements by local name until it meets its own closing tag, so reading depends on element
 * names, not on their order.
 */
namespace TalmeVio.Model
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using TalmeVio.Collections;
    using TalmeVio.Data;
    using TalmeVio.Data.ReportDefinition;
    using TalmeVio.Model.DataModel;
    using TalmeVio.Xml.Serialization;

    /// <summary>
    /// The repeater supplies no query, report or data range of its own; its data comes from the
    /// DataSources list, which it exposes as both its child data-sourced objects and its child
    /// linked reports.
    /// </summary>
    public class Repeater : SerialisableObject, IGuidObject, IFloatingObject, IRangeDrivenObject, ILinkedReport, IDataSourcedObject
    {
        /// <summary>
        /// Saved as the integer value, so member numbers must stay fixed for saved files to read
        /// back the same.
        /// </summary>
        public enum Layouts
        {
            Horizontal = 0,
            Vertical = 1,
            HorizontalWrap = 2,
            Grid = 3,
        }

        /// <summary>
        /// How the result rows of a nested repeater's blocks are laid out: each block in its own table,
        /// or all blocks in one table (the nested data is then expanded in full).
        /// </summary>
        public enum ResultLayouts
        {
            Separate_Tables = 0,
            One_Table = 1,
        }

        /// <summary>
        /// The base constructor argument names the XML wrapper element; Repeater.ReadXml matches
        /// datasources and then hands the reader to this collection.
        /// </summary>
        public class DataSourceCollection : SerialisableObjectCollection<DataSource>
        {
            public DataSourceCollection() : base("datasources")
            {
            }
        }

        public class DataSource : SerialisableObject, IRangeDrivenReport, IRangeDrivenObject, IGuidObject, IDataSourcedObject, IDrillableReport, ILinkedReport
        {
            /// <summary>
            /// Each new source gets a fresh Guid, which ReadXml overwrites when the saved element
            /// carries a guid attribute.
            /// </summary>
            public DataSource()
            {
                this.Guid = System.Guid.NewGuid();
                this.RefreshOnDrivingCellChange = true;
            }

            public System.Guid Guid { get; set; }

            public DataSourceTypes DataSourceType { get; set; }

            public ITableQuery Query
            {
                get => this._query;
                // Setting Query also sets the report field: a Report becomes the report, and any
                // other query sets it to null, so Report never points at anything but the current
                // query.
                set
                {
                    this._query = value;
                    this._report = value as Report;
                }
            }

            public Report Report
            {
                get => this._report;
                // Assigns the same object to both fields, so Query and Report are identical after
                // a report is set.
                set => this._query = this._report = value;
            }
            
            public ClientSetCollection ClientSets => null;

            public Range DataRange { get; set; }

            public bool DataRangeHasHeaders { get; set; }

            public bool DataRangeReadHiddenCells { get; set; }
            
            ITableQuery _query;
            public Report _report;

            public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects => Enumerable.Empty<IDataSourcedObject>();
            public IEnumerable<ILinkedReport> ChildLinkedReports => Enumerable.Empty<ILinkedReport>();

            public IVariable<string> CustomQueryText { get; set; }
            /// <summary>
            /// False when the variable is null or its value is null or empty; WriteXml writes the
            /// text only when this is true.
            /// </summary>
            public bool HasCustomQueryText => CustomQueryText != null && !string.IsNullOrEmpty(CustomQueryText.Value);

            public bool RefreshOnDrivingCellChange { get; set; }

            public Size ResultSize { get; set; }

            public Range OutputRange { get; set; }

            #region IDrillableReport

            public bool RunQueryForChildren { get; set; }
            public bool CanRunQueryForChildren => IDrillableReportExtensions.GetCanRunQueryForChildren(this);
            public bool ShouldRunQueryForChildren => IDrillableReportExtensions.GetShouldRunQueryForChildren(this);
            public bool CanUseTabularTree => IDrillableReportExtensions.GetCanUseTabularTree(this);
            public bool RestrictLevels { get; set; }
            public int RestrictLevelNumber { get; set; }
            #endregion

            #region ICaptionable

            public bool HasUserDefinedCaption => !Caption.IsNullOrEmpty();

            public string Caption { get; set; }

            #endregion

            /// <summary>
            /// Returns the cells whose change should trigger a refresh. With no query the list is
            /// empty, except for a Range source, which returns its data range. Custom query text that is in use takes priority, so the normal data ranges
            /// are then ignored, even when the text is not range-backed and the list comes back
            /// empty.
            /// </summary>
            public List<Range> GetDrivingRanges()
            {
                if (Query == null)
                {
                    return DataSourceType == DataSourceTypes.Range ? GetDataDrivingRanges() : new List<Range>();
                }

                if (Query.SupportsCustomQueryText && HasCustomQueryText)
                {
                    var result = new List<Range>();

                    if (CustomQueryText is StringRangeVariable)
                    {
                        result.Add(((StringRangeVariable)CustomQueryText).Range);
                    }

                    return result;
                }

                return GetDataDrivingRanges();
            }

            /// <summary>
            /// Chooses by DataSourceType, not by which member is set. Cube asks the report, passing
            /// false. Range returns DataRange, or an empty list when it is null. TableQuery
            /// delegates to the query. Any other type throws NotImplementedException.
            /// </summary>
            List<Range> GetDataDrivingRanges()
            {
                switch (DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        return Report.GetDrivingRanges(false);

                    case DataSourceTypes.Range:
                        var result = new List<Range>();
                        if (DataRange != null)
                        {
                            result.Add(DataRange);
                        }
                        return result;

                    case DataSourceTypes.TableQuery:
                        return Query.GetDrivingRanges();

                    default:
                        throw new NotImplementedException("Unknown InputType.");
                }
            }

            #region IO

            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("datasource");
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("caption", Caption);
                // Written with the invariant culture so the number reads the same on any locale.
                writer.WriteAttributeString("datasourcetype", ((int)DataSourceType).ToString(CultureInfo.InvariantCulture));

                // The common settings come before the type-specific payload; the reader matches
                // elements by name, so this order has no effect on reading.
                writer.WriteElementString("refreshoncellchange", BoolToString(RefreshOnDrivingCellChange));
                writer.WriteElementString("queryforchildren", BoolToString(RunQueryForChildren));
                writer.WriteElementString("restrictlevel", RestrictLevels.ToString());
                writer.WriteElementString("restrictlevelnumber", RestrictLevelNumber.ToString());
                writer.WriteElementString("resultsize", ResultSize.ToXmlString());
                Workbook.WriteRangeElementWithName(writer, OutputRange, "outputrange");

                // Only the payload of the current type is written: the report for Cube, the data
                // range and its two flags for Range, and the query for TableQuery.
                switch (DataSourceType)
                {
                    case DataSourceTypes.Cube:
                        Report.WriteXml(writer, false);
                        break;

                    case DataSourceTypes.Range:
                        Workbook.WriteRangeElementWithName(writer, DataRange, "datarange");
                        writer.WriteElementString("datarangeheaders", BoolToString(DataRangeHasHeaders));
                        writer.WriteElementString("datarangereadhidden", BoolToString(DataRangeReadHiddenCells));
                        break;

                    case DataSourceTypes.TableQuery:
                        TableQueryExtensions.WriteTableQuery(writer, Query);
                        break;
                }

                // Written under the name customquerytext, the name ReadXml checks in its default
                // branch to restore the variable.
                if(HasCustomQueryText)
                {
                    ((IVariable)CustomQueryText).WriteXml(writer, "customquerytext");
                }

                writer.WriteEndElement();
            }

            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "datasource")
                {
                    throw new Exception("Unexpected Node");
                }

                // Read before attribute traversal moves the reader off the element node.
                var isEmpty = reader.IsEmptyElement;
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "guid":
                            Guid = new System.Guid(reader.Value);
                            break;

                        case "caption":
                            Caption = reader.Value;
                            break;

                        case "datasourcetype":
                            DataSourceType = (DataSourceTypes)int.Parse(reader.Value);
                            break;
                    }
                }

                if (isEmpty)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "datasource":
                            reader.Read();
                            return;

                        case "refreshoncellchange":
                            RefreshOnDrivingCellChange = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "report":
                            // Goes through the Report setter, so Query is set to the same report
                            // as well.
                            Report = new Report();
                            Report.ReadXml(reader);
                            break;

                        case "datarange":
                            DataRange = Workbook.ReadRangeElementWithName(reader, "datarange", ReadUnknownElement);
                            break;

                        case "datarangeheaders":
                            DataRangeHasHeaders = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "datarangereadhidden":
                            DataRangeReadHiddenCells = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "tablequery":
                            // Goes through the Query setter, which also sets Report to the query
                            // when it is a Report and to null otherwise.
                            Query = TableQueryExtensions.ReadTableQuery(reader);
                            break;

                        case "queryforchildren":
                            RunQueryForChildren = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "restrictlevel":
                            RestrictLevels = IsTrue(reader.ReadElementContentAsString());
                            break;

                        case "restrictlevelnumber":
                            RestrictLevelNumber = reader.ReadElementContentAsInt();
                            break;

                        case "resultsize":
                            ResultSize = DrawingExtensions.SizeFromXmlString(reader.ReadElementContentAsString());
                            break;

                        case "outputrange":
                            OutputRange = Workbook.ReadRangeElementWithName(reader, "outputrange", ReadUnknownElement);
                            break;

                        default:
                            {
                                // Elements that are not variables are consumed and ignored, and a
                                // variable with any name other than customquerytext is dropped.
                                if (!(ReadUnknownElement(reader) is IVariable v))
                                {
                                    continue;
                                }

                                if (v.Name == "customquerytext")
                                {
                                    CustomQueryText = v as IVariable<string>;
                                }

                                break;
                            }
                    }
                }
            }
            #endregion

            public IEnumerable<string> GetMembers(Axes axis, int Dimension)
            {
                throw new NotImplementedException();
            }
        }

        public Guid Guid { get; set; }

        public Range RepeatRange { get; set; }

        public Range RenderRange { get; set; }
        public Range IsVisibleRange { get; set; }
        public Layouts Layout { get; set; }
        public int MaxRepeatCount { get; set; }

        public Margin Margin { get; set; }

        public List<object[]> Inputs { get; private set; }

        public string AssociatedShapeName { get; set; }
        #region ICaptionable

        public string Caption { get; set; }
        public bool HasUserDefinedCaption => !Caption.IsNullOrEmpty();
        #endregion

        public bool RefreshOnDrivingCellChange { get; set; }

        public bool IncludeRepeatRangeInDrivingRanges { get; set; }

        public bool AutoFixCellReferences { get; set; }

        public DataSourceCollection DataSources { get; private set; }

        public ClientSetCollection ClientSets => null;
        #region IFloatingObject

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public FloatingObjectPlacement Placement { get; set; }

        public bool PrintObject { get; set; }

        public bool Hidden { get; set; }

        public Rectangle AssociatedRectangle { get; set; }

        public bool DisplayBackForwardControls { get; set; }

        public Color BackColor { get; set; }

        public Color BorderColor { get; set; }

        public List<Tuple<Range, List<List<Range>>>> FormatConditionReferences { get; set; }
        #endregion

        public Report Report => null;

        public IEnumerable<ILinkedReport> ChildLinkedReports => DataSources;
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects => DataSources;

        /// <summary>
        /// The getter always returns Children; with Query, Report and DataRange all null, the
        /// repeater's data reaches callers only through ChildDataSourcedObjects.
        /// </summary>
        public DataSourceTypes DataSourceType { get => DataSourceTypes.Children; set => throw new NotImplementedException(); }

        public ITableQuery Query { get => null; set => throw new NotImplementedException(); }

        Report IDataSourcedObject.Report { get => null; set => throw new NotImplementedException(); }

        public Range DataRange { get => null; set => throw new NotImplementedException(); }

        public bool DataRangeHasHeaders { get => true; set => throw new NotImplementedException(); }

        public bool DataRangeReadHiddenCells { get => true; set => throw new NotImplementedException(); }

        /// <summary>
        /// Sets the values kept when the XML has no attribute or element for them: HorizontalWrap
        /// layout, at most 100 repeats, Margin(5), MoveAndSize placement, refresh on driving-cell
        /// change, and the repeat range counted among the driving ranges.
        /// </summary>
        public Repeater()
        {
            this.Guid = System.Guid.NewGuid();
            this.Placement = FloatingObjectPlacement.MoveAndSize;
            this.Layout = Repeater.Layouts.HorizontalWrap;
            this.MaxRepeatCount = 100;
            // ReadXml reads into this instance instead of replacing it, so Margin must be non-null
            // before loading.
            this.Margin = new Margin(5);
            this.RefreshOnDrivingCellChange = true;
            this.IncludeRepeatRangeInDrivingRanges = true;

            this.DataSources = new DataSourceCollection();

            this.Inputs = new List<object[]>();

            AutoFixCellReferences = true;
        }

        public Layouts RenderLayout
        {
            get
            {
                // Grid is used only with exactly two data sources and falls back to HorizontalWrap
                // for any other count. Example: Layout Grid with three sources renders as
                // HorizontalWrap, while Layout itself stays Grid and is saved as Grid.
                if (Layout == Layouts.Grid && DataSources.Count != 2)
                {
                    return Layouts.HorizontalWrap;
                }
                return Layout;
            }
        }

        public Size GridSize { get; set; }

        public ResultLayouts ResultRowsLayout { get; set; }

        /// <summary>
        /// The smallest other repeater on the same sheet whose repeat range contains this one's, or null.
        /// </summary>
        public Repeater GetParentRepeater()
        {
            // Without a repeat range or a sheet repeater list there is nothing to compare with, so
            // the result is null.
            var area = RepeatRange?.Area;
            if (area == null || RepeatRange.Worksheet?.Repeaters == null) return null;

            // Candidates are other repeaters whose area contains this one's, and ordering by cell
            // count picks the tightest. Example: containers of 10 by 10 and 4 by 4 around a 2 by 2
            // range yield the 4 by 4 one. Equal sizes keep list order because OrderBy is stable.
            return RepeatRange.Worksheet.Repeaters
                .Where(r => r != this && r.RepeatRange != null && r.RepeatRange.Area.Contains(area.Value))
                .OrderBy(r => r.RepeatRange.Area.Width * r.RepeatRange.Area.Height)
                .FirstOrDefault();
        }

        /// <summary>
        /// Maps a running index to column and row in row-major order. Example: width 3 and index 7
        /// give column 7 % 3 = 1 and row 7 / 3 = 2. A GridSize.Width of zero makes the division
        /// throw DivideByZeroException.
        /// </summary>
        public Point GetItemGridLocation(int idx)
        {
            var gx = idx % GridSize.Width;
            var gy = idx / GridSize.Width;

            return new Point(gx, gy);
        }

        /// <summary>
        /// Adds each data source's driving ranges in collection order, then the repeat range when
        /// that is enabled and valid; duplicate ranges are not removed.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            var result = new List<Range>();

            foreach (var ds in DataSources)
            {
                result.AddRange(ds.GetDrivingRanges());
            }

            if(IncludeRepeatRangeInDrivingRanges)
            {
                // A null RepeatRange yields false through the null-conditional and the
                // null-coalescing default, so it is skipped instead of added.
                if (RepeatRange?.IsValid ?? false)
                {
                    result.Add(RepeatRange);
                }
            }

            return result;
        }

        public override string ToString() => Caption;

        public string GetWorksheetName() => Guid.ToShortString();

        #region IO

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "repeater")
            {
                throw new Exception("Unexpected Node");
            }

            // Read before attribute traversal moves the reader off the element node.
            var isEmpty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        Guid = new System.Guid(reader.Value);
                        break;

                    case "layout":
                        // Numeric attributes are parsed with the invariant culture to match how
                        // WriteXml formats them.
                        Layout = (Repeater.Layouts)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "resultrowslayout":
                        ResultRowsLayout = (Repeater.ResultLayouts)int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "maxrepeatcount":
                        MaxRepeatCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "left":
                        this.Left = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "top":
                        this.Top = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "height":
                        this.Height = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "width":
                        this.Width = Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
                        break;

                    case "placement":
                        Placement = reader.Value.ParseEnum<FloatingObjectPlacement>();
                        break;

                    case "print":
                        this.PrintObject = IsTrue(reader.Value);
                        break;

                    case "hidden":
                        this.Hidden = IsTrue(reader.Value);
                        break;

                    case "dispbackfwd":
                        this.DisplayBackForwardControls = IsTrue(reader.Value);
                        break;

                    case "backcolor":
                        this.BackColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "bordercolor":
                        this.BorderColor = ColorTranslator.FromHtml(reader.Value);
                        break;

                    case "autofixcellreferences":
                        AutoFixCellReferences = IsTrue(reader.Value);
                        break;
                }
            }

            // A self-closing repeater element keeps the constructor defaults for every value
            // stored in child elements.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    // The closing repeater tag ends the loop; reading past it leaves the reader
                    // positioned for the caller.
                    case "repeater":
                        reader.Read();
                        return;

                    case "caption":
                        Caption = reader.ReadElementContentAsString();
                        break;

                    case "refreshoncellchange":
                        RefreshOnDrivingCellChange = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "inclreprngindriving":
                        IncludeRepeatRangeInDrivingRanges = IsTrue(reader.ReadElementContentAsString());
                        break;
                        
                    case "repeatrange":
                        RepeatRange = Workbook.ReadRangeElementWithName(reader, "repeatrange", ReadUnknownElement);
                        break;

                    case "renderrange":
                        RenderRange = Workbook.ReadRangeElementWithName(reader, "renderrange", ReadUnknownElement);
                        break;

                    case "isvisiblerange":
                        IsVisibleRange = Workbook.ReadRangeElementWithName(reader, "isvisiblerange", ReadUnknownElement);
                        break;

                    case "margin":
                        // Reads into the Margin the constructor created.
                        this.Margin.ReadXml(reader);
                        break;

                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;

                    case "fmtcndrefs":
                        this.ReadFormatConditionReferences(reader);
                        break;

                    case "datasources":
                        this.DataSources.ReadXml(reader);
                        break;

                    // WriteXml writes gridsize only for the Grid layout, so a file saved with
                    // another layout leaves GridSize at its default.
                    case "gridsize":
                        {
                            var str = reader.ReadElementContentAsString();
                            GridSize = DrawingExtensions.SizeFromXmlString(str);
                            break;
                        }

                    default:
                        // Skip consumes the whole element with its contents, so elements this
                        // reader does not know are passed over without stopping the load.
                        reader.Skip();
                        break;
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("repeater");
            writer.WriteAttributeString("guid", this.Guid.ToString());
            writer.WriteAttributeString("layout", ((int)this.Layout).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("resultrowslayout", ((int)this.ResultRowsLayout).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("maxrepeatcount", this.MaxRepeatCount.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("left", this.Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", this.Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", this.Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", this.Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("placement", ((int)this.Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(this.PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(Hidden));
            writer.WriteAttributeString("dispbackfwd", BoolToString(DisplayBackForwardControls));
            writer.WriteAttributeString("backcolor", ColorTranslator.ToHtml(BackColor));
            writer.WriteAttributeString("bordercolor", ColorTranslator.ToHtml(BorderColor));
            writer.WriteAttributeString("autofixcellreferences", BoolToString(AutoFixCellReferences));

            writer.WriteElementString("caption", Caption);
            writer.WriteElementString("refreshoncellchange", BoolToString(RefreshOnDrivingCellChange));
            writer.WriteElementString("inclreprngindriving", BoolToString(IncludeRepeatRangeInDrivingRanges));
            Workbook.WriteRangeElementWithName(writer, RepeatRange, "repeatrange");
            Workbook.WriteRangeElementWithName(writer, RenderRange, "renderrange");
            Workbook.WriteRangeElementWithName(writer, IsVisibleRange, "isvisiblerange");

            this.Margin.WriteXml(writer);

            this.WriteAssociatedRectangle(writer);
            if (FormatConditionReferences != null && FormatConditionReferences.Count > 0)
            {
                this.WriteFormatConditionReferences(writer);
            }

            this.DataSources.WriteXml(writer);

            switch (this.Layout)
            {
                case Repeater.Layouts.Grid:
                    writer.WriteElementString("gridsize", GridSize.ToXmlString());
                    break;
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Rebuilds FormatConditionReferences as a list of pairs: the range a set of rules applies
        /// to, and one range list per rule in written order. The loop is a small state machine. The
        /// names fmtcndref, fmtcnds and fmtcnd each arrive at both their opening and their closing
        /// tag, and the local variables tell the two apart.
        /// </summary>
        void ReadFormatConditionReferences(XmlReader reader)
        {
            // An empty fmtcndrefs element returns without assigning, so the current
            // FormatConditionReferences value stays.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            var conditionalFormats = new List<Tuple<Range, List<List<Range>>>>();
            Range headerRange = null;
            List<List<Range>> cfranges = null;
            List<Range> ruleRanges = null;

            reader.Read();

            while (true)
            {
                switch (reader.LocalName)
                {
                    case "fmtcndrefs":
                        // The list is published only at the closing tag, after every pair has been
                        // added.
                        FormatConditionReferences = conditionalFormats;
                        reader.Read();
                        return;

                    case "fmtcndref":
                        // At an opening fmtcndref both locals are still null from the last reset,
                        // so nothing is added; at the closing tag the collected pair is stored. A
                        // fmtcndref that yields no appliesto range or no fmtcnds list is therefore
                        // dropped.
                        if (headerRange != null && cfranges != null)
                        {
                            conditionalFormats.Add(System.Tuple.Create<Range, List<List<Range>>>(headerRange, cfranges));
                            headerRange = null;
                            cfranges = null;
                        }
                        reader.Read();
                        break;

                    case "appliesto":
                        headerRange = Workbook.ReadRangeElementWithName(reader, "appliesto", ReadUnknownElement);
                        break;

                    case "fmtcnds":
                        // The list is created at the opening tag; at the closing tag it already
                        // exists, so only the reader moves on.
                        if (cfranges == null)
                        {
                            cfranges = new List<List<Range>>();
                        }
                        reader.Read();
                        break;

                    case "fmtcnd":
                        // A pending rule list means this is the closing fmtcnd tag, so the list is
                        // stored and the slot is cleared for the next rule.
                        if (ruleRanges != null)
                        {
                            cfranges?.Add(ruleRanges);
                            ruleRanges = null;
                        }
                        else
                        {
                            // A self-closing fmtcnd, which the writer produces for a rule without
                            // ranges, is stored as null so that later rules keep their positions.
                            // Example: an empty rule 0 and a rule 1 with two ranges read back as
                            // null and a list of two.
                            if (reader.IsEmptyElement)
                            {
                                cfranges?.Add(null);
                            }
                            else
                            {
                                // A non-empty fmtcnd opens a list for the ranges that follow. The
                                // idx attribute is not read, so each rule's position comes from
                                // its order alone.
                                ruleRanges = new List<Range>();
                            }
                        }
                        reader.Read();
                        break;

                    default:
                        // Ranges inside an open fmtcnd are added to its list; anything else is
                        // consumed and ignored.
                        if (ReadUnknownElement(reader) is Range range)
                        {
                            ruleRanges?.Add(range);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the shape ReadFormatConditionReferences expects: for each pair an appliesto range
        /// and an fmtcnds element holding one fmtcnd per rule, with the rule's index as an
        /// attribute.
        /// </summary>
        void WriteFormatConditionReferences(XmlWriter writer)
        {
            if (FormatConditionReferences == null || FormatConditionReferences.Count == 0)
            {
                return;
            }
            writer.WriteStartElement("fmtcndrefs");
            foreach (var fmtcndref in FormatConditionReferences)
            {
                writer.WriteStartElement("fmtcndref");
                Workbook.WriteRangeElementWithName(writer, fmtcndref.Item1, "appliesto");

                writer.WriteStartElement("fmtcnds");
                for (var i = 0; i < fmtcndref.Item2.Count; i++)
                {
                    writer.WriteStartElement("fmtcnd");
                    writer.WriteAttributeString("idx", i.ToString());
                    var ranges = fmtcndref.Item2[i];
                    // A null or empty list leaves the fmtcnd without content, so XmlWriter closes
                    // it in short form. The reader turns that into null, so an empty list comes
                    // back as null.
                    if (ranges != null && ranges.Count > 0)
                    {
                        foreach (var range in ranges)
                        {
                            Workbook.WriteRangeElement(writer, range, true);
                        }
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        #endregion

        public IEnumerable<string> GetMembers(Axes axis, int Dimension)
        {
            throw new NotImplementedException();
        }
    }
}
