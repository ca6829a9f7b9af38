/*
 * Classifies reserved worksheet names, exposes the workbook-wide settings, collections and
 * cube-comment lookups, and reads legacy XML for user slices, member groupings and custom MDX
 * charts into the report model. The XML readers each take an XmlReader placed on their start
 * element and leave it just past that element's end tag, so the caller can keep reading siblings.
 * Work that needs other parts of the workbook (cell formats, calculated members, metadata lookups,
 * dimension matching) is handed to AddFixup as a closure rather than run while the reader moves.
 * ConvertSqlConnections compares VersionSavedBy against version 8 and 9 to decide which connection
 * and table-query repairs a loaded file still needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Serilog;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Relational;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.ReportDefinition.CustomMembers;
using TalmeVio.Data.ReportDefinition.Drillthrough;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Model.CubeComments;
using TalmeVio.Model.FlexReporting;
using TalmeVio.Model.SqlArea;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    public abstract partial class Workbook : SerialisableObject, IDisposable, TalmeVio.Extensions.IWorkbook
    {
        /// <summary>
        /// Names rejected by the workbook; lookups ignore case under the invariant culture, so
        /// "EXP." and "Exp." both match the single entry the static constructor adds.
        /// </summary>
        public static HashSet<string> IllegalNames { get; private set; }

        static Workbook()
        {
            IllegalNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            IllegalNames.Add("exp.");
        }

        /// <summary>
        /// Reads sheet.Name, so a null sheet throws a NullReferenceException before any comparison
        /// is made.
        /// </summary>
        public static bool IsFormatSheet(Worksheet sheet)
        {
            return IsFormatSheet(sheet.Name);
        }

        public static bool IsFormatSheet(string sheetName)
        {
            // Ordinal, case-insensitive match against either the XL3 or the Dorrilia spelling; a
            // null name returns false, because string.Equals with one null argument is false.
            return string.Equals(sheetName, XL3FormatSheetName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sheetName, DorriliaFormatSheetName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsBusinessRuleSheet(Worksheet sheet)
        {
            return IsBusinessRuleSheet(sheet.Name);
        }

        public static bool IsBusinessRuleSheet(string sheetName)
        {
            // Same two-spelling, ordinal, case-insensitive test as IsFormatSheet, applied to the
            // business rule sheet names.
            return string.Equals(sheetName, XL3BusinessRuleSheetName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sheetName, DorriliaBusinessRuleSheetName, StringComparison.OrdinalIgnoreCase);
        }

        public Worksheet GetFormatSheet()
        {
            // The Dorrilia sheet is preferred when both exist. The lookup falls back to the XL3
            // name, and the result is null when neither sheet exists.
            return Worksheets[DorriliaFormatSheetName, StringComparison.OrdinalIgnoreCase] ?? Worksheets[XL3FormatSheetName, StringComparison.OrdinalIgnoreCase];
        }

        public Worksheet GetBusinessRuleSheet()
        {
            // Same order as GetFormatSheet: the Dorrilia name first, then the XL3 name, and null
            // when neither sheet exists.
            return Worksheets[DorriliaBusinessRuleSheetName, StringComparison.OrdinalIgnoreCase] ?? Worksheets[XL3BusinessRuleSheetName, StringComparison.OrdinalIgnoreCase];
        }

#pragma warning disable CA2225 // Operator overloads have named alternates
        /// <summary>
        /// An iterator, so each enumeration yields the same seven names afresh and in this fixed
        /// order; nothing is cached or stored.
        /// </summary>
        public static IEnumerable<string> HiddenWorksheetNames
        {
            get
            {
                yield return TalmeVioXMLSheet;
                yield return TalmeVioXMLSheetV5;
                yield return TalmeVioXMLSheetV5Renamed;
                yield return TalmeVioTrendlineCalcSheet;
                yield return TalmeVioWorkAreaSheet;
                yield return SlicerOutputSheetName;
                yield return TalmeVioPicklistSheet;
            }
        }

        /// <summary>
        /// Yields the four reserved sheet names that stay visible: the format and business rule
        /// sheets, in both spellings.
        /// </summary>
        public static IEnumerable<string> TalmeVioVisibleWorksheetNames
        {
            get
            {
                yield return XL3FormatSheetName;
                yield return DorriliaFormatSheetName;
                yield return XL3BusinessRuleSheetName;
                yield return DorriliaBusinessRuleSheetName;
            }
        }

        public static IEnumerable<string> TalmeVioWorksheetNames
        {
            get
            {
                // Hidden names come first, then the visible ones; the eleven names are
                // concatenated lazily and no duplicates are removed.
                return HiddenWorksheetNames.Concat(TalmeVioVisibleWorksheetNames);
            }
        }
#pragma warning restore CA2225 // Operator overloads have named alternates

        /// <summary>
        /// The id of the 4.0 session this report was created by.
        /// </summary>
        public string SessionID { get; private set; }
        /// <summary>
        /// The version of the application that created the report.
        /// </summary>
        public System.Version VersionCreatedBy { get; private set; }
        /// <summary>
        /// The version of the application that last saved the report.
        /// </summary>
        public System.Version VersionSavedBy { get; private set; }

        /// <summary>
        /// The version of the application at time of publish (if this is a published report)
        /// </summary>
        public System.Version VersionPublishedBy { get; set; }

        /// <summary>
        /// The default drillthrough type for this report.
        /// </summary>
        public DrillThroughTypes DefaultDrillthroughType { get; set; }

        /// <summary>
        /// Returns the backing dictionary itself, not a copy, so any change a caller makes to it
        /// changes the workbook's custom properties.
        /// </summary>
        public Dictionary<string, string> CustomProperties => _customProperties;

        public FlexPathCollection FlexPaths { get; private set; }

        public ExternalSource.ExternalSourceCollection ExternalSources { get; private set; }

        public SqlAreaCollection SQLAreas { get; private set; }

        /// <summary>
        /// Dimension slicers available to all worksheets in this report.
        /// </summary>
        public WorkbookDimensionSlicerCollection DimensionSlicers { get; protected set; }

        public WorkbookAspect ActiveAspect { get; set; }

        public WorkbookAspect AspectForDefault { get; set; }

        public WorkbookAspectCollection WorkbookAspects { get; private set; }

        public WorkbookAspectCollection UserAspects { get; private set; }

        public RuleManager BusinessRuleManager { get; private set; }

        public bool AllowUserAspects { get; set; }

        public TalmeVio.Model.Analysis.AnalysisSettingsCollection AnalysisSettingsCollection { get; private set; }

        public bool DependenciesFullManual
        {
            get
            {
                // True only when the workbook tree is manual and every user worksheet's required
                // objects are manual too; with no user worksheets, All returns true, so the tree
                // flag alone decides. A mix of manual and automatic sheets makes both this and
                // DependenciesFullAutomatic false.
                if (DependencyTree.IsManual)
                {
                    return Worksheets.UserWorksheets.All(ws => ws.RequiredObjects.IsManual);
                }

                return false;
            }
        }

        public bool DependenciesFullAutomatic
        {
            get
            {
                // Mirror of DependenciesFullManual: the tree must be automatic and no user
                // worksheet may be manual.
                if (!DependencyTree.IsManual)
                {
                    return Worksheets.UserWorksheets.All(ws => !ws.RequiredObjects.IsManual);
                }

                return false;
            }
        }

        public DependentItemCollection DependencyTree { get; private set; }

        /// <summary>
        /// A Per workbook setting that controls PDF creation speed.
        /// 
        /// If true PDF creation will be pretty quick, but sheets may not be in order.
        /// If false PDF creation will be in sheet order but can take longer to create
        /// </summary>
        public bool FastPdf { get; set; }

        /// <summary>
        /// A Per workbook setting that controls whether the report should also contain the styles to allow it to be sent to the local grid
        /// </summary>
        public bool UseEmbeddedStyles { get; set; }

        public bool IsComplexSendTo { get; set; }

        /// <summary>
        /// Whether this is a multisheet template.
        /// </summary>
        public bool IsMultisheetTemplate { get; set; }

#pragma warning disable CA1819 // Properties should not return arrays
        public string CommentsKey { get; set; }
#pragma warning restore CA1819 // Properties should not return arrays

        public bool UseCommentsKey { get; set; }

        public string CommentsKeyToUse
        {
            get
            {
                // While UseCommentsKey is false the key is hidden and null is returned, even if
                // CommentsKey holds a value; when it is true, CommentsKey is returned as is, which
                // may itself be null.
                if (!UseCommentsKey)
                {
                    return null;
                }

                return CommentsKey;
            }
        }

        public string PublishedPath { get; set; }

        public string CommentsWebServer { get; set; }

        public string ReportPath { get; set; }

        public bool IsSharepoint { get; set; }

        public string Tenant { get; set; }

        public bool IsLordanorHosted { get; set; }

        public bool RemoveInvalidReportObjectsOnOpen { get; set; }

        /// <summary>
        /// This range indicates which sheet and cell range should be used by the service for image generation.
        /// </summary>
        public Range SchedulingImageRange { get; set; }

        public Model.Scheduling.SchedulingRenderRangeCollection SchedulingRenderRanges { get; private set; }

        #region Sql Cube Comments

        /// <summary>
        /// Implemented by the concrete workbook type; the public overloads below only choose the
        /// flag values they pass to it.
        /// </summary>
        protected abstract CubeCommentCollection GetCubeComments(string key, CubeCommentMemberCollection members, bool inclDesc, bool merge);

        public CubeCommentCollection GetCubeComments(CubeCommentMemberCollection members)
        {
            bool inclDesc = false;
            bool merge = true;

            // Comment lookup with descriptions left out and merging on, keyed by CommentsKeyToUse,
            // so the key passed is null whenever UseCommentsKey is off.
            return GetCubeComments(CommentsKeyToUse, members, inclDesc, merge);
        }

        public CubeCommentCollection GetLastCubeCommentsByKey(List<string> keys)
        {
            // Unmerged, exact-match lookup. Every comment it returns is kept and copied into a new
            // collection ordered by Created, newest first, so a caller wanting only the latest
            // takes the first entry.
            CubeCommentCollection comments = GetCubeCommentsByKey(keys, false, true);

            CubeCommentCollection sorted = new CubeCommentCollection();
            sorted
                .AddRange(comments
                .OrderByDescending(c => c.Created));

            return sorted;
        }

        protected abstract CubeCommentCollection GetCubeCommentsByKey(List<string> keys, bool merge, bool exactMatch);

        public CubeCommentCollection GetCubeCommentsByKey(List<string> keys)
        {
            // Same key lookup as above but with merging on and exact matching on, and no
            // reordering of the result.
            return GetCubeCommentsByKey(keys, true, true);
        }

        #endregion

        /// <summary>
        /// Initialise Order properties on all slicers.
        /// </summary>
        public void InitialiseObjectOrders()
        {
            // Renumbers every slicer in the report, workbook-level and sheet-level together, as
            // one sequence.
            InitialiseObjectOrders(AllDimensionSlicers);
        }

        /// <summary>
        /// Initialise the Order properties on a set of objects to match their current sort order.
        /// </summary>
        private void InitialiseObjectOrders<T>(IEnumerable<T> objects) where T : IOrderable
        {
            // OrderBy is stable, so slicers with equal Order keep their enumeration order. ToArray
            // fixes that order before any Order value is rewritten. Example: orders 5, 2 and 9
            // become 1, 0 and 2, and orders 3 and 3 become 0 and 1 in their original sequence.
            T[] objectsArray = objects.OrderBy(s => s.Order).ToArray();

            for (int i = 0; i < objectsArray.Length; i++)
            {
                objectsArray[i].Order = i;
            }
        }

        /// <summary>
        /// All dimension slicers in the report, both on worksheets and at workbook level.
        /// </summary>
        public IEnumerable<DimensionSlicer> AllDimensionSlicers
        {
            get
            {
                // Union drops duplicates by default equality, so a slicer reachable both from the
                // workbook collection and from a sheet appears once; workbook-level slicers come
                // first, then each sheet's slicers in worksheet order.
                return DimensionSlicers
                    .Select(bookslicer => bookslicer.Slicer)
                    .Union(Worksheets.SelectMany(sheet => sheet.AllDimensionSlicers, (sheet, slicer) => slicer));
            }
        }

        /// <summary>
        /// All multisheet dimension slicers in the report.
        /// </summary>
        public IEnumerable<DimensionSlicer> MultisheetDimensionSlicers
        {
            get
            {
                // Filters the combined set above, so a multisheet slicer held both at workbook and
                // sheet level is still counted once.
                return AllDimensionSlicers.Where(slicer => slicer.AvailableForMultisheet);
            }
        }

        #region Xml Reader Hackery
        private void ReadUserSlice(Grid grd, XmlReader reader)
        {
            // Fails fast when the reader is not on a userslice element; the loop below relies on
            // seeing the matching userslice end tag to stop.
            if (reader.LocalName != "userslice")
            {
                throw new System.Exception("Unexpected Node");
            }
            
            // An empty userslice carries no data; stepping past it keeps the caller's reader
            // position consistent with the non-empty case.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            bool more = true;

            //v4 data
            string v4Type = null;
            string v4Style = null;
            string v4Guid = null;
            int v4HighlightType = 0;
            string v4Title = null;
            string v4FormatString = null;
            string v4Formula = null;
            bool v4InsertBefore = false;
            var v4Pins = new List<string>();

            while (more)
            {
                switch (reader.LocalName)
                {
                    // LocalName is also "userslice" on the end tag, so this case closes the
                    // element, moves past it and ends the loop.
                    case "userslice":
                        reader.Read();
                        more = false;
                        break;
                    case "slicetype":
                        v4Type = reader.ReadElementContentAsString();
                        break;
                    case "style":
                        v4Style = reader.ReadElementContentAsString();
                        break;
                    case "guid":
                        v4Guid = reader.ReadElementContentAsString();
                        break;
                    case "highlighttype":
                        // Convert.ToInt32 throws on non-numeric text, which aborts the whole read.
                        v4HighlightType = Convert.ToInt32(reader.ReadElementContentAsString());
                        break;
                    case "title":
                        v4Title = reader.ReadElementContentAsString();
                        break;
                    case "formatstring":
                        v4FormatString = reader.ReadElementContentAsString();
                        break;
                    case "formula":
                        v4Formula = reader.ReadElementContentAsString();
                        break;
                    case "orientation":
                        var s = reader.ReadElementContentAsString();
                        // Only "0" and "after" mean insert after; any other value, including "1"
                        // or "before", sets InsertBefore to true.
                        v4InsertBefore = !(s == "0" || s == "after");
                        break;
                    case "subtotalfunc":
                        reader.ReadElementContentAsString();
                        break;
                    case "subtotalroworcol":
                        var roworcol = reader.ReadElementContentAsString();
                        break;
                    case "dimension":
                        reader.ReadElementContentAsString();
                        break;
                    case "pinnedslice":
                        // Each child of a non-empty pinnedslice is read as text into the pin list
                        // until the pinnedslice end tag is reached; an empty pinnedslice adds no
                        // pins.
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();//Go into

                            while (reader.LocalName != "pinnedslice")
                            {
                                v4Pins.Add(reader.ReadElementContentAsString());
                            }
                        }
                        reader.Read();//Come out of element
                        break;
                    default:
                        // Unknown elements are skipped whole, children included, so newer or
                        // unused data does not stop the loop.
                        reader.Skip();
                        break;
                }
            }

            bool v5shouldaddformat = false;

            // Without a slicetype nothing is created, even if other fields were read.
            if (v4Type == null)
            {
                return;
            }
            // The match ignores case; slice types other than highlight and gridcolrow are read and
            // then dropped.
            switch (v4Type.ToLower())
            {
                case "highlight":
                    // A null caption makes AddSliceHighlight look up a caption and hierarchy for
                    // each pin instead of targeting a calculated member.
                    AddSliceHighlight(grd, v4HighlightType, v4Style, v4FormatString, v4Pins, null);
                    break;
                case "gridcolrow":
                    //THIS IS THE CALCULATED MEMBER CASE
                    var calcMem = new ClientCalculatedMember()
                    {
                        UniqueName = v4Guid,
                        Caption = v4Title ?? "[Title Here]",
                        Formula = v4Formula,
                        InsertBefore = v4InsertBefore
                    };

                    // The pins become the calculated member's linked members, the same list that
                    // the highlight below also receives.
                    calcMem.LinkedMembers.AddRange(v4Pins);

                    v5shouldaddformat = true;
                    // The member is added to the report only when the fixup runs, not while the
                    // XML is still being read.
                    AddFixup(() => grd.Report.ClientCalculatedMembers.Add(calcMem));
                    break;
            }
            // A style for the calculated member is added only when it has both a guid and a style.
            // If the title was missing, the null v4Title sends AddSliceHighlight down the
            // pin-lookup path; the "[Title Here]" default applies only to the member's caption.
            if (v5shouldaddformat && !string.IsNullOrEmpty(v4Guid) && !string.IsNullOrEmpty(v4Style))
            {
                //Add the highlightstyle for the calc mem...
                AddSliceHighlight(grd, v4HighlightType, v4Style, v4FormatString, v4Pins, v4Title);
            }
        }

        /// <summary>
        /// Deal with the style bit
        /// </summary>
        private void AddSliceHighlight(Grid grd, int HighlightType, string Style, string FormatString, List<string> pins, string Caption)
        {
            // All work is deferred. When the fixup runs, it does nothing if there are no V5 cell
            // formats or no format with this style name.
            AddFixup(() =>
            {
                if (V5CellFormats == null)
                    return;

                var fmt = V5CellFormats[Style]; //Grab this by name
                if (fmt == null)
                    return;

                GridHighlightDecoder GridHighlightOptions = new GridHighlightDecoder(HighlightType);
                if (!string.IsNullOrEmpty(FormatString))
                {
                    // A format string only fills an empty NumberFormat; an existing number format
                    // wins. fmt is the shared named format, so this change reaches every user of
                    // that style.
                    if (string.IsNullOrEmpty(fmt.NumberFormat))
                    {
                        fmt.NumberFormat = FormatString;
                    }
                }

                // The decoder built from the highlight type decides whether the format applies to
                // member headers, to data cells, to both or to neither; a side that is not chosen
                // gets null.
                CellFormat rowOrColFormat = GridHighlightOptions.IsHighlightMember ? fmt : null;
                CellFormat dataFormat = GridHighlightOptions.IsHighlightData ? fmt : null;

                // Select is lazy: the hierarchy lookups run only when ToList is called below, and
                // never in the calculated-member case, where the sequence is replaced before it is
                // used.
                var uniquenames = pins.Select(pin => DataEngine.GetMemberProp(grd.Report.Connection, pin, "HIERARCHY_UNIQUE_NAME"));

                List<string> captions;
                if (Caption != null)
                {
                    // For a calculated member, the highlight targets the fixed name
                    // "TalmeVioCalculation" with its title as the single caption.
                    uniquenames = new string[] { "TalmeVioCalculation" };
                    captions = new List<string> { Caption };
                }
                else
                {
                    // A metadata failure while fetching captions leaves captions null, and then no
                    // highlight is added at all.
                    try
                    {
                        captions = pins.Select(pin => DataEngine.GetMemberProp(grd.Report.Connection, pin, "MEMBER_CAPTION")).ToList();
                    }
                    catch (TalmeVio.Data.Access.MetadataException)
                    {
                        captions = null;
                    }
                }

                if (captions != null)
                {
                    // Unique names and captions are passed as parallel lists, one entry per pin,
                    // or a single entry for a calculated member.
                    GridFormats.AddSliceHighlight(grd.Name, uniquenames.ToList(), captions, rowOrColFormat, dataFormat);
                }
            });
        }

        /// <summary>
        /// Collects the member groupings under a members element. Included selections go straight
        /// onto the dimension; excluded ones are gathered into a new member set.
        /// </summary>
        private void ReadMembersXml(XmlReader reader, TalmeVio.Data.ReportDefinition.Dimension parentdim)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            List<MemberSelection> inc = new List<MemberSelection>();
            List<MemberSelection> exc = new List<MemberSelection>();

            reader.Read();
            while (true)
            {
                // Matching is on Name, which includes any prefix; the members end tag is the only
                // way out of the loop.
                switch (reader.Name)
                {
                    case "members":
                        reader.Read(); //and me
                        parentdim.MemberSelections.AddRange(inc);
                        if (exc.Count > 0)
                        {
                            var set = new MemberSet(); //where all the excluded members go
                            set.MemberSelections.AddRange(exc);

                            // Relies on the dimension already holding a first member set, which is
                            // switched to Exclude so the added set takes members away from it.
                            parentdim.MemberSets[0].CombinationMode = SetFunctionCombinationModes.Exclude;

                            parentdim.MemberSets.Add(set);
                        }
                        return;
                    case "member":
                        ReadMemberXml(reader, inc, exc, parentdim);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        private void ReadMemberXml(XmlReader reader, List<MemberSelection> includedselections, List<MemberSelection> excludedselections, TalmeVio.Data.ReportDefinition.Dimension parentdim)
        {
            // An empty member element has no unique name or groupings and adds nothing.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            string un = null;
            reader.Read();

            while (true)
            {
                switch (reader.Name)
                {
                    case "member":
                        reader.Read();//go beyond
                        return;
                    case "uniquename":
                        // The unique name must come before groupings in the document; groupings
                        // read first see un as null.
                        un = reader.ReadElementContentAsString();
                        break;
                    case "groupings":
                        ReadGroupingsXml(reader, un, includedselections, excludedselections, parentdim);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        private void ReadGroupingsXml(XmlReader reader, string un, List<MemberSelection> includedselections, List<MemberSelection> excludedselections, TalmeVio.Data.ReportDefinition.Dimension parentdim)
        {
            // An empty groupings element yields no selection for this member.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            //we want to either get a null selection or a set for this specific unique name
            reader.Read();
            while (true)
            {
                switch (reader.Name)
                {
                    case "groupings":
                        reader.Read(); //come out of element
                        return;  //and if we didn't find multiselect filter
                    case "grouping":
                        // Each grouping receives the same unique name, so one member can produce
                        // several selections, for example one included and one excluded.
                        ReadGroupingXml(reader, un, includedselections, excludedselections, parentdim);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        private void ReadGroupingXml(XmlReader reader, string un, List<MemberSelection> includedselections, List<MemberSelection> excludedselections, TalmeVio.Data.ReportDefinition.Dimension parentdim)
        {
            // Captured before the attributes are walked, because once the reader moves onto an
            // attribute it no longer reports the element as empty.
            bool isEmpty = reader.IsEmptyElement;
            string descAt = null;
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "formatstring")
                {
                    var s = reader.Value;
                    // The closure captures the descAt variable, not its current value. It is
                    // assigned only later from membermarker, and the closure sees whatever descAt
                    // holds when the fixup runs.
                    AddFixup(() =>
                    {
                        // Finds the first non-level selection in the dimension's combined
                        // selections whose item has this grouping's unique name; if none exists,
                        // the format is dropped.
                        var m = parentdim.CombinedMemberSelections.Find(selection => !(selection.Item is Level) && selection.Item?.UniqueName == un);
                        if (m == null)
                            return;
                        // When a Level-type selection carries a member marker, the format is
                        // attached to the dimension's first Level item, once without the custom
                        // format and once with it. Otherwise it is attached to the matching
                        // selection itself.
                        if (m.SelectionType == MemberSelectionType.Level && !string.IsNullOrEmpty(descAt))
                        {
                            var parentMember = parentdim.CombinedMemberSelections.Find(selection => selection.Item is Level);
                            if (parentMember != null)
                            {
                                parentMember.InheritedFormats.Add(new MemberSelection(m)
                                {
                                    PropertiesAt = descAt
                                });
                                parentMember.InheritedFormats.Add(new MemberSelection(m) //For the specific mems of level at the description level. designer can't see this but....error otherwise
                                {
                                    PropertiesAt = descAt,
                                    CustomFormat = s
                                });
                            }
                        }
                        else //normal member
                        {
                            m.InheritedFormats.Add(new MemberSelection(m)
                            {
                                PropertiesAt = descAt,
                                CustomFormat = s
                            });
                        }
                    });
                }
            }
            if (isEmpty)
            {
                reader.Read();
                return;
            }
            // int.MinValue marks "no type element seen"; in that case the closing grouping tag
            // produces no selection at all.
            int type = int.MinValue;
            bool isexcluded = false;

            MicroChartMember custommdx = null;

            reader.Read();

            while (true)
            {
                switch (reader.Name)
                {
                    case "type":
                        type = reader.ReadElementContentAsInt();
                        break;
                    case "membermarker":
                        descAt = reader.ReadElementContentAsString();
                        break;
                    case "custommdx":
                        // ReadCustomMdx consumes the whole custommdx element and leaves the reader
                        // on the next sibling.
                        custommdx = ReadCustomMdx(reader);
                        break;
                    case "exclude":
                        isexcluded = IsTrue(reader.ReadElementContentAsString());
                        break;
                    // The grouping end tag is where the selection is built from everything read
                    // above; the reader then moves past it and the method returns.
                    case "grouping":
                        if (type != int.MinValue)
                        {
                            MemberSelection ms;
                            if (custommdx == null)
                            {
                                // Type 9 builds a Level item. Type 7 also maps to the Level
                                // selection type but keeps a Member item, and an unmapped type
                                // throws NotImplementedException.
                                var sel = ConvertGroupingToMemberSelection(type, out var isLevel);
                                if (isLevel)
                                {
                                    ms = new MemberSelection
                                    (
                                        new Level
                                        {
                                            UniqueName = un
                                        }
                                    );
                                }
                                else
                                {
                                    ms = new MemberSelection
                                    (
                                        new Member
                                        {
                                            UniqueName = un
                                        },
                                        sel,
                                        0
                                    );
                                    // A placeholder member that has a marker borrows formatting
                                    // from an existing selection whose unique name equals un, or
                                    // equals the marker with "TalmeVioCalcMember" removed. For
                                    // example, the marker "[X]TalmeVioCalcMember" matches an item
                                    // named "[X]".
                                    if (sel == MemberSelectionType.PlaceholderMember && !string.IsNullOrEmpty(descAt))
                                    {
                                        AddFixup(() =>
                                        {
                                            // Find a matching selection
                                            MemberSelection existingSel = parentdim.CombinedMemberSelections
#pragma warning disable CA1310 // Specify StringComparison for correctness
                                                .FirstOrDefault(m => m.Item?.UniqueName == un || m.Item?.UniqueName == descAt.Replace("TalmeVioCalcMember", ""));
#pragma warning restore CA1310 // Specify StringComparison for correctness

                                            if (existingSel == null) { return; }

                                            // Add inherited formatting
                                            existingSel.InheritedFormats.Add(new MemberSelection(ms)
                                            {
                                                PropertiesAt = descAt
                                            });
                                        });
                                    }
                                }
                            }
                            else
                            {

                                // A custom MDX grouping keeps no unique name; its selection wraps
                                // the chart member, and the dimension is resolved later.
                                ms = new MemberSelection
                                (
                                    custommdx
                                );
                                AddFixup(() =>
                                {
                                    //we need to know the descendant's dimension
                                    string dim = custommdx.Parts.First().Aggregate.Measures.First();
                                    var d = DataEngine.GetDimensions(parentdim.Closest<Report>().Connection)
                                        .FirstOrDefault(h => dim.StartsWith(h["DIMENSION_UNIQUE_NAME"] + ".", StringComparison.OrdinalIgnoreCase));
                                    if (d != null)
                                    {
                                        custommdx.Dimension = d["DIMENSION_UNIQUE_NAME"].ToString();
                                    }
                                });
                            }
                            // The exclude flag only decides which list receives the selection;
                            // ReadMembersXml later turns the excluded list into its own member
                            // set.
                            if (isexcluded)
                            {
                                excludedselections.Add(ms);
                            }
                            else
                            {
                                includedselections.Add(ms);
                            }
                        }
                        reader.Read();
                        return;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
        private MicroChartMember ReadCustomMdx(XmlReader reader)
        {
            MicroChartMember mcmem = new MicroChartMember();
            // Checked after the member is created; the exception means the caller positioned the
            // reader on some other element.
            if (reader.LocalName != "custommdx")
            {
                throw new System.Exception("Unexpected Node");
            }

            // Read before the attribute walk, for the same reason as in ReadGroupingXml.
            var isemptynode = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "name":
                        mcmem.Caption = reader.Value;
                        break;
                    case "charttype":
                        // A non-numeric charttype throws, since Convert.ToInt32 parses the
                        // attribute text.
                        mcmem.ChartType = Convert.ToInt32(reader.Value);
                        break;
                    default:
                        break;
                }
            }

            if (isemptynode)
            {
                reader.Read();
                return mcmem;
            }
            reader.Read();

            while (true)
            {
                // The custommdx end tag ends the loop; chartparameters is read by the parameter
                // collection, and every other element becomes one chart part.
                switch (reader.LocalName)
                {
                    case "custommdx":
                        reader.Read();
                        return mcmem;
                    case "chartparameters":
                        mcmem.Parameters.ReadXml(reader, "chartparameters", "param");
                        break;
                    default:
                        // The element's own name becomes the part name, so each distinct child
                        // element tag names one part.
                        string totalname = reader.LocalName.ToString(), generate = null, periods = null, datelevel = null, datedimension = null, member = null;
                        string expr = null;
                        while (reader.MoveToNextAttribute())
                        {
                            switch (reader.LocalName)
                            {
                                case "generate":
                                    generate = reader.Value;
                                    break;
                                case "periods":
                                    periods = reader.Value;
                                    break;
                                case "datelevel":
                                    datelevel = reader.Value;
                                    break;
                                case "datedimension":
                                    datedimension = reader.Value;
                                    break;
                                case "member":
                                    member = reader.Value;
                                    break;
                                case "expression":
                                    expr = reader.Value;
                                    break;
                                default:
                                    break;
                            }
                        }

                        MicroChartMemberPart mpart = new MicroChartMemberPart();
                        mpart.Name = totalname;
                        var ag = new Aggregate();
                        // Only the expression attribute feeds the part; its measures are extracted
                        // from the expression when the fixup runs.
                        ag.ValueExpression = expr;
                        AddFixup(() =>
                        {
                            ag.Measures = ag.ValueExpression.GetMdxMembers();
                        });
                        mpart.Aggregate = ag;
                        mcmem.Parts.Add(mpart);
                        // Moves past the part element and its contents before the next iteration.
                        reader.Skip();
                        break;
                }
            }
        }

        private static MemberSelectionType ConvertGroupingToMemberSelection(int type, out bool isLevel)
        {
            isLevel = false;
            // Several codes share one result: 0 and 15 both give Member, and 7 and 9 both give
            // Level, but only 9 sets isLevel, so only 9 makes the caller build a Level item. Codes
            // 11 to 14 and any other value throw.
            switch (type)
            {
                case 0://member
                    return MemberSelectionType.Member;
                case 1://FILTER VALUE
                    return MemberSelectionType.AsFilter;
                case 2://GROUPING
                    return MemberSelectionType.Aggregate;
                case 3: //DYNAMIC AXIS
                    return MemberSelectionType.DynamicHeader;
                case 4: //TITLE
                    return MemberSelectionType.MemberWithFixedRowHeader;
                case 5://UNIT
                    return MemberSelectionType.MemberWithFixedRowHeaderUnit;
                case 6://CUSTOM MDX
                    return MemberSelectionType.CustomChart;
                case 7://PERIOD
                    return MemberSelectionType.Level;
                case 8://TEXT
                    return MemberSelectionType.Text;
                case 9://LEVEL
                    isLevel = true;
                    return MemberSelectionType.Level;
                case 10://MEMBER PLACEHOLDER
                    return MemberSelectionType.PlaceholderMember;
                case 15://Measures?
                    return MemberSelectionType.Member;
                default:
                    throw new NotImplementedException();
            }
        }

        #endregion Xml Reader Hackery

        #region Connection Updates
        /// <summary>
        ///  Update SQL Server Connection Types if we ever changed our SQL Server Connection Type Enumeration value.
        /// </summary>
        private void ConvertSqlConnections()
        {
            // Each fixup stage runs only for files older than it: a file saved by 8.x gets only the
            // V9 fixup, while one saved by 7.x gets the V8 fixup and then the V9 fixup. A null
            // VersionSavedBy compares as lower than any Version, so such a file gets both.
            if (VersionSavedBy >= new System.Version(9, 0, 0, 0))
            {
                // No need to fixup anything. This must have been saved by V9 or later.
                return;
            }

            // The V8 fixup runs before the V9 fixup, so the SQL query tables are relinked while
            // their connections still match the unconverted ones, which the V9 fixup then rewrites.
            if (!(VersionSavedBy >= new System.Version(8, 0, 0, 0)))
                V8Fixup();

            // Runs for every file saved before version 9, after the V8 step when that one applies.
            V9Fixup();
        }

        /// <summary>
        /// Folds the old SQL Server flags into connection properties first, then repoints OData
        /// table queries at matching workbook connections.
        /// </summary>
        private void V9Fixup()
        {
            UpdateConnectionTypesForV9();

            FixupDisconnectedTables<ODataQuery>();
        }

        private void V8Fixup()
        {
            // Only SQL query tables are repointed here; OData tables wait for the V9 step.
            FixupDisconnectedTables<SqlQuery>();
        }

        private void UpdateConnectionTypesForV9()
        {
            // In V9 we streamlined the SQL Server connection types by merging SqlServerAAD into SqlServer.
            foreach (var connection in RelationalConnections)
            {
                if (connection.Type != RelationalConnectionType.SQLServer)
                {
                    // We're only interested in SQL Server connections.
                    continue;
                }

                // The flags move out of the connection string. Each key is removed only when its
                // value converts to true; a key holding false stays in the string. An AD-integrated
                // connection signs in through the Azure endpoint.
                connection.IsDorriliaConnection = false;
                // A null connection string gives an empty builder. Key lookups in
                // DbConnectionStringBuilder ignore case, so "isadintegrated" is also found.
                var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connection.ConnectionString?.Value };
                bool removed = false;
                if (builder.TryGetValue("IsADIntegrated", out var propertyValue)
                    && Convert.ToBoolean(propertyValue))
                {
                    // Leaves AuthenticationType untouched when the flag is missing or false.
                    connection.AuthenticationType = AuthenticationTypes.AzureEndpoint;
                    removed = builder.Remove("IsADIntegrated");
                }

                if (builder.TryGetValue("IsDorriliaConnection", out propertyValue)
                    && Convert.ToBoolean(propertyValue))
                {
                    connection.IsDorriliaConnection = true;
                    removed |= builder.Remove("IsDorriliaConnection");
                }

                // The stored string is rebuilt from the remaining pairs only when a key was
                // removed, so untouched connections keep their exact original text.
                if (removed)
                    connection.ConnectionString = new StringVariable(builder.ConnectionString);
            }
        }

        /// <summary>
        /// Repoints each table query of type T at a connection the workbook owns, adding one when
        /// no existing connection matches.
        /// </summary>
        private void FixupDisconnectedTables<T>() where T : ITableQuery
        {
            // Suss out connections that match the type defined in the table.
            foreach (T query in TableQueries.OfType<T>())
            {
                // Locate matching connection.
                RelationalConnection found = RelationalConnections.Find(c => c.Type == query.RelationalConnection.Type
                                                                      && c.ConnectionString.GetType() == query.RelationalConnection.ConnectionString.GetType()
                                                                      && c.ConnectionString.Value == query.RelationalConnection.ConnectionString.Value);
                if (found == null)
                {
                    // A new connection gets a fresh id and is added to the list, so a later query
                    // with the same connection finds it and reuses it; for example, two queries
                    // with identical unmatched strings end up sharing one new connection.
                    found = new RelationalConnection(query.RelationalConnection.Type, query.RelationalConnection.ConnectionString);
                    found.Id = GetAvailableConnectionID();
                    RelationalConnections.Add(found);
                }

                // After this every query of type T refers to an instance in RelationalConnections,
                // not to the connection it was loaded with.
                query.RelationalConnection = found;
            }
        }
        #endregion
    }
}
