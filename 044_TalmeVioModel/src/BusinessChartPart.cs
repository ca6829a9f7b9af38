using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio.Model.Charting;

namespace TalmeVio.Model
{
    /// <summary>
    /// Base class for the charts used on a Classic Format Dashboard. 
    /// This class is subclassed to be the 'Horizontal' and 'Vertical' chart used by Insight dashboards.
    /// </summary>
    public abstract class BusinessChartPart : SerialisableObject, IGuidObject
    {
        /// <summary>
        /// When implemented in a subclass, return the chart implementation to use on this part.
        /// </summary>
        /// <returns>the new chart.</returns>
        protected abstract Chart CreateChart();

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessChartPart"/> class.
        /// </summary>
        /// <param name="createChart">if set to <c>true</c> [create chart].</param>
        public BusinessChartPart(bool createChart)
        {
            // Each new part gets a fresh identifier; ReadXml replaces it with the stored one, so
            // layout items and lookups by Guid match only after loading.
            Guid = Guid.NewGuid();
            // When createChart is false, Chart stays null for the part's lifetime because its
            // setter is private and nothing else assigns it, so callers must check for null.
            Chart = createChart ? CreateChart() : null;
            Template = new ChartTemplate();
            Series = new BusinessChartSeriesCollection();
            CustomisationInfo = new CustomisationInformation();
            // The default is true, and ReadXml keeps it when the saved XML has no reducesetsinaggs
            // element.
            ReduceSetsInAggregates = true;
        }

        /// <summary>
        /// Stores information that has been overridden by the user for certain charting objects
        /// </summary>
        public CustomisationInformation CustomisationInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// The globally unique identifier for this part.
        /// </summary>
        public Guid Guid { get; private set;}

        /// <summary>
        /// Types of Insight Dashboard Chart that can be requested
        /// </summary>
        public enum ChartTypes
        {
            /// <summary>
            /// One single value
            /// </summary>
            Value,
            /// <summary>
            /// Comparison of two/three values with the difference shown as a bar between the other values
            /// </summary>
            ValueAndVarianceBar,
            /// <summary>
            /// Shows an Actual and a Forecast value as separate bars
            /// </summary>
            ValueAndForecast,
            /// <summary>
            /// Insight chart showing the Variance of a value compared to a base
            /// </summary>
            Variance,
            /// <summary>
            /// Variance, expressed in percentages
            /// </summary>
            VariancePercent,
            /// <summary>
            /// Waterfall chart.
            /// </summary>
            Waterfall,
            /// <summary>
            /// Value Comparison: Value and forecast as two bars of a given thickness that partially hide each other to highlight absolute difference between values
            /// </summary>
            ValueComparisonOverlappingBars,
            /// <summary>
            /// Value Comparison: Up to three lines to compare values
            /// </summary>
            ValueComparisonLines,
            /// <summary>
            /// Value Comparison: Up to three lines to compare cumulated values
            /// </summary>
            ValueComparisonLinesCumulative,
            /// <summary>
            /// Waterfall Period Comparison: Compares several values of a chapter, going through each period
            /// </summary>
            WaterfallPeriodComparison,
            /// <summary>
            /// Waterfall Category Comparison: Compares several values of a chapter, going through each category
            /// </summary>
            WaterfallCategoryComparison,
            /// <summary>
            /// Value visualization inside a set using an actual and a budget bar for comparison, variance using arrow visual
            /// </summary>
            ValueAndVarianceArrow,
            /// <summary>
            /// Variance chart type inside a waterfall chart: Actual Cost, Budget Cost, Variance format
            /// </summary>
            WaterfallVariance,
            Rebase,
            TrendToTarget,
            SplitByPositiveNegative,
            SplitByPositiveNegativeArrow,
            ScalableDonut,
            Lolliplot,
            CumulativeLolliplot,
            CriticalPath,
            CompareDates,
            PopWaterfall,
            BridgeChart,
            Bullet,
            ClusteredBar,
            ClusteredColumn,
            Squeeze
        }

        /// <summary>
        /// Stores the Chart type that CreateChart should use.
        /// </summary>
        public ChartTypes ChartType { get; set; }

        /// <summary>
        /// Access to the visualisation ready for customisation
        /// </summary>
        public Chart Chart { get; private set; }

        /// <summary>
        /// Stores the customisation of the chart
        /// </summary>
        public ChartTemplate Template { get; internal set; }

        /// <summary>
        /// Collection of the business chart series.
        /// </summary>
        public BusinessChartSeriesCollection Series
        {
            get;
            private set;
        }

