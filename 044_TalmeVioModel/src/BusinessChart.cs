/*
 * Provides the base for floating charts that take data from a cube report or a table query and
 * split their content into parts arranged by a parts layout. Derived classes supply the parts
 * collection and the series type. This class keeps placement, data source and cached data, and
 * serialises them to and from a businesschart element. WriteXml writes children in a fixed order,
 * while ReadXml accepts them in any order and skips unknown ones. GetDrivingRanges joins the data
 * source's ranges with each part's ranges. BusinessChartExtensions classifies PointTypes
 * combinations as totals, subtotals or deltas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model.Charting.JSCharting;
using TalmeVio.Model.DataModel;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public abstract class BusinessChart : SerialisableObject, IGuidObject, IFloatingObject, IDataSourcedObject, IRangeDrivenObject
    {
        /// <summary>
        /// Values are implicit ordinals counted from None = 0, so inserting or reordering a member
        /// changes the number of every later member.
        /// </summary>
        public enum ChartDefs
        {
            None,
            Values,
            ValuesLolliplot,
            Variance,
            VarianceLolliplot,
            VariancePercentLolliplot,
            Waterfall,
            DoubleWaterfallWithVarianceAndVariancePercent,
            ValuesCompare,
            ValuesCompareWithVarianceAndVariancePercent,
            ValuesWithVarianceOffsetBar,
            ValuesWithVarianceArrow,
            ValuesWithForecast,
            ValuesWithForecastTwoColumns,
            ValuesCompareLines,
            ValuesCompareLinesCumulative,
            WaterfallPeriodComparison,
            WaterfallCategoryComparison,
            WaterfallVariance,
            Trend,
            TrendWithBudget,
            VarianceRelative,
            VarianceRebased,
            TrendToTarget,
            BarSplitPositiveNegative,
            ArrowSplitPositiveNegative,
            DonutInnerRing,
            DonutOuterRing,
            LolliplotNormal,
            LolliplotCumulative,
            CriticalPath,
            CompareDates,
            PopWaterfall,
            PeriodOnPeriodPerformance,
            PeriodOnPeriodPerformance2,
            W_Sideways,
            Custom,
            ClusteredColumns
        }

        /// <summary>
        /// Flags values that can be used to define the intention of a point in a chart.
        /// </summary>
        [Flags]
        public enum PointTypes
        {
            /// <summary>
            /// None through ValueFromOtherSeries are zero or distinct powers of two, so they
            /// combine with | and are tested with HasFlag. For example, Total | Subtotal is 5.
            /// </summary>
            None = 0,
            Total = 1,
            Forecast = 2,
            Subtotal = 4,
            Delta = 8,
            Revenue = 16,
            Expense = 32,
            ValueFromOtherSeries = 64,
            Axis,
            Outlier,
            SignificantlyHigh
        }

        public BusinessChart()
        {
            // A fresh Guid, free-floating placement and an empty title are defaults that ReadXml
            // overwrites with whichever attributes the XML carries.
            Guid = Guid.NewGuid();
            Placement = FloatingObjectPlacement.FreeFloating;
            Title = "";
            // This abstract call runs inside the base constructor, before the derived constructor
            // body, so an override must not rely on derived fields. Parts must exist before
            // CreateCharts is set below, because that property forwards to Parts.
            Parts = CreatePartsCollection();
            Layout = new BusinessChartPartsLayout();
            HasBeenExecuted = true;
            CreateCharts = true;
            ChartTitle = new Title();
        }

        /// <summary>
        /// Supplies the instance assigned to Parts in the constructor. ReadXml fills that same
        /// instance and WriteXml writes it.
        /// </summary>
        protected abstract BusinessChartPartCollection CreatePartsCollection();

        /// <summary>
        /// Creates a new <see cref="IBusinessChartSeries"/> instance that can be added to a <see cref="IBusinessChartDataMap"/>.
        /// </summary>
        /// <param name="name">The name to assign to the series.</param>
        /// <returns></returns>
        public abstract IBusinessChartSeries CreateChartSeries(string name);

        /// <summary>
        /// Indicates whether or not the BusinessChart needs to be (re)executed
        /// </summary>
        public bool HasBeenExecuted { get; set; }

        /// <summary>
        /// Indicates whether the chart items in the parts collection should be created as part of an execution of this object
        /// </summary>
        internal bool CreateCharts
        {
            // There is no backing field: the flag lives on the current Parts collection.
            get { return this.Parts.CreateCharts; }
            set { this.Parts.CreateCharts = value; }
        }

        /// <summary>
        /// Gets the collection of charting parts. Each Part contains the Data used for that particular chart.
        /// </summary>
        public BusinessChartPartCollection Parts { get; private set; }

        /// <summary>
        /// Gets the <see cref="BusinessChartPartsLayout" />. 
        /// </summary>
        public BusinessChartPartsLayout Layout { get; private set; }

        // IGuidObject
        /// <summary>
        /// Gets the Guid of this chart. The Guid is primarily used to find this object within a <see cref="Sheet" />. Use this instead of the Title which need for compatibility with V5.
        /// </summary>
        public Guid Guid { get; private set; }

        // IGuidObject
        /// <summary>
        /// Gets or sets what the name of the BusinessChart is. It is recommended that Guid is used to find a BusinessChart as the title is only kept for compatibility with V5 workbooks.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gets the chart properties of this chart item
        /// </summary>
        public Title ChartTitle { get; private set; }

        #region IFloatingObject

        public Rectangle AssociatedRectangle { get; set; }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; }

        public float Height { get; set; }

        public bool Hidden { get; set; }

        public FloatingObjectPlacement Placement { get; set; }
        
        public string AssociatedShapeName { get; set; }

        /// <summary>
        /// if true print this chart
        /// </summary>
        public bool PrintObject { get; set; }

        #endregion IFloatingObject

        #region IDataSourcedObject

        public DataSourceTypes DataSourceType { get; set; }

        public ITableQuery Query { get; set; }

        /// <summary>
        /// Reads Query as a Report. The cast throws InvalidCastException when Query holds another
        /// ITableQuery, and gives null when Query is null. Setting Report replaces Query.
        /// </summary>
        public Report Report
        {
            get { return (Report)Query; }
            set { Query = value; }
        }

        /// <summary>
        /// Range data is not supported by this class, and these three members throw on both get and
        /// set.
        /// </summary>
        public Range DataRange
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public bool DataRangeHasHeaders
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public bool DataRangeReadHiddenCells
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// A chart has no child data-sourced objects, so an empty sequence is returned instead of
        /// null.
        /// </summary>
        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects
        {
            get
            {
                return Enumerable.Empty<IDataSourcedObject>();
            }
        }

        /// <summary>
        /// Gets the <see cref="ClientSetCollection" />. 
        /// </summary>
        public ClientSetCollection ClientSets { get { return null; } }

        public bool RefreshOnDrivingCellChange { get { return true; } }

        /// <summary>
        /// CachedData is written only while this is true and only when the data implements
        /// ISerialisableObject. ReadXml restores it as a Cellset or a Rowset.
        /// </summary>
        public bool UseCachedData { get; set; }

        public object CachedData { get; set; }
        #endregion

        /// <summary>
        /// A static field shared by every chart, so assigning it changes the default for all
        /// instances.
        /// </summary>
        public static string DefaultLabel = "%value%";

        #region ISerialisable

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("businesschart");
            // Every attribute is written before any child element, because XmlWriter accepts
            // attributes only until element content starts.
            writer.WriteAttributeString("guid", this.Guid.ToString());
            writer.WriteAttributeString("title", this.Title);
            // Invariant culture makes 12.5 come out as 12.5 in every locale, matching the
            // invariant Convert.ToSingle calls in ReadXml.
            writer.WriteAttributeString("left", this.Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", this.Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", this.Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", this.Height.ToString(CultureInfo.InvariantCulture));
            // Enums are stored as integers. ReadXml reads datasourcetype with int.Parse and
            // placement with ParseEnum.
            writer.WriteAttributeString("placement", ((int)Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(this.PrintObject));
            writer.WriteAttributeString("hidden", BoolToString(this.Hidden));
            writer.WriteAttributeString("datasourcetype", ((int)DataSourceType).ToString());

            // Cube writes the report only when one is set. Range throws. None, or any value
            // without a case, writes no data-source element.
            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    Report?.WriteXml(writer, false);
                    break;
                case DataSourceTypes.Range:
                    throw new NotSupportedException();
                case DataSourceTypes.TableQuery:
                    writer.WriteTableQuery(Query);
                    break;
            }

            // Parts and layout are always written. ReadXml reads them back into the existing
            // instances instead of replacing them.
            this.Parts.WriteXml(writer);
            this.Layout.WriteXml(writer);

            this.WriteAssociatedRectangle(writer);

            // The flag is always written, but cacheddata may be absent even when the flag is true,
            // if CachedData is null or not serialisable.
            writer.WriteElementString("usecacheddata", BoolToString(UseCachedData));
            if (UseCachedData)
            {
                ISerialisableObject serialisable = CachedData as ISerialisableObject;
                if (serialisable != null)
                {
                    writer.WriteStartElement("cacheddata");
                    serialisable.WriteXml(writer);
                    writer.WriteEndElement();
                }
            }

            // The title comes last, just before the businesschart end tag.
            ChartTitle.WriteXml(writer);            
            
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must start on the businesschart start element. On return it is past that
            // element's end tag, or past the element itself when it is empty.
            if (reader.LocalName != "businesschart")
                throw new Exception("Unexpected Node");

            // IsEmptyElement is captured first because the reader reports false for it once it
            // moves onto an attribute.
            bool empty = reader.IsEmptyElement;

            string name;
            // Unknown attributes are ignored. A missing attribute leaves the current value, such
            // as the Guid made by the constructor.
            while (reader.MoveToNextAttribute())
            {
                name = reader.Name;
                switch (name)
                {
                    case "guid":
                        this.Guid = new Guid(reader.Value);
                        break;
                    case "title":
                        this.Title = reader.Value;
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
                    case "datasourcetype":
                        // int.Parse throws FormatException on non-numeric text. The cast stores
                        // any integer, even one outside DataSourceTypes.
                        this.DataSourceType = (Model.DataSourceTypes)int.Parse(reader.Value);
                        break;
                }
            }
            if (empty)
            {
                reader.Read();
                return;
            }

            // Read leaves the attribute nodes and moves to the first child node.
            reader.Read();
            while (true)
            {
                // Each case must leave the reader on the next sibling or on the end tag.
                // Whitespace and other unnamed nodes fall through to the default Skip.
                name = reader.LocalName;
                switch (name)
                {
                    case "businesschart":
                        reader.Read();
                        return;
                    case "report":
                        // A report element always produces a new Report, whatever DataSourceType
                        // says.
                        Report = new Report();
                        Report.ReadXml(reader);
                        break;
                    case "tablequery":
                        this.Query = TableQueryExtensions.ReadTableQuery(reader);
                        break;
                    case "businesschartparts":
                        this.Parts.ReadXml(reader);
                        break;
                    case "layout":
                        this.Layout.ReadXml(reader);
                        break;
                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        break;
                    case "usecacheddata":
                        UseCachedData = IsTrue(reader.ReadElementContentAsString());
                        break;
                    case "cacheddata":
                        // An empty cacheddata element is consumed and leaves CachedData as it was.
                        if (reader.IsEmptyElement)
                        {
                            reader.Read();
                            break;
                        }
                        reader.Read();
                        // Only the first child is examined. A cellset or rowset becomes
                        // CachedData, and anything else is skipped and leaves CachedData
                        // unchanged. The Read below then expects the reader to be on the
                        // cacheddata end tag.
                        string subname = reader.LocalName;
                        switch (subname)
                        {
                            case "cellset":
                                var cs = new Data.Access.Cellset();
                                cs.ReadXml(reader);
                                this.CachedData = cs;
                                break;
                            case "rowset":
                                var rs = new Data.Access.Rowset();
                                rs.ReadXml(reader);
                                this.CachedData = rs;
                                break;
                            default:
                                reader.Skip();
                                break;
                        }
                        reader.Read();
                        break;
                    case "charttitle":
                        // The title made by the constructor is replaced, not refilled.
                        ChartTitle = new Title();
                        ChartTitle.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        #endregion


        #region IRangeDrivenObject

        /// <summary>
        /// Get the ranges that are driving this particular chart
        /// </summary>
        /// <returns></returns>
        public List<Range> GetDrivingRanges()
        {
            List<Range> drivingRanges;
            // Only Cube and TableQuery supply ranges. Every other source type throws
            // NotSupportedException before any part is consulted.
            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    drivingRanges = Report.GetDrivingRanges(false);
                    break;
                case DataSourceTypes.Range:
                    throw new NotSupportedException();
                case DataSourceTypes.TableQuery:
                    drivingRanges = Query.GetDrivingRanges();
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Part ranges come after the data source's, in part order. A report with two ranges
            // and parts with one and two ranges gives five ranges, the report's first.
            IEnumerable<Range> additialRanges = from part in this.Parts
                                                from rng in part.GetDrivingRanges()
                                                select rng;

            // AddRange extends the list the data source returned, and that same list is returned.
            drivingRanges.AddRange(additialRanges);

            return drivingRanges;
        }
        #endregion
    }

    public static class BusinessChartExtensions
    {
        /// <summary>
        /// True for Total without Subtotal. Total | Forecast (3) is a total, but Total | Subtotal
        /// (5) is not.
        /// </summary>
        public static bool IsTotal(this BusinessChart.PointTypes ptType)
        {
            return ptType.HasFlag(BusinessChart.PointTypes.Total) && !ptType.HasFlag(BusinessChart.PointTypes.Subtotal);
        }

        /// <summary>
        /// True when Total and Subtotal are both set, whatever else is set, so 5 and 13 qualify.
        /// Subtotal alone (4) does not.
        /// </summary>
        public static bool IsSubtotal(this BusinessChart.PointTypes ptType)
        {
            return ptType.HasFlag(BusinessChart.PointTypes.Total) && ptType.HasFlag(BusinessChart.PointTypes.Subtotal);
        }

        /// <summary>
        /// True only when Total, Subtotal and Delta are all set, so every delta is also a subtotal.
        /// 13 qualifies, but Delta alone (8) does not.
        /// </summary>
        public static bool IsDelta(this BusinessChart.PointTypes ptType)
        {
            return ptType.HasFlag(BusinessChart.PointTypes.Total) && ptType.HasFlag(BusinessChart.PointTypes.Subtotal) && ptType.HasFlag(BusinessChart.PointTypes.Delta);
        }
    }
}
