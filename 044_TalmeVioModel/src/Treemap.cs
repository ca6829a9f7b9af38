/*
 * A floating treemap chart that holds its layout, appearance, aggregation and label settings, one
 * of three data sources (a cube report, a worksheet range or a table query), and optional output,
 * link and selection ranges. DataSourceType drives the behaviour: GetDrivingRanges, WriteXml and
 * the extra-aggregate lists all branch on it. WriteXml emits a "treemap" element, with scalar
 * settings as attributes and nested objects as child elements, and ReadXml reverses it attribute
 * by attribute and child by child. Clone copies through that XML form and then reconnects and
 * rebuilds the copy's report or query against the given workbook and data engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using System.Drawing;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Model.Charting;
using TalmeVio.Model.DataModel;

namespace TalmeVio.Model
{
    public class Treemap : SerialisableObject, IRangeDrivenReport, IRangeDrivenObject, IGuidObject, ILinkedReport, IFloatingObject, IDataSourcedObject
    {
        /// <summary>
        /// A new treemap gets a fresh Guid and working defaults: Sum for both aggregates, two
        /// plotted levels, printing on, and empty lists, so that ReadXml and WriteXml never meet a
        /// null collection.
        /// </summary>
        public Treemap()
        {
            Guid =  System.Guid.NewGuid();
            ParentPlottingMode = ParentPlottingModes.OuterTitle;
            ValueResolutionMode = ValueResolutionModes.Squarify;
            TextFormat = new CellFormat();
            Legend = new LegendTemplate();
            DrillPath = new List<String>();
            PlotMaxLevels = 2;
            PrintObject = true;
            SizeAggregate = ColorAggregate = AggregateTypes.Sum;
            DisplayBackForwardControls = true;
            Placement = FloatingObjectPlacement.MoveAndSize;
            ExtraValueFieldAggregates = new List<AggregateTypes>();
            ExtraValueFieldFormatStrings = new List<string>();
            SelectedMembers = new TalmeVio.Collections.OrderedDictionary<string, string>();

            // Label and tooltip both start as three lines of placeholder tokens for name, size and
            // colour.
            LabelText = TooltipText = "%name%" + Environment.NewLine + "%size%" + Environment.NewLine + "%color%";
        }

        /// <summary>
        /// Maps the current plotting mode to one of the shared static paddings. For example,
        /// OuterTitle gives Padding(17,4,4,4) and LowestOnly gives all zeros. OverPlot has no case
        /// here, so it reaches the default branch and throws ArgumentException.
        /// </summary>
        public Padding ParentPadding 
        {   get
            {
                switch (ParentPlottingMode)
                {
                    case ParentPlottingModes.OuterTitle:
                        return OuterTitlePadding;
                    case ParentPlottingModes.InnerTitle:
                        return InnerTitlePadding;
                    case ParentPlottingModes.LowestOnly:
                        return LowestOnlyPadding;
                    default:
                        throw new ArgumentException("");
                }
            }
        }

        /// <summary>
        /// These are static fields, so they are shared by every treemap; assigning a new value
        /// affects all instances.
        /// </summary>
        public static Padding OuterTitlePadding = new Padding(17,4,4,4);
        public static Padding InnerTitlePadding = new Padding(1, 0, 0, 1);
        public static Padding LowestOnlyPadding = new Padding(0, 0, 0, 0);


       

        public ParentPlottingModes ParentPlottingMode { get; set; }
        public ValueResolutionModes ValueResolutionMode { get; set; }
		/// <summary>
		/// Always null for treemaps.
		/// </summary>
		public ClientSetCollection ClientSets => null;
        public Guid Guid { get; set; }
        public ColorGradient ColorGradient { get; set; }



        public ReportLayoutTypes Layout { get; set; }
        public LegendTemplate Legend { get; private set; }
        public DataSourceTypes DataSourceType { get; set; }

        public TalmeVio.Data.ReportDefinition.Report Report { get; set; }
        public String DescendantsAtLevel { get; set; }
        public Range DataRange { get; set; }
        /// <summary>
        /// Fixed at false; the setter throws NotImplementedException, so callers must not assign
        /// it.
        /// </summary>
        public bool DataRangeHasHeaders { get { return false; } set { throw new NotImplementedException(); } }
        /// <summary>
        /// Fixed at true; like DataRangeHasHeaders, assigning it throws.
        /// </summary>
        public bool DataRangeReadHiddenCells { get { return true; } set { throw new NotImplementedException(); } }
        public ITableQuery Query { get; set; }

        /// <summary>
        /// Derived only from the aggregate list; ExtraValueFieldFormatStrings is not consulted, so
        /// the two lists are expected to stay the same length by whoever fills them.
        /// </summary>
        public int ExtraValueFieldCount
        {
            get
            {
                return ExtraValueFieldAggregates.Count;
            }
        }

        public List<AggregateTypes> ExtraValueFieldAggregates { get; private set; }
        public List<String> ExtraValueFieldFormatStrings { get; private set; }

        public List<String> DrillPath { get; private set; }
        public int PlotMaxLevels {  get; set; }

        public AggregateTypes SizeAggregate { get; set; }
        public AggregateTypes ColorAggregate { get; set; }


        public Boolean UseCubeFormats { get; set; }

        public String SizeFormatString { get; set; }
        public String ColorFormatString { get; set; }
        public FloatingObjectPlacement Placement { get; set; }
        public bool PrintObject { get; set; }
        public bool Hidden { get; set; }

        public Rectangle AssociatedRectangle { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public String AssociatedShapeName { get; set; }

        public TalmeVio.Collections.OrderedDictionary<String, String> SelectedMembers { get; private set; }
        public Range OutputRange { get; set; }
        public Range LinkToCell { get; set; }


        public bool HasOutputRange
        {
            get { return OutputRange != null; }
        }

        public Range ActivateRangeOnSelection { get; set; }
        public string Caption { get; set; }

        public bool HasUserDefinedCaption
        {
            get { return !string.IsNullOrEmpty(this.Caption); }
        }

        public CellFormat TextFormat { get; private set; }
        public CellFormat HighlightFormat { get; set; }

        /// <summary>
        /// Uses HighlightFormat whenever one is set, otherwise the normal TextFormat.
        /// </summary>
        public CellFormat RenderFormat
        {
            get
            {
                return HighlightFormat != null ? HighlightFormat : TextFormat;
            }

        }

        public String LabelText { get; set; }
        public String TooltipText { get; set; }

        /// <summary>
        /// Returns the ranges whose change should refresh the treemap, chosen by data source. Cube
        /// defers to Report and TableQuery defers to Query, so each needs that object to be set.
        /// Range returns a one-item list holding DataRange, even if it is null. Any other type
        /// throws NotImplementedException.
        /// </summary>
        public List<Range> GetDrivingRanges()
        {
            switch (DataSourceType)
            {
                case DataSourceTypes.Cube:
                    return Report.GetDrivingRanges(false);
                case DataSourceTypes.Range:
                    return
                       new List<Range>() { DataRange };
                case DataSourceTypes.TableQuery:
                    return Query.GetDrivingRanges();
                    

                default:
                    throw new NotImplementedException();
            }

        }

        /// <summary>
        /// Always true: any change in a driving range asks for a refresh.
        /// </summary>
        public bool RefreshOnDrivingCellChange
        {
            get { return true; }
        }

        /// <summary>
        /// Not supported for treemaps; every call throws.
        /// </summary>
        public IEnumerable<String> GetMembers(TalmeVio.Data.ReportDefinition.Axes axis, Int32 Dimension)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A treemap has no nested linked reports or data-sourced objects, so both sequences are
        /// always empty.
        /// </summary>
        public IEnumerable<ILinkedReport> ChildLinkedReports
        {
            get { return Enumerable.Empty<ILinkedReport>(); }
        }

        public IEnumerable<IDataSourcedObject> ChildDataSourcedObjects
        {
            get { return Enumerable.Empty<IDataSourcedObject>(); }
        }

        public bool DisplayBackForwardControls { get; set; }

        public bool ShowClearSelection { get; set; }

        /// <summary>
        /// Attributes come first, then child elements, as XmlWriter requires. Enums are written as
        /// their integer values.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("treemap");

            writer.WriteAttributeString("guid", Guid.ToString());
            writer.WriteAttributeString("layout", ((int)Layout).ToString());
            writer.WriteAttributeString("parentplot", ((int)ParentPlottingMode).ToString());
            writer.WriteAttributeString("valueresolver", ((int)ValueResolutionMode).ToString());
            writer.WriteAttributeString("caption", Caption);
            writer.WriteAttributeString("datasourcetype", ((int)DataSourceType).ToString());
            // descat is written only for a cube source in RowAndDescendants layout with a
            // non-empty level name; otherwise the attribute is omitted and DescendantsAtLevel
            // stays unset on reload.
            if (DataSourceType == DataSourceTypes.Cube && this.Layout == ReportLayoutTypes.RowAndDescendants && !String.IsNullOrEmpty(DescendantsAtLevel))
            {
                writer.WriteAttributeString("descat", DescendantsAtLevel);
            }
            // Invariant culture keeps the decimal point fixed, so 12.5 is saved as "12.5" in any
            // locale and float.Parse with the same culture reads it back.
            writer.WriteAttributeString("left", this.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("top", this.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("width", this.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("height", this.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("placement", ((int)Placement).ToString());
            writer.WriteAttributeString("print", BoolToString(this.PrintObject));
            writer.WriteAttributeString("hidden", BoolToString( Hidden));
            writer.WriteAttributeString("sizeagg", ((int)SizeAggregate).ToString());
            writer.WriteAttributeString("coloragg", ((int) ColorAggregate).ToString());
            writer.WriteAttributeString("usecubeformats", BoolToString(UseCubeFormats));
            // The format strings are omitted when empty, so a reload leaves them null rather than
            // empty.
            if (!String.IsNullOrEmpty(this.SizeFormatString)) writer.WriteAttributeString("sizefmt", SizeFormatString);
            if (!String.IsNullOrEmpty(this.ColorFormatString)) writer.WriteAttributeString("colorfmt", ColorFormatString);
            writer.WriteAttributeString("plotmaxlvls", PlotMaxLevels.ToString());
            writer.WriteAttributeString("dispbackfwd", BoolToString(this.DisplayBackForwardControls));
            writer.WriteAttributeString("label", this.LabelText);
            writer.WriteAttributeString("tooltip", this.TooltipText);

            this.WriteAssociatedRectangle(writer);

            this.Legend.WriteXml(writer);
            if (ColorGradient != null)
            {
                this.ColorGradient.WriteXml(writer);
            }

            // CellFormat is wrapped in a "textformat" element; ReadXml matches this wrapper by
            // reading past its start tag before CellFormat.ReadXml and past its end tag after.
            if (TextFormat != null)
            {
                writer.WriteStartElement("textformat");

                CellFormat c = TextFormat;
                c.WriteXml(writer);

                writer.WriteEndElement();
            }

            // Only the active data source is written: the report for Cube, a "datarange" element
            // for Range (and only when DataRange is set), and a table query for TableQuery.
            if (DataSourceType == DataSourceTypes.Cube)
            {
                Report.WriteXml(writer, false);
            }
            else
            {
                if (DataSourceType == DataSourceTypes.Range)
                {
                    if (this.DataRange != null)
                    {
                        writer.WriteStartElement("datarange");
                        Workbook.WriteRangeElement(writer, DataRange, false);
                        writer.WriteEndElement();
                    }
                }
                else
                {
                    if (DataSourceType == DataSourceTypes.TableQuery)
                    {
                        TalmeVio.Data.TableQueryExtensions.WriteTableQuery(writer, Query);
                    }
                }
            }

            // The extra value-field lists are saved only for range and table-query sources, so a
            // cube treemap reloads with them empty.
            if (DataSourceType == DataSourceTypes.Range || DataSourceType == DataSourceTypes.TableQuery)
            {
                    // Each aggregate is saved as its integer value; ReadXml parses it back with
                    // Int32.Parse and casts it to AggregateTypes.
                    ExtraValueFieldAggregates.WriteXml(writer, "extraaggs", "agg", a => ((int)a).ToString(), 
                        false);
                    ExtraValueFieldFormatStrings.WriteXml(writer, "extrafmts", "fmt", false);
            }

  

            if (this.OutputRange != null)
            {
                writer.WriteStartElement("outputrange");
                Workbook.WriteRangeElement(writer, this.OutputRange, false);
                writer.WriteEndElement();
            }

            if (this.LinkToCell != null)
            {
                writer.WriteStartElement("linktocell");
                Workbook.WriteRangeElement(writer, this.LinkToCell, false);
                writer.WriteEndElement();
            }

            Workbook.WriteRangeElementWithName(writer, this.ActivateRangeOnSelection, "activateonselect");

            // Saved as element text rather than an attribute; ReadXml reads it with
            // ReadElementContentAsString.
            writer.WriteElementString("showclearselection", BoolToString(ShowClearSelection));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Attributes may come in any order and unknown ones are ignored. Any attribute that is
        /// missing leaves the value set by the constructor, for example PlotMaxLevels 2.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "treemap") throw new Exception("Unexpected Node");

            // Captured before the attribute walk, since IsEmptyElement no longer reflects the
            // element once the reader is on an attribute.
            bool wasEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        this.Guid = new System.Guid(reader.Value);
                        break;
                    case "layout":
                        this.Layout = ((ReportLayoutTypes)Convert.ToInt32(reader.Value));
                        break;
                    case "parentplot":
                        this.ParentPlottingMode = ((ParentPlottingModes)Convert.ToInt32(reader.Value));
                        break;
                    case "valueresolver":
                        this.ValueResolutionMode = ((ValueResolutionModes)Convert.ToInt32(reader.Value));
                        break;
                    case "caption":
                        this.Caption = reader.Value;
                        break;
                    case "datasourcetype":
                        this.DataSourceType = (DataSourceTypes)Convert.ToInt32(reader.Value);
                        break;
                    case "descat":
                        this.DescendantsAtLevel = reader.Value;
                        break;
                    case "left":
                        Left = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "top":
                        Top = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "height":
                        Height = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "width":
                        Width = float.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case "placement":
                        Placement = Enum.ParseEnum<FloatingObjectPlacement>(reader.Value);
                        break;
                    case "print":
                        PrintObject = IsTrue(reader.Value);
                        break;
                    case "hidden":
                        Hidden = IsTrue( reader.Value);
                        break;
                    case "sizeagg":
                        SizeAggregate = ((AggregateTypes)Convert.ToInt32(reader.Value));
                        break;
                    case "coloragg":
                        ColorAggregate = ((AggregateTypes)Convert.ToInt32(reader.Value));
                        break;
                    case "usecubeformats":
                        UseCubeFormats = IsTrue(reader.Value);
                        break;
                    case "sizefmt":
                        this.SizeFormatString = reader.Value;
                        break;
                    case "colorfmt":
                        this.ColorFormatString = reader.Value;
                        break;
                    case "plotmaxlvls":
                        this.PlotMaxLevels = Convert.ToInt32(reader.Value);
                        break;
                    case "dispbackfwd":
                        this.DisplayBackForwardControls = IsTrue(reader.Value);
                        break;
                    case "label":
                        this.LabelText = reader.Value;
                        break;
                    case "tooltip":
                        this.TooltipText = reader.Value;
                        break;
                }
            }

            if (wasEmpty)
            {
                reader.Read();
                return;
            }

            // Each case consumes its whole element and loops again. The closing treemap tag ends
            // the read, and unrecognised elements are skipped.
            reader.Read();

            // Read any nested xml:
            while (true)
            {
                switch (reader.LocalName)
                {
                    case "treemap":
                        reader.Read();
                        return;
                    case "legend":
                        this.Legend.ReadXml(reader);
                        continue;
                    case "colorgradient":
                        ColorGradient = new ColorGradient();
                        ColorGradient.ReadXml(reader);
                        continue;
                    // Replaces the constructor's CellFormat and steps into the wrapper element,
                    // reads the format, then steps past the wrapper's end tag.
                    case "textformat":
                        TextFormat = new CellFormat();
                        {
                            reader.Read();
                            TextFormat.ReadXml(reader);
                            reader.Read();
                        }

                        continue;
                    case "report":
                        Report = new TalmeVio.Data.ReportDefinition.Report();
                        Report.ReadXml(reader);
                        continue;
                    // The single child element is resolved by ReadUnknownElement and cast to
                    // Range; the second Read moves past the closing datarange tag.
                    case "datarange":
                        reader.Read();
                        DataRange = (Range)ReadUnknownElement(reader);
                        reader.Read();
                        continue;
                    case "tablequery":

                        this.Query = TalmeVio.Data.TableQueryExtensions.ReadTableQuery(reader);
                        continue;
                    // Reads child elements until the closing outputrange tag. The last non-null
                    // element wins, and one that is not a Range sets OutputRange to null through
                    // the as cast.
                    case "outputrange":
                        reader.Read();

                        while (reader.LocalName != "outputrange")
                        {
                            object element = ReadUnknownElement(reader);
                            if (element != null)
                            {
                                OutputRange = element as Range;
                            }
                        }

                        reader.Read();
                        continue;
                    // The same pattern as outputrange, applied to the link cell.
                    case "linktocell":
                        reader.Read();

                        while (reader.LocalName != "linktocell")
                        {
                            object element = ReadUnknownElement(reader);
                            if (element != null)
                            {
                                LinkToCell = element as Range;
                            }
                        }

                        reader.Read();
                        continue;
                    case "activateonselect":
                        ActivateRangeOnSelection = Workbook.ReadRangeElementWithName(reader, "activateonselect", this.ReadUnknownElement);
                        continue;
                    case "showclearselection":
                        this.ShowClearSelection = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    case "associatedrange":
                        this.ReadAssociatedRectangle(reader);
                        continue;
                    case "extraaggs":
                        ExtraValueFieldAggregates.ReadXml(reader, "extraaggs", "agg", s => (AggregateTypes)Int32.Parse(s));
                        continue;
                    case "extrafmts":
                        ExtraValueFieldFormatStrings.ReadXml(reader, "extrafmts", "fmt");
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }
        }




        /// <summary>
        /// Copies by assigning this treemap's Xml to a new instance inside an UnknownElementReader
        /// scope built from the workbook's ReadCustomXml; the scope is disposed as soon as the copy
        /// is made. A copied report takes precedence over a copied query: the one present has its
        /// connection updated from the workbook and is then rebuilt by the data engine.
        /// </summary>
        public Treemap Clone(Data.DataEngine de, Workbook book)
        {
            Treemap l = new Treemap();

            using (new UnknownElementReader(book.ReadCustomXml))
            {
                l.Xml = this.Xml;
            }


            if (l.Report != null)
            {
                book.UpdateConnection(l.Report);
                de.RebuildReport(l.Report);
            }
            else
            {
                if (l.Query != null)
                {
                    book.UpdateConnection(l.Query);
                    de.RebuildQuery(l.Query);
                }
            }

            return l;
        }

        /// <summary>
        /// Saved as integers in the "parentplot" attribute, so the explicit numbers must stay fixed
        /// for saved files to load.
        /// </summary>
        public enum ParentPlottingModes
        {
            OuterTitle = 0,
            InnerTitle = 1,
            LowestOnly = 2,
            OverPlot = 3
        }

        /// <summary>
        /// RowAndDescendants is the only layout that causes WriteXml to save the descat attribute.
        /// </summary>
        public enum ReportLayoutTypes
        {
            Row = 0,
            RowAndDescendants = 1,
            RowAndPage = 2
        }

        /// <summary>
        /// FinestLevel has no explicit number, so it takes 4, the value after SplitOrdered;
        /// inserting a member before it would change what saved files mean.
        /// </summary>
        public enum ValueResolutionModes
        {
            Squarify = 0,
            Stripe = 1,
            Split = 2,
            SplitOrdered = 3,
            FinestLevel
        }
    }
}