        /// <summary>
        /// What period level should this part get its values at?
        /// </summary>
        public IVariable<string> PeriodLevel
        {
            get;
            set;
        }

        /// <summary>
        /// The level to use for the chart category axis
        /// </summary>
        public IVariable<string> CategoryLevel
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the hierarchy to use for the chart category axis
        /// </summary>
        public IVariable<string> CategoryHierarchy
        {
            get;
            set;
        }

        /// <summary>
        /// Total member for category axis
        /// </summary>
        public IVariable<string> CategoryTotalMember
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the point is total property.
        /// </summary>
        /// <value>
        /// The name of the point is total property.
        /// </value>
        public IVariable<string> PointIsTotalPropertyName { get; set; }

        /// <summary>
        /// Gets or sets the point is total property value.
        /// </summary>
        /// <value>
        /// The point is total property value.
        /// </value>
        public IVariable<string> PointIsTotalPropertyValue { get; set; }

        /// <summary>
        /// Gets or sets the name of the point is subtotal property.
        /// </summary>
        /// <value>
        /// The name of the point is subtotal property.
        /// </value>
        public IVariable<string> PointIsSubtotalPropertyName { get; set; }

        /// <summary>
        /// Gets or sets the point is subtotal property value.
        /// </summary>
        /// <value>
        /// The point is subtotal property value.
        /// </value>
        public IVariable<string> PointIsSubtotalPropertyValue { get; set; }

        /// <summary>
        /// Gets or sets the name of the point negate property.
        /// </summary>
        /// <value>
        /// The name of the point negate property.
        /// </value>
        public IVariable<string> PointNegatePropertyName { get; set; }

        /// <summary>
        /// Gets or sets the point negate property value.
        /// </summary>
        /// <value>
        /// The point negate property value.
        /// </value>
        public IVariable<string> PointNegatePropertyValue { get; set; }

        /// <summary>
        /// This stores the first Total member that is a 'forecast'. If this is specified, the chart will show this period and 
        /// all periods after with 'Forecast' style.
        /// </summary>
        public IVariable<string> FirstForecastMember { get; set; }

        /// <summary>
        /// Returns the child index of the retrieved 'first forecast member'. This should only be called after the member has been retrieved from the DB.
        /// </summary>
        public int RetrievedFirstForecastMemberIndex { get; set; }

        /// <summary>
        /// Returns or sets the 'TOTAL' member for a waterfall category comparison chart
        /// </summary>
        public string RetrievedWaterfallCategoryComparisonTotalMember { get; set; }

        /// <summary>
        /// Resets the retrieved info.
        /// </summary>
        public void ResetRetrievedInfo()
        {
            // -1 means no first forecast member has been retrieved yet; call this before each
            // retrieval so values from an earlier run are not reused.
            RetrievedFirstForecastMemberIndex = -1;
            RetrievedWaterfallCategoryComparisonTotalMember = null;
        }

        /// <summary>
        /// Should this BusinessChartPart reduce sets prior to aggregation. Defaults to true.
        /// </summary>
        public bool ReduceSetsInAggregates { get; set; }

        /// <summary>
        /// Gets a collection of the variables that control this part.
        /// </summary>
        /// <returns>the collection of variable controlling this part.</returns>
        public IEnumerable<IVariable> GetVariables()
        {
            // Only variables that are set are yielded, in the same order as WriteXml writes them,
            // so an unset variable never shows up here or in the XML.
            if (PeriodLevel != null)
                yield return PeriodLevel;
            if (CategoryLevel != null)
                yield return CategoryLevel;
            if (CategoryHierarchy != null)
                yield return CategoryHierarchy;
            if (CategoryTotalMember != null)
                yield return CategoryTotalMember;
            if (PointIsTotalPropertyName != null)
                yield return PointIsTotalPropertyName;
            if (PointIsTotalPropertyValue != null)
                yield return PointIsTotalPropertyValue;
            if (PointIsSubtotalPropertyName != null)
                yield return PointIsSubtotalPropertyName;
            if (PointIsSubtotalPropertyValue != null)
                yield return PointIsSubtotalPropertyValue;
            if (PointNegatePropertyName != null)
                yield return PointNegatePropertyName;
            if (PointNegatePropertyValue != null)
                yield return PointNegatePropertyValue;
            if (FirstForecastMember != null)
                yield return FirstForecastMember;
        }

