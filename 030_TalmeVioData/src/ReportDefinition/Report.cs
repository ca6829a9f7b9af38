/*
 * Holds the full definition of an analytical report (its connection, axes with their hierarchies
 * and member sets, calculated and linked members, variables, drillthrough settings and many query
 * and layout switches) and writes it to and reads it from a single "report" XML element. The
 * constructor creates each collection so that ReadXml can fill them in place and WriteXml can
 * write them directly; the variable-valued settings and SubCube, by contrast, are skipped on
 * writing when null. Lookup helpers walk the axes in enumeration order and return the first
 * hierarchy or member set whose unique name matches. ActiveVariables merges the report's own
 * variables with those of Connection, so Connection has to be set before that sequence is
 * enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// As an ITableQuery it counts filter-axis hierarchies as where-clause entries and row-axis
    /// hierarchies as member columns, and stores custom query text in MdxOverride.
    /// </summary>
    public class Report : ReportObject, ITableQuery
    {
        public enum LayoutTypes
        {
            MultiDimensional,
            Relational
        }

        /// <summary>
        /// The element names passed to the collection constructors are the same names ReadXml
        /// switches on, so data read back lands in the instances created here. The defaults set
        /// here are what a report keeps for any setting absent from the XML it is read from; for
        /// example, XML without "layouttype" leaves LayoutType at Relational.
        /// </summary>
        public Report()
        {
            WhereClauseStyle = WhereClauseStyles.WithMembers;

            Axes = new AxisCollection();
            ClientCalculatedMembers = new ClientCalculatedMemberCollection("clientcalcmembers");
            MicroChartLinkedMembers = new MicroChartMemberWithLinkCollection("microchartmemberlinks");
            ExcludedTuples = new TupleCollection("excludedtuples");

            ServerCalculatedMembers = new ServerCalculatedMemberCollection("servercalculatedmembers");
            // These Parent links point the collections back to this report.
            Axes.Parent = this;
            MicroChartLinkedMembers.Parent = this;
            ExcludedTuples.Parent = this;
            ServerCalculatedMembers.Parent = this;
            CellProperties = new StringCollection("cellproperties", "property");
            FilterHierarchiesAndMembers = new List<(string unique_name, List<string> members)>();
            WarnOnInvalidMembers = true;
            // Operator None with value 0.0 is the starting convert-to-null rule; ReadXml replaces
            // each object wholesale when it meets variables named "ConvertToNullValue" and
            // "ConvertToNullOperator".
            ConvertToNullOperator = new ComparisonOperatorVariable(ComparisonOperators.None);
            ConvertToNullValue = new DoubleVariable(0.0);
            LayoutType = LayoutTypes.Relational;
            LayoutOptions = new ReportLayoutOptions();
            IncludeSlicersInTuples = true;
            UseDefaultMemberForEmptySelections = true;
            UseEvalForAggregates = false;
            Variables = new VariableCollection();
            Drillthrough = new ResultsetDefinition();
            DrillableAttributePaths = new DrillableAttributePathCollection();
        }

        public string Comment { get; set; }

        public Connection Connection { get; set; }

        public bool IncludeSessionCalculations { get; set; } = true;

        public int SelectedCellOrdinal { get; set; } = -1;

        public AxisCollection Axes { get; private set; }

        public DrillModes DrillMode { get; set; }

        public ServerQueryModes ServerQueryMode { get; set; }

        public bool WarnOnInvalidMembers { get; set; }

        public bool IncludeSlicersInTuples { get; set; }

        public bool UseDefaultMemberForEmptySelections { get; set; }

        public IVariable<string> DefaultMemberType { get; set; }

        public bool UseEvalForAggregates { get; set; }

        public string MdxOverride { get; set; }

        public IVariable<string[]> MdxColonDefinitions { get; set; }

        public ServerCalculatedMemberCollection ServerCalculatedMembers { get; private set; }

        public IVariable<string> View { get; set; }

        public ClientCalculatedMemberCollection ClientCalculatedMembers { get; private set; }

        public MicroChartMemberWithLinkCollection MicroChartLinkedMembers { get; private set; }

        /// <summary>
        /// Yields client calculated members before micro-chart linked members, lazily on each
        /// enumeration, so changes to either collection show up in the next pass.
        /// </summary>
        public IEnumerable<ILinkedMember> LinkedMembers
        {
            get
            {
                foreach (var cm in ClientCalculatedMembers)
                    yield return cm;
                foreach (var cm in MicroChartLinkedMembers)
                    yield return cm;
            }
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality and takes the first match, so a client
        /// calculated member shadows a micro-chart member with the same unique name; gives null
        /// when nothing matches.
        /// </summary>
        public ILinkedMember GetLinkedMember(string UniqueName)
        {
            return LinkedMembers.FirstOrDefault(lm => lm.UniqueName == UniqueName);
        }

        public List<(string unique_name, List<string> members)> FilterHierarchiesAndMembers { get; private set; }

        public string MeasuresHierarchyUniqueName { get; set; }

        public string MeasuresDimensionUniqueName { get; set; }

        /// <summary>
        /// Resolves through FindDimension, so it throws ArgumentOutOfRangeException rather than
        /// returning null when no axis holds a hierarchy named MeasuresHierarchyUniqueName.
        /// </summary>
        public Dimension MeasuresDimension
        {
            get
            {
                return FindDimension(MeasuresHierarchyUniqueName);
            }
        }

        /// <summary>
        /// The slicer (filter) axis, whose selections are the members the report's values are read at.
        /// </summary>
        public Axis ValueAxis
        {
            get { return Axes[TalmeVio.Data.ReportDefinition.Axes.Filters]; }
        }

        public StringCollection CellProperties { get; private set; }

        public TupleCollection ExcludedTuples { get; private set; }

        public WhereClauseStyles WhereClauseStyle { get; set; }

        public bool WhereClauseUseExisting { get; set; }

        public bool WriteSubSelectForSelectAxes { get; set; }

        public bool VisualTotals { get; set; }

        public IVariable<double> ConvertToNullValue { get; set; }

        public IVariable<ComparisonOperators> ConvertToNullOperator { get; set; }

        public MemberMergingModes MemberMergingMode { get; set; }

        public SubCube SubCube { get; set; }

        public LayoutTypes LayoutType { get; set; }

        public ReportLayoutOptions LayoutOptions { get; private set; }

        public CustomSelectionItem.MemberModes CustomSelectionItemMemberMode { get; set; }

        public Options.ExpandSet Option_ExpandRowMemberSet { get; set; }

        public Options.ExpandSet Option_ExpandColumnMemberSet { get; set; }

        public PushDownOperations PushDownOperations
        {
            get
            {
                return null;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ResultsetDefinition Drillthrough { get; set; }

        public VariableCollection Variables { get; private set; }

        /// <summary>
        /// Report variables are concatenated ahead of the connection's active variables, and the
        /// set of names already yielded lets only the first variable of each name through; unnamed
        /// variables and those without ValueDefined are skipped. For example, a report variable
        /// "Year" and a connection variable "Year" yield only the report's one, while "Year" and
        /// "year" both pass because the comparison is case-sensitive. Being an iterator, a null
        /// Connection fails only when enumeration starts.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Variable> ActiveVariables
        {
            get
            {
                var writtenVariables = new System.Collections.Generic.HashSet<string>();
                var variables = Variables.Concat(Connection.ActiveVariables);
                foreach (var variable in variables)
                {
                    if (!variable.Name.IsNullOrEmpty() &&
                        !writtenVariables.Contains(variable.Name) &&
                        variable.ValueDefined)
                    {
                        writtenVariables.Add(variable.Name);
                        yield return variable;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the hierarchies placed on the Filters axis, the same axis ValueAxis returns.
        /// </summary>
        int ITableQuery.WhereClauseCount
        {
            get { return Axes[TalmeVio.Data.ReportDefinition.Axes.Filters].Dimensions.Count; }
        }

        /// <summary>
        /// Counts the hierarchies on the Rows axis.
        /// </summary>
        int ITableQuery.MemberColumnCount
        {
            get { return Axes[TalmeVio.Data.ReportDefinition.Axes.Rows].Dimensions.Count; }
        }

        bool ITableQuery.SupportsCustomQueryText { get { return true; } }

        /// <summary>
        /// The text is later written out under the "mdxoveride" element.
        /// </summary>
        void ITableQuery.SetCustomQueryText(string query) { MdxOverride = query; }

        RelationalConnection ITableQuery.RelationalConnection
        {
            get { return null; }
            set
            {
                if (value != null)
                    throw new NotImplementedException();
            }
        }

        public bool UseDrillableAttributePaths { get; set; }

        public DrillableAttributePathCollection DrillableAttributePaths { get; private set; }

        /// <summary>
        /// When writeEmptyUnusedDimensions is false, hierarchies on the Unused axis have
        /// WriteIfEmpty cleared only for the duration of the write; the finally block sets every
        /// one of them to true afterwards, even if WriteXml throws.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer, bool writeEmptyUnusedDimensions)
        {
            try
            {
                if (!writeEmptyUnusedDimensions)
                {
                    SetUnusedWriteIfEmpty(false);
                }
                WriteXml(writer);
            }
            finally
            {
                if (!writeEmptyUnusedDimensions)
                {
                    SetUnusedWriteIfEmpty(true);
                }
            }
        }

        /// <summary>
        /// Only the Unused axis's hierarchies are touched; those on other axes keep their
        /// WriteIfEmpty.
        /// </summary>
        private void SetUnusedWriteIfEmpty(bool writeIfEmpty)
        {
            foreach (var hierarchy in Axes[TalmeVio.Data.ReportDefinition.Axes.Unused].Dimensions)
            {
                hierarchy.WriteIfEmpty = writeIfEmpty;
            }
        }

        /// <summary>
        /// Child element names are the ones ReadXml dispatches on. Most enum settings go out as
        /// integers that ReadXml reads back with ReadElementContentAsInt, and flags go out as
        /// BoolToString text that ReadXml reads back with IsTrue. Comment, SelectedCellOrdinal, the
        /// measures names, FilterHierarchiesAndMembers, RetainServerResource and ServerResourceID
        /// are not written, so they do not survive a write followed by a read.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("report");

            if (Connection != null)
            {
                Connection.WriteXml(writer);
            }

            writer.WriteElementString("drillmode", XmlVbConversion.ToXml(DrillMode));
            writer.WriteElementString("serverquerymode", ((int)ServerQueryMode).ToString(CultureInfo.InvariantCulture));

            writer.WriteElementString("warnoninvalidmembers", BoolToString(WarnOnInvalidMembers));
            writer.WriteElementString("includeslicersintuples", BoolToString(IncludeSlicersInTuples));
            writer.WriteElementString("usedefmemforemptysels", BoolToString(UseDefaultMemberForEmptySelections));
            // Variable-valued settings such as DefaultMemberType are written under a fixed name
            // and omitted when null; ReadXml recognises them again only in its default branch, by
            // that same name.
            DefaultMemberType?.WriteXml(writer, "defmemtype");
            writer.WriteElementString("useevalforaggs", BoolToString(UseEvalForAggregates));
            writer.WriteElementString("usedrillattrpaths", BoolToString(UseDrillableAttributePaths));
            writer.WriteElementString("inclsesscalcs", BoolToString(IncludeSessionCalculations));
            // XmlWriter writes an empty element when MdxOverride is null, and reading that element
            // back yields an empty string, so null does not round-trip as null.
            writer.WriteElementString("mdxoveride", MdxOverride);

            MdxColonDefinitions?.WriteXml(writer, "mdxcolondefs");

            ServerCalculatedMembers.WriteXml(writer);

            writer.WriteElementString("whereclausestyle", ((int)WhereClauseStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("whereclauseuseexisting", BoolToString(WhereClauseUseExisting));
            writer.WriteElementString("writesubselectforselectaxes", BoolToString(WriteSubSelectForSelectAxes));
            writer.WriteElementString("visualtotals", BoolToString(VisualTotals));
            writer.WriteElementString("memberMergingMode", ((int)MemberMergingMode).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("layouttype", ((int)LayoutType).ToString());
            LayoutOptions.WriteXml(writer);

            writer.WriteElementString("custselitemmemmode", ((int)CustomSelectionItemMemberMode).ToString());
            writer.WriteElementString("expandrowmemberset", ((int)Option_ExpandRowMemberSet).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("expandcolumnmemberset", ((int)Option_ExpandColumnMemberSet).ToString(CultureInfo.InvariantCulture));

            ConvertToNullValue.WriteXml(writer, "ConvertToNullValue");
            ConvertToNullOperator.WriteXml(writer, "ConvertToNullOperator");
            Axes.WriteXml(writer);
            // An empty CellProperties is left out entirely; on reading, the absence of the element
            // just leaves the collection as constructed.
            if (CellProperties.Count > 0)
            {
                CellProperties.WriteXml(writer);
            }

            View?.WriteXml(writer, "view");

            ClientCalculatedMembers.WriteXml(writer);
            MicroChartLinkedMembers.WriteXml(writer);
            ExcludedTuples.WriteXml(writer);

            // SubCube is optional: it is written only when set, and ReadXml creates a fresh
            // instance when it meets "subcube".
            this.SubCube?.WriteXml(writer);

            Variables.WriteXml(writer);

            Drillthrough.WriteXml(writer);

            DrillableAttributePaths.WriteXml(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// The reader must be positioned on the "report" start element. For an empty element, the
        /// method steps past it and leaves Connection as it was; otherwise Connection is replaced
        /// by a new instance before any child is read. The loop dispatches on each child's local
        /// name until it reaches the closing "report" tag, which it consumes before returning. Each
        /// case must move the reader on, because the loop itself reads nothing between cases.
        /// </summary>
        public override void ReadXml(System.Xml.XmlReader reader)
        {
            // Any other current node is rejected with a plain Exception before anything is
            // changed.
            if (reader.LocalName != "report") throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            Connection = new Connection();

            reader.Read();

            // Here break and continue act alike: both leave the switch and go round the loop
            // again.
            for (; ; )
            {
                switch (reader.LocalName)
                {
                    // The start tag was already passed by the Read above, so arriving here means
                    // the closing tag has been reached.
                    case "report":
                        reader.Read();
                        return;

                    case "connection":
                        Connection.ReadXml(reader);
                        continue;

                    // These four elements fill Connection directly when connection details appear
                    // as loose children of "report" rather than inside "connection".
                    case "type":
                        Connection.Type = Enum.ParseEnum<ConnectionType>(reader.ReadElementContentAsString());
                        break;

                    case "server":
                        Connection.Server = new StringVariable(reader.ReadElementContentAsString());
                        break;

                    case "database":
                        Connection.Database = new StringVariable(reader.ReadElementContentAsString());
                        break;

                    case "cube":
                        Connection.Cube = new StringVariable(reader.ReadElementContentAsString());
                        break;

                    case "drillmode":
                        DrillMode = (DrillModes)reader.ReadElementContentAsInt();
                        continue;

                    case "serverquerymode":
                        ServerQueryMode = (ServerQueryModes)reader.ReadElementContentAsInt();
                        continue;

                    case "warnoninvalidmembers":
                        WarnOnInvalidMembers = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "includeslicersintuples":
                        IncludeSlicersInTuples = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "usedefmemforemptysels":
                        UseDefaultMemberForEmptySelections = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "useevalforaggs":
                        UseEvalForAggregates = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "usedrillattrpaths":
                        UseDrillableAttributePaths = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "inclsesscalcs":
                        IncludeSessionCalculations = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "mdxoveride":
                        MdxOverride = reader.ReadElementContentAsString();
                        break;

                    case "servercalculatedmembers":
                        ServerCalculatedMembers.ReadXml(reader);
                        break;

                    case "whereclausestyle":
                        WhereClauseStyle = (WhereClauseStyles)reader.ReadElementContentAsInt();
                        break;

                    // A boolean form of the where-clause style, where true maps to WithMembers and
                    // anything else to Sets; if both this and "whereclausestyle" are present,
                    // whichever comes later wins.
                    case "withmembersinwhere":
                        WhereClauseStyle = IsTrue(reader.ReadElementContentAsString()) ? WhereClauseStyles.WithMembers : WhereClauseStyles.Sets;
                        break;

                    case "whereclauseuseexisting":
                        WhereClauseUseExisting = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "writesubselectforselectaxes":
                        WriteSubSelectForSelectAxes = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "visualtotals":
                        VisualTotals = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "memberMergingMode":
                        MemberMergingMode = (MemberMergingModes)reader.ReadElementContentAsInt();
                        break;

                    case "layouttype":
                        LayoutType = (LayoutTypes)reader.ReadElementContentAsInt();
                        break;

                    // Sets one option on the current LayoutOptions; a later "reportlayoutoptions"
                    // element replaces the whole LayoutOptions object with a new one.
                    case "convertrowpropstocols":
                        LayoutOptions.ConvertRowMemberPropertiesToColumns = IsTrue(reader.ReadElementContentAsString());
                        break;

                    case "reportlayoutoptions":
                        LayoutOptions = new ReportLayoutOptions();
                        LayoutOptions.ReadXml(reader);
                        break;

                    case "custselitemmemmode":
                        CustomSelectionItemMemberMode = (CustomSelectionItem.MemberModes)reader.ReadElementContentAsInt();
                        break;

                    case "expandrowmemberset":
                        Option_ExpandRowMemberSet = (Options.ExpandSet)reader.ReadElementContentAsInt();
                        break;

                    case "expandcolumnmemberset":
                        Option_ExpandColumnMemberSet = (Options.ExpandSet)reader.ReadElementContentAsInt();
                        break;

                    case "axes":
                        Axes.ReadXml(reader);
                        break;

                    case "connectionproperties":
                        // Skip the connection properties
                        reader.Skip();
                        break;

                    case "cellproperties":
                        CellProperties.ReadXml(reader);
                        break;

                    case "clientcalcmembers":
                        ClientCalculatedMembers.ReadXml(reader);
                        break;

                    case "microchartmemberlinks":
                        MicroChartLinkedMembers.ReadXml(reader);
                        break;

                    case "excludedtuples":
                        ExcludedTuples.ReadXml(reader);
                        break;

                    case "subcube":
                        SubCube = new SubCube();
                        SubCube.ReadXml(reader);
                        break;

                    case "dbvariables":
                        Variables.ReadXml(reader);
                        break;

                    case "drillthroughresultsetdefinition":
                        Drillthrough.ReadXml(reader);
                        break;

                    case "drilableAttributePaths":
                        DrillableAttributePaths.ReadXml(reader);
                        break;

                    // Anything unrecognised goes to ReadUnknownElement; when that yields a
                    // variable, its Name picks the setting, matching the names WriteXml uses for
                    // ConvertToNullValue, ConvertToNullOperator, MdxColonDefinitions, View and
                    // DefaultMemberType. Variables with other names, and results that are not
                    // variables, are dropped.
                    default:
                        var prop = ReadUnknownElement(reader) as IVariable;
                        if (prop != null)
                        {
                            switch (prop.Name)
                            {
                                case "ConvertToNullValue":
                                    ConvertToNullValue = prop as IVariable<double>;
                                    break;
                                case "ConvertToNullOperator":
                                    ConvertToNullOperator = prop as IVariable<ComparisonOperators>;
                                    break;
                                case "mdxcolondefs":
                                    MdxColonDefinitions = prop as IVariable<string[]>;
                                    break;
                                case "view":
                                    View = prop as IVariable<string>;
                                    break;
                                case "defmemtype":
                                    DefaultMemberType = prop as IVariable<string>;
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Walks the axes in order, checking each axis's own member sets before the sets of its
        /// hierarchies, and the first hit wins. On success dimension is null when the match was on
        /// an axis-level set, so callers cannot assume a hierarchy was found.
        /// </summary>
        public bool TryFindSet(string uniqueName, out Axis axis, out Dimension dimension)
        {
            foreach (var ax in Axes)
            {
                if (TryFindSet(uniqueName, ax.MemberSets))
                {
                    axis = ax;
                    dimension = null;
                    return true;
                }

                foreach (var h in ax.Dimensions)
                {
                    if (TryFindSet(uniqueName, h.MemberSets))
                    {
                        axis = ax;
                        dimension = h;
                        return true;
                    }
                }
            }

            axis = null;
            dimension = null;
            return false;
        }

        /// <summary>
        /// True when any selection in any of the sets has an Item whose UniqueName equals
        /// uniqueName with ordinal comparison; an empty collection gives false.
        /// </summary>
        private static bool TryFindSet(string uniqueName, MemberSetCollection sets)
        {
            return sets
                .SelectMany(set => set.MemberSelections, (set, sel) => new { set, sel })
                .Where(a => a.sel.Item.UniqueName == uniqueName)
                .Select(a => a.sel)
                .Any();
        }

        /// <summary>
        /// Search for a hierarchy whose unique name matches the one provided
        /// </summary>
        public bool TryFindDimension(string UniqueName, out Dimension hierarchy)
        {
            // A null result from the Dimensions indexer is taken as "not on this axis"; the
            // hierarchy from the first axis that has the name is returned.
            foreach (var axis in Axes)
            {
                hierarchy = axis.Dimensions[UniqueName];
                if (hierarchy != null)
                    return true;
            }
            hierarchy = null;
            return false;
        }

        /// <summary>
        /// Search for a hierarchy with a predicate provided
        /// </summary>
        public bool TryFindDimension(Predicate<Dimension> predicate, out Dimension hierarchy)
        {
            // The predicate is tried axis by axis, so among several matching hierarchies the one
            // on the earliest axis wins.
            foreach (var axis in Axes)
            {
                hierarchy = axis.Dimensions.Find(predicate);
                if (hierarchy != null)
                    return true;
            }
            hierarchy = null;
            return false;
        }

        /// <summary>
        /// Returns true if the report contains a hierarchy with the unique name specified
        /// </summary>
        public bool HasDimension(string UniqueName)
        {
            Dimension hierarchy;
            return TryFindDimension(UniqueName, out hierarchy);
        }

        /// <summary>
        /// Returns the Hierarchy with the specified unique name
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"> If UniqueName does not exist </exception>
        public Dimension FindDimension(string UniqueName)
        {
            Dimension hierarchy;
            if (TryFindDimension(UniqueName, out hierarchy))
                return hierarchy;
            throw new ArgumentOutOfRangeException(nameof(UniqueName), UniqueName, "Hierarchy not found.");
        }

        /// <summary>
        /// Returns the Hierarchy that matches the specified predicate
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"> If no hierarchy matches </exception>
        public Dimension FindDimension(Predicate<Dimension> predicate)
        {
            Dimension hierarchy;
            if (TryFindDimension(predicate, out hierarchy))
                return hierarchy;
            throw new ArgumentOutOfRangeException("predicate", "Hierarchy not found.");
        }

        /// <summary>
        /// Returns an enum indicating which axis the defined Hierarchy is found on, otherwise throws an
        /// ArgumentOutOfRangeException if the hierarchy is not found
        /// </summary>
        /// <param name="UniqueName">Unique name used to specify hierarchy</param>
        /// <returns>An enumerator indicating which axis the hierarchy belongs to</returns>
        /// <exception cref="ArgumentOutOfRangeException">If the hierarchy is not found</exception>
        public Axes WhichAxis(string UniqueName)
        {
            // Performs the same lookup as TryFindDimension, returning the ID of the first axis
            // that holds the name, but throws instead of reporting false.
            foreach (var axis in Axes)
            {
                if (axis.Dimensions[UniqueName] != null)
                {
                    return axis.ID;
                }
            }

            throw new ArgumentOutOfRangeException(nameof(UniqueName), UniqueName, "Hierarchy not found.");
        }

        /// <summary>
        /// Drill state is cleared at both levels: on each axis itself and on every hierarchy of
        /// that axis.
        /// </summary>
        public void ClearDrills()
        {
            foreach (var axis in Axes)
            {
                axis.ClearDrills();

                foreach (var hierarchy in axis.Dimensions)
                {
                    hierarchy.ClearDrills();
                }
            }
        }

        public bool RetainServerResource { get; set; }

        public string ServerResourceID { get; set; }

        /// <summary>
        /// Finds ALL member selections that satisfy the predicate passed.
        /// </summary>
        /// <param name="predictae">Predicate used to define a set of elements of the collection.</param>
        /// <returns>The enumeration of all member selections that apply based on the predicate.</returns>
        /// <remarks>
        /// The returned sequence includes filter axes.
        /// </remarks>
        public IEnumerable<TalmeVio.Data.ReportDefinition.MemberSelection> FindMemberSelections(Predicate<TalmeVio.Data.ReportDefinition.MemberSelection> predictae)
        {
            // Only axes listed in Axis.ReportAxes are searched, and only member sets belonging to
            // hierarchies, not the axis-level MemberSets that TryFindSet also checks. The query is
            // lazy, so the predicate runs as the caller enumerates and sees the axes as they are
            // at that moment.
            return Axis.ReportAxes.SelectMany(ax => Axes[ax].Dimensions)
                .SelectMany(dim => dim.MemberSets, (a, set) => new { a, set })
                .SelectMany(a => a.set.MemberSelections, (a, sel) => new { a, sel })
                .Where(a => predictae(a.sel)).Select(a => a.sel);
        }
    }
}