        /// <summary>
        /// Gets a collection of the ranges that actively drive with part.
        /// </summary>
        /// <returns>The collection of ranges driving the part.</returns>
        public IEnumerable<Range> GetDrivingRanges()
        {
            // Only variables that are also IRangeVariable contribute; an unset or non-range
            // variable adds nothing, so the result can be empty.
            foreach (IVariable variable in GetVariables())
            {
                IRangeVariable rangeVariable = variable as IRangeVariable;
                if (rangeVariable != null)
                    yield return rangeVariable.Range;
            }
        }

        /// <summary>
        /// Writes the XML for this business chart part.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("businesschartpart");
            writer.WriteAttributeString("guid", Guid.ToString());
            // The chart type is stored as its integer value, so renumbering or reordering
            // ChartTypes members changes the meaning of saved files.
            writer.WriteAttributeString("charttype",
                        ((int)ChartType).ToString(CultureInfo.InvariantCulture));

            // Template, series and customisation are written before the variables; ReadXml matches
            // elements by name, so this order is only for the file layout.
            Template.WriteXml(writer);

            Series.WriteXml(writer);

            CustomisationInfo.WriteXml(writer);

            // Each variable is written under its property name, and ReadXml uses that name to
            // assign it back to the matching property.
            PeriodLevel?.WriteXml(writer, "PeriodLevel");
            CategoryLevel?.WriteXml(writer, "CategoryLevel");
            CategoryHierarchy?.WriteXml(writer, "CategoryHierarchy");
            CategoryTotalMember?.WriteXml(writer, "CategoryTotalMember");
            PointIsTotalPropertyName?.WriteXml(writer, "PointIsTotalPropertyName");
            PointIsTotalPropertyValue?.WriteXml(writer, "PointIsTotalPropertyValue");
            PointIsSubtotalPropertyName?.WriteXml(writer, "PointIsSubtotalPropertyName");
            PointIsSubtotalPropertyValue?.WriteXml(writer, "PointIsSubtotalPropertyValue");
            PointNegatePropertyName?.WriteXml(writer, "PointNegatePropertyName");
            PointNegatePropertyValue?.WriteXml(writer, "PointNegatePropertyValue");
            FirstForecastMember?.WriteXml(writer, "FirstForecastMember");

            // Written as a child element rather than an attribute, so it is read in the element
            // loop and not in the attribute loop.
            writer.WriteElementString("reducesetsinaggs", BoolToString(ReduceSetsInAggregates));

            writer.WriteEndElement();
        }

        /// <summary>
        /// Read the XML for this part.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "businesschartpart")
                throw new Exception("Unexpected Node");


            // IsEmptyElement must be captured before the attribute loop, because
            // MoveToNextAttribute leaves the reader on an attribute node, where IsEmptyElement no
            // longer describes the element.
            bool isEmpty = reader.IsEmptyElement;


            while (reader.MoveToNextAttribute())
            {

                switch (reader.Name)
                {
                    case "guid":
                        // A missing guid attribute keeps the Guid made in the constructor; a
                        // malformed one throws FormatException from the Guid constructor.
                        Guid = new Guid(reader.Value);
                        break;
                    case "charttype":
                        // int.Parse is called here without a culture argument, and an out-of-range
                        // number is cast to ChartTypes without any check.
                        ChartType = (ChartTypes)int.Parse(reader.Value);
                        break;
                }
            }
            // A self-closing element holds no child elements, so the reader is moved past it and
            // all child-based properties keep their defaults.
            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();

            while (true)
            {
                // The loop only ends when it reaches the closing businesschartpart element; each
                // case must move the reader forward, or the loop never stops.
                switch (reader.LocalName)
                {
                    // Here the reader is on the end tag of this part, so one Read moves it past
                    // the element and leaves the parent reader positioned correctly.
                    case "businesschartpart":
                        reader.Read();
                        return;
                    case "charttemplate":
                        Template.ReadXml(reader);
                        break;
                    case "businesschartseriescollection":
                        Series.ReadXml(reader);
                        break;
                    case "custominfo":
                        CustomisationInfo.ReadXml(reader);
                        break;

                    case "reducesetsinaggs":
                        {
                            ReduceSetsInAggregates = IsTrue(reader.ReadElementContentAsString());
                        }
                        break;
                    default:
                        // Any other element is handed to ReadUnknownElement, which is expected to
                        // consume it. A result that is not an IVariable, or has an unknown Name,
                        // is dropped without error.
                        IVariable variable = ReadUnknownElement(reader) as IVariable;
                        if (variable != null)
                        {
                            switch (variable.Name)
                            {
                                case "PeriodLevel":
                                    // The as cast gives null if the stored variable is not an
                                    // IVariable<string>, so a variable of the wrong type clears
                                    // the property.
                                    PeriodLevel = variable as IVariable<string>;
                                    break;
                                case "CategoryLevel":
                                    CategoryLevel = variable as IVariable<string>;
                                    break;
                                case "CategoryHierarchy":
                                    CategoryHierarchy = variable as IVariable<string>;
                                    break;
                                case "CategoryTotalMember":
                                    CategoryTotalMember = variable as IVariable<string>;
                                    break;
                                case "PointIsTotalPropertyName":
                                    PointIsTotalPropertyName = variable as IVariable<string>;
                                    break;
                                case "PointIsTotalPropertyValue":
                                    PointIsTotalPropertyValue = variable as IVariable<string>;
                                    break;
                                case "PointIsSubtotalPropertyName":
                                    PointIsSubtotalPropertyName = variable as IVariable<string>;
                                    break;
                                case "PointIsSubtotalPropertyValue":
                                    PointIsSubtotalPropertyValue = variable as IVariable<string>;
                                    break;
                                case "PointNegatePropertyName":
                                    PointNegatePropertyName = variable as IVariable<string>;
                                    break;
                                case "PointNegatePropertyValue":
                                    PointNegatePropertyValue = variable as IVariable<string>;
                                    break;
                                case "FirstForecastMember":
                                    FirstForecastMember = variable as IVariable<string>;
                                    break;
                            }
                        }
                        // continue is used instead of break, but both lead to the next loop
                        // iteration here, because nothing follows the switch.
                        continue;
                }
            }
        }

        /// <summary>
        /// Stores information that has been overridden by the user for certain charting objects
        /// </summary>
        public class CustomisationInformation : SerialisableObject
        {
            /// <summary>
            /// Key: include set line property method and value, e.g. IS_TOTAL, Value: if point is used as total
            /// </summary>
            public Dictionary<string, PointInfo> Points
            {
                // Keys are strings naming the point, for example IS_TOTAL; a PointInfo with no
                // flags set is not written, so after a reload its key is missing from the
                // dictionary.
                get;
                private set;
            } = new Dictionary<string, PointInfo>();

            /// <summary>
            /// Writes the XML for this object into the writer transferred as parameter
            /// </summary>
            /// <param name="writer">writer containing XML Writer</param>
            public override void WriteXml(XmlWriter writer)
            {
                writer.WriteStartElement("custominfo");

                writer.WriteStartElement("points");

                foreach (KeyValuePair<string, PointInfo> pair in Points)
                {
                    // Skipping empty entries keeps the file small; an empty PointInfo and a
                    // missing key mean the same thing when the points are read back.
                    if (pair.Value.IsEmpty == false)
                    {
                        writer.WriteStartElement("point");
                        writer.WriteAttributeString("key", pair.Key);
                        // If the PointInfo is system created, it writes nothing, which leaves an
                        // empty point element; ReadPoints skips such elements.
                        pair.Value.WriteXml(writer);
                        writer.WriteEndElement();
                    }
                }

                writer.WriteEndElement();
                // The first call closes points and the second closes custominfo.
                writer.WriteEndElement();
            }

            /// <summary>
            /// Initialise overriden values of this object from the reader
            /// </summary>
            /// <param name="reader">XML Reader for this object</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "custominfo")
                {
                    throw new Exception("Unexpected Node");
                }
                // A self-closing custominfo has no points element, so Points keeps whatever it
                // held before, because only ReadPoints clears it.
                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "custominfo":
                            reader.Read();
                            return;
                        case "points":
                            ReadPoints(reader);
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }

            private void ReadPoints(XmlReader reader)
            {
                // Clearing first makes the loaded file replace earlier entries instead of being
                // merged with them.
                Points.Clear();

                if (reader.IsEmptyElement)
                {
                    reader.Read();
                    return;
                }

                reader.Read();

                while (true)
                {
                    switch (reader.LocalName)
                    {
                        case "points":
                            reader.Read();
                            return;
                        case "point":
                            // An empty point element, such as one whose PointInfo was system
                            // created, is stepped over and adds no key.
                            if (reader.IsEmptyElement)
                            {
                                reader.Read();
                                continue;
                            }
                            // The key is read before the reader leaves the point start tag; if the
                            // attribute is missing, the key is null and the indexer assignment
                            // throws.
                            string attribute = reader.GetAttribute("key");
                            PointInfo pointInfo = new PointInfo();
                            // Moves the reader onto the ptinfo child, which PointInfo.ReadXml
                            // requires.
                            reader.Read();

                            pointInfo.ReadXml(reader);
                            // The indexer assignment means a duplicate key keeps the last point
                            // read and does not throw.
                            Points[attribute] = pointInfo;
                            // Moves the reader past the closing point tag; this assumes ptinfo is
                            // the only child of point.
                            reader.Read();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Stores data relating to dynamic updating of a chart point using storage values
        /// </summary>
        public class PointInfo : SerialisableObject
        {
            /// <summary>
            /// Gets or sets a value indicating whether this instance is total.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is total; otherwise, <c>false</c>.
            /// </value>
            public bool IsTotal { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is sub-total.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is sub-total; otherwise, <c>false</c>.
            /// </value>
            public bool IsSubtotal { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this point should be negated.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is negate; otherwise, <c>false</c>.
            /// </value>
            public bool Negate { get; set; }

            /// <summary>
            /// Gets or sets the subtotal count.
            /// </summary>
            /// <value>
            /// The subtotal count.
            /// </value>
            public int SubtotalCount { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [automatic total after].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [automatic total after]; otherwise, <c>false</c>.
            /// </value>
            public bool AutoTotalAfter { get; set; }

            /// <summary>
            /// Gets or sets the automatic total after caption.
            /// </summary>
            /// <value>
            /// The automatic total after caption.
            /// </value>
            public string AutoTotalAfterCaption { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether this instance is created by the system (by automatic chart creation). 
            /// These points are not written to XML.
            /// </summary>
            /// <value>
            ///   <c>true</c> if this instance is system [created]; otherwise, <c>false</c>.
            /// </value>
            public bool IsSystemCreated { get; set; }

            /// <summary>
            /// Gets a value indicating whether this instance is empty.
            /// </summary>
            /// <value>
            /// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
            /// </value>
            internal bool IsEmpty
            {
                get
                {
                    // AutoTotalAfterCaption and IsSystemCreated are left out of this check, so a
                    // point that only has a caption still counts as empty and is not saved.
                    return (IsTotal == false && IsSubtotal == false && AutoTotalAfter == false && Negate == false && SubtotalCount == 0);
                }
            }

            /// <summary>
            /// Writes the XML for this object into the writer transferred as parameter
            /// </summary>
            /// <param name="writer">writer containing XML Writer</param>
            public override void WriteXml(XmlWriter writer)
            {
                // Points created by the system are never saved, so they have to be created again
                // after each load.
                if (IsSystemCreated)
                {
                    return;
                }
                writer.WriteStartElement("ptinfo");
                writer.WriteAttributeString("istotal", BoolToString(IsTotal));
                writer.WriteAttributeString("issubtotal", BoolToString(IsSubtotal));
                // Numbers are written with InvariantCulture so they read back the same way on any
                // machine locale.
                writer.WriteAttributeString("subtotalcount", SubtotalCount.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("negate", BoolToString(Negate));
                writer.WriteAttributeString("autototalafter", BoolToString(AutoTotalAfter));
                if (AutoTotalAfter)
                {
                    // The caption is only written when AutoTotalAfter is true, so a caption
                    // without that flag is lost on save.
                    writer.WriteElementString("autototalaftercaption", AutoTotalAfterCaption);
                }
                writer.WriteEndElement();
            }

            /// <summary>
            /// Initialise overriden values of this object from the reader
            /// </summary>
            /// <param name="reader">XML Reader for this object</param>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "ptinfo")
                {
                    throw new Exception("Unexpected Node");
                }
                // This must be read before moving to the attributes, for the same reason as in
                // BusinessChartPart.ReadXml.
                bool isEmpty = reader.IsEmptyElement;

                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "istotal":
                            IsTotal = IsTrue(reader.Value);
                            break;
                        case "issubtotal":
                            IsSubtotal = IsTrue(reader.Value);
                            break;
                        case "autototalafter":
                            AutoTotalAfter = IsTrue(reader.Value);
                            break;
                        case "negate":
                            Negate = IsTrue(reader.Value);
                            break;
                        case "subtotalcount":
                            // InvariantCulture matches the way WriteXml writes the count; a value
                            // that is not an integer throws FormatException.
                            SubtotalCount = int.Parse(reader.Value, CultureInfo.InvariantCulture);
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
                        case "ptinfo":
                            reader.Read();
                            return;
                        case "autototalaftercaption":
                            AutoTotalAfterCaption = reader.ReadElementContentAsString();
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
            }
        }
    }
}
