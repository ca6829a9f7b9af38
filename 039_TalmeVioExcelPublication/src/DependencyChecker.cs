/*
 * Builds a dependency graph for the objects of a published Excel workbook: grids, tables, query
 * generators, freestyle reports, combo boxes, list validations, query tables, dimension slicers,
 * maps, small multiple charts and dashboard labels. Each object becomes an item with source ranges
 * (cells it reads) and target ranges (cells it writes). Sort links two items when a report link
 * joins them or when one item's targets overlap the other's sources, then orders the items by
 * depth. GetDependencyRelationsXml writes each item's ancestors and descendants into the model's
 * DependencyTree. The five-argument constructor and the Get...Requirements methods must run before
 * Check, because Check reads the named-range index and the used-by dictionaries those calls fill.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Core;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;
using TalmeVio.View;
using TalmeVio.Xml.Serialization;
using RangeType = TalmeVio.Model.Range;

namespace TalmeVio.Excel.Publication
{
    public partial class DependencyChecker
    {
        /// <summary>
        /// Model workbook set, passed on unchanged to each DependencyCheckerEmbeddedRequirements
        /// built by the Get...Requirements methods.
        /// </summary>
        private TalmeVio.Excel.Model.WorkbookSet _Wbs;
        /// <summary>
        /// Model workbook whose worksheets, report links and DependencyTree are read and rewritten
        /// here; it is the only state the two-argument constructor sets.
        /// </summary>
        private TalmeVio.Excel.Model.Workbook _Wb;
        /// <summary>
        /// Sheet name to that sheet's published XML element; AddDependencyTree scans it once per
        /// dependent item.
        /// </summary>
        private Dictionary<string, XmlElement> _dictSheetNameToElement;
        /// <summary>
        /// Live Excel workbook that every Range is resolved in; null after the two-argument
        /// constructor, so App, InitNamedRanges and Check need the five-argument form.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook _OriginalWorkbook;
        /// <summary>
        /// Passed through unchanged to DependencyCheckerEmbeddedRequirements.
        /// </summary>
        private Dictionary<string, List<TalmeVio.Excel.Model.Range>> _ViewportRanges;
        /// <summary>
        /// Grid Guid to the ranges that read that grid's output, kept from GetGridRequirements;
        /// AddGridRanges indexes it directly, so every grid in the model needs an entry before
        /// Check runs.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> _dictGridToUsedByRange;
        /// <summary>
        /// Table Guid to the ranges that read the table's output, kept from GetTableRequirements;
        /// AddTableRanges tolerates null or a missing key.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> _dictTableToUsedByRange;
        /// <summary>
        /// Query generator Guid to the ranges that read its output, kept from
        /// GetQueryGeneratorRequirements.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> _dictQueryGenToUsedByRange;
        /// <summary>
        /// Freestyle report Guid to the ranges that read its output, kept from
        /// GetFreestyleReportRequirements.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> _dictFreestyleReportToUsedByRange;
        /// <summary>
        /// Workbook-level names keyed by Name.Name; filled by InitNamedRanges and used as the
        /// fallback lookup in IsNamedRange.
        /// </summary>
        private Dictionary<string, Microsoft.Office.Interop.Excel.Name> _dictWorkbookNamedRanges;
        /// <summary>
        /// Worksheet name to the names scoped to that sheet; each name is stored under its full key
        /// and also under the part after "!".
        /// </summary>
        private Dictionary<string, Dictionary<string, Microsoft.Office.Interop.Excel.Name>> _dictWorksheetNamedRanges;

        #region Sort code
        /// <summary>
        /// Full constructor used for publishing; it stores everything Check needs and indexes the
        /// workbook's names at once, so names added to the workbook afterwards are not seen.
        /// </summary>
        public DependencyChecker(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb, Dictionary<string, XmlElement> dictSheetNameToElement, Microsoft.Office.Interop.Excel.Workbook OriginalWorkbook, Dictionary<string, List<TalmeVio.Excel.Model.Range>> ViewportRanges)
        {
            _Wbs = wbs;
            _Wb = wb;
            _dictSheetNameToElement = dictSheetNameToElement;
            _OriginalWorkbook = OriginalWorkbook;
            _ViewportRanges = ViewportRanges;
            InitNamedRanges();
        }


        /// <summary>
        /// Lightweight form that sets only the model workbook; it supports
        /// GetDefaultDependencyRelationsXml and the property/subtotal/XML-copy helpers, but not
        /// Check.
        /// </summary>
        public DependencyChecker(TalmeVio.Excel.Model.WorkbookSet wbs, TalmeVio.Excel.Model.Workbook wb)
        {
            _Wbs = wbs;
            _Wb = wb;
        }

        public TalmeVio.Excel.Model.Workbook TalmeVioWorkbook
        {
            get { return _Wb; }
        }

        /// <summary>
        /// The Excel workbook given to the full constructor, or null with the two-argument
        /// constructor.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Workbook OriginalWorkbook
        {
            get { return _OriginalWorkbook; }
        }

        /// <summary>
        /// Excel Application that owns OriginalWorkbook; CreateRange and the range Intersects both
        /// go through it.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Application App
        {
            get
            {
                return OriginalWorkbook.Application;
            }
        }

        /// <summary>
        /// Fills both name dictionaries from Excel's 1-based Names collections, first at workbook
        /// level and then per worksheet. When a key repeats, the later Name replaces the earlier
        /// one.
        /// </summary>
        private void InitNamedRanges()
        {
            _dictWorkbookNamedRanges = new Dictionary<string, Microsoft.Office.Interop.Excel.Name>();
            _dictWorksheetNamedRanges = new Dictionary<string, Dictionary<string, Microsoft.Office.Interop.Excel.Name>>();

            Microsoft.Office.Interop.Excel.Name nm;
            Microsoft.Office.Interop.Excel.Worksheet wsh;
            int i, cnt;
            cnt = OriginalWorkbook.Names.Count;
            for (i = 1; i <= cnt; ++i)
            {
                // Item(index, ...) with the two name arguments missing selects a name by its
                // position in the collection.
                nm = OriginalWorkbook.Names.Item(i, Missing.Value, Missing.Value);
                _dictWorkbookNamedRanges[nm.Name] = nm;
            }
            int j, icnt;
            icnt = OriginalWorkbook.Worksheets.Count;
            for (j = 1; j <= icnt; ++j)
            {
                wsh = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[j];
                Dictionary<string, Microsoft.Office.Interop.Excel.Name> dictWorksheetNames = new Dictionary<string, Microsoft.Office.Interop.Excel.Name>();
                // Every worksheet gets an entry even when it has no names, so IsNamedRange can
                // index by any sheet name.
                _dictWorksheetNamedRanges[wsh.Name] = dictWorksheetNames;
                cnt = wsh.Names.Count;
                for (i = 1; i <= cnt; ++i)
                {
                    nm = wsh.Names.Item(i, Missing.Value, Missing.Value);
                    dictWorksheetNames[nm.Name] = nm;
                    // A sheet-scoped name such as "Sheet1!Rate" is also stored as "Rate", so a
                    // bare name typed on that sheet resolves to it.
                    int chrPos = nm.Name.IndexOf("!");
                    if (chrPos > -1)
                    {
                        dictWorksheetNames[nm.Name.Substring(chrPos + 1)] = nm;
                    }
                }
            }

        }

        /// <summary>
        /// Delegates to a fresh DependencyCheckerEmbeddedRequirements built from this checker's
        /// state. dictGridOutputs is passed by ref and may be replaced by the callee. The returned
        /// dictionary maps sheet names to the grid Guids each sheet needs. The usage map the callee
        /// produces is kept for AddGridRanges.
        /// </summary>
        internal Dictionary<string, List<Guid>> GetGridRequirements(ref Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridOutputs)
        {
            //Dont care what is used - just want what its used bu
            Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridUsage = null;
            DependencyCheckerEmbeddedRequirements req = new DependencyCheckerEmbeddedRequirements(_Wbs, _Wb, _dictSheetNameToElement, _OriginalWorkbook, _ViewportRanges);
            var dict = req.GetGridRequirements(ref dictGridOutputs, ref dictGridUsage);
            // Kept so AddGridRanges can add a DependentCell for each cell that reads the grid's
            // output.
            _dictGridToUsedByRange = dictGridUsage;

            return dict;
        }

        /// <summary>
        /// Same pattern as GetGridRequirements for tables; the usage map it produces is kept for
        /// AddTableRanges.
        /// </summary>
        internal Dictionary<string, List<Guid>> GetTableRequirements(ref Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictTableOutputs)
        {
            //Dont care what is used - just want what its used bu
            Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridUsage = null;
            DependencyCheckerEmbeddedRequirements req = new DependencyCheckerEmbeddedRequirements(_Wbs, _Wb, _dictSheetNameToElement, _OriginalWorkbook, _ViewportRanges);
            var dict = req.GetTableRequirements(ref dictTableOutputs, ref dictGridUsage);
            _dictTableToUsedByRange = dictGridUsage;

            return dict;
        }

        /// <summary>
        /// Same pattern for query generators; the usage map it produces is kept for
        /// AddQueryGeneratorRanges.
        /// </summary>
        internal Dictionary<string, List<Guid>> GetQueryGeneratorRequirements(ref Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictQueryGenOutputs)
        {
            //Dont care what is used - just want what its used bu
            Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictGridUsage = null;
            DependencyCheckerEmbeddedRequirements req = new DependencyCheckerEmbeddedRequirements(_Wbs, _Wb, _dictSheetNameToElement, _OriginalWorkbook, _ViewportRanges);
            var dict = req.GetQueryGeneratorRequirements(ref dictQueryGenOutputs, ref dictGridUsage);
            _dictQueryGenToUsedByRange = dictGridUsage;

            return dict;
        }

        /// <summary>
        /// Same pattern for freestyle reports; the usage map it produces is kept for
        /// AddFreestyleReportRanges.
        /// </summary>
        internal Dictionary<string, List<Guid>> GetFreestyleReportRequirements(ref Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> dictFreeRepOutputs)
        {
            Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> usageDictionary = null;
            DependencyCheckerEmbeddedRequirements playgroundRequirements = new DependencyCheckerEmbeddedRequirements(_Wbs, _Wb, _dictSheetNameToElement, _OriginalWorkbook, _ViewportRanges);
            Dictionary<string, List<Guid>> requiredObjectGuidsBySheetName = playgroundRequirements.GetFreestyleReportRequirements(ref dictFreeRepOutputs, ref usageDictionary);
            _dictFreestyleReportToUsedByRange = usageDictionary;
            return requiredObjectGuidsBySheetName;
        }

        /// <summary>
        /// Decides, for every dependent in the rebuilt tree and every published sheet, whether that
        /// sheet needs the item. When it does, the item's grid, table and query generator ancestors
        /// are added to the matching requirement dictionary for that sheet. Those dictionaries are
        /// changed in place, and a sheet looks them up again for items later in the tree, so an
        /// ancestor added early can make a later grid or table count as required. Returns false and
        /// shows a message box when Check reports failure.
        /// </summary>
        internal bool AddDependencyTree(XmlDocument doc, XmlElement root, Dictionary<string, string> dictComboGuidMapping, Dictionary<string, List<Guid>> dictGridRequirements, Dictionary<string, List<Guid>> dictTableRequirements, Dictionary<string, List<Guid>> dictQueryGenRequirements, Dictionary<string, List<Guid>> dictFreestyleRepRequirements)
        {
            // Check rebuilds TalmeVioWorkbook.DependencyTree from the sorted graph, unless the tree
            // is manual, before the loop below reads it.
            if (Check(dictComboGuidMapping))
            {
                // Outer loop over the tree and inner loop over sheets, so the cost is the tree
                // size times the sheet count.
                foreach (var dependent in TalmeVioWorkbook.DependencyTree)
                {
                    foreach (var dictEntry in _dictSheetNameToElement)
                    {
                        bool isRequired = false;
                        string sheetName = dictEntry.Key;
                        XmlElement sheetNode = dictEntry.Value;

                        // Each item type has its own test. The Label and SmallMultipleChart
                        // branches are given the query generator requirements. Maps, combo boxes
                        // and validation lists are judged only from the sheet itself.
                        switch (dependent.ItemType)
                        {
                            case DependentItem.ItemTypes.Grid:
                                isRequired = SheetRequiresGrid(sheetNode, new Guid(dependent.ID), sheetName, dictGridRequirements);
                                break;
                            case DependentItem.ItemTypes.Combobox:
                                isRequired = SheetRequiresCombo(sheetNode, dependent.ID);
                                break;
                            case DependentItem.ItemTypes.ValidationList:
                                isRequired = SheetRequiresValidationList(sheetNode, dependent.ID);
                                break;
                            case DependentItem.ItemTypes.Map:
                                isRequired = SheetRequiresMap(sheetNode, dependent.ID);
                                break;
                            case DependentItem.ItemTypes.Table:
                                isRequired = SheetRequiresTable(sheetNode, dependent.ID, sheetName, dictTableRequirements);
                                break;
                            case DependentItem.ItemTypes.QueryGenerator:
                                isRequired = SheetRequiresQueryGenerator(sheetNode, dependent.ID, sheetName, dictQueryGenRequirements);
                                break;
                            case DependentItem.ItemTypes.DimensionSlicer:
                                isRequired = SheetRequiresDimensionSlicer(dependent.ID, sheetName);
                                break;
                            case DependentItem.ItemTypes.SmallMultipleChart:
                                isRequired = SheetRequiresSmallMultipleChart(sheetNode, dependent.ID, sheetName, dictQueryGenRequirements);
                                break;
                            case DependentItem.ItemTypes.Label:
                                isRequired = SheetRequiresLabel(sheetNode, dependent.ID, sheetName, dictQueryGenRequirements);
                                break;
                            case DependentItem.ItemTypes.FreestyleReport:
                                isRequired = SheetRequiresFreestyleReport(sheetNode, dependent.ID, sheetName, dictFreestyleRepRequirements);
                                break;
                            default:
                                isRequired = false;
                                break;
                        }

                        //Add any ancestors that are required
                        if (isRequired)
                        {
                            // Only Grid, Table and QueryGenerator ancestors are written back;
                            // ancestors of other types leave the dictionaries unchanged.
                            foreach (DependentItem.DependentItemAncestor ancestor in dependent.Ancestors)
                            {
                                if (ancestor.ItemType == DependentItem.ItemTypes.Grid)
                                {
                                    DependencyCheckerEmbeddedRequirements.AddRequiredObj(new Guid(ancestor.ID), sheetName, dictGridRequirements);
                                }
                                else if (ancestor.ItemType == DependentItem.ItemTypes.Table)
                                {
                                    DependencyCheckerEmbeddedRequirements.AddRequiredObj(new Guid(ancestor.ID), sheetName, dictTableRequirements);
                                }
                                else if (ancestor.ItemType == DependentItem.ItemTypes.QueryGenerator)
                                {
                                    DependencyCheckerEmbeddedRequirements.AddRequiredObj(new Guid(ancestor.ID), sheetName, dictQueryGenRequirements);
                                }
                            }
                        }
                    }
                }

                return true;
            }

            Interaction.MsgBox("Circular reference found.");

            return false;
        }

        /// <summary>
        /// Two ways to be required: the grid's Guid appears in a child guid element under
        /// grids/grid in the sheet XML, or the requirement dictionary lists it for the sheet. A
        /// sheet with no entry in the dictionary relies only on the XML test.
        /// </summary>
        private bool SheetRequiresGrid(XmlElement sheetNode, Guid GridID, string sheetName, Dictionary<string, List<Guid>> dictGridRequirements)
        {
            bool isRequired = false;
            // The XPath compares with Guid.ToString(), the lowercase hyphenated form, so the guid
            // text in the XML must be written in that form to match.
            if (sheetNode.SelectSingleNode("grids/grid[guid='" + GridID.ToString() + "']") != null)
            {
                //If the grid is on the sheet then its always required.
                isRequired = true;
            }
            else
            {
                if (dictGridRequirements.ContainsKey(sheetName)) { isRequired = dictGridRequirements[sheetName].Contains(GridID); }
            }
            return isRequired;
        }

        /// <summary>
        /// True only when the sheet XML holds a combobox element whose guid attribute equals the
        /// dependent's ID as given.
        /// </summary>
        private bool SheetRequiresCombo(XmlElement sheetNode, string Guid)
        {
            bool isRequired = sheetNode.SelectSingleNode("comboboxes/combobox [@guid='" + Guid + "']") != null;
            return isRequired;
        }

        /// <summary>
        /// A validation list's ID is an address. The sheet is required when the sheet part of that
        /// address equals the sheet's name attribute. The comparison is binary, so case matters.
        /// </summary>
        private bool SheetRequiresValidationList(XmlElement sheetNode, string Address)
        {
            string requestedSheet = XmlCommon.SheetNameFromAddress(Address);
            string sheetName = sheetNode.GetAttribute("name");

            bool isRequired = Operators.CompareString(sheetName, requestedSheet, false) == 0;
            return isRequired;
        }

        /// <summary>
        /// Looks the sheet up in the model by its XML name attribute and the map by Guid. A
        /// non-null result means the map lives on that sheet. new Guid throws if the ID is not in
        /// Guid format.
        /// </summary>
        private bool SheetRequiresMap(XmlElement sheetNode, string guid)
        {
            bool isRequired = false;
            string sheetName = sheetNode.GetAttribute("name");
            isRequired = TalmeVioWorkbook.Worksheets[sheetName].Maps[new Guid(guid)] != null;
            return isRequired;
        }

        /// <summary>
        /// Tables use the shared presence-or-requirement test, with the sheet's Tables collection.
        /// </summary>
        private bool SheetRequiresTable(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictTableRequirements)
        {
            return SheetRequiresObject(sheetNode, guid, sheetName, dictTableRequirements, ws => ws.Tables);
        }

        /// <summary>
        /// Query generators use the shared test, with the sheet's QueryGenerators collection.
        /// </summary>
        private bool SheetRequiresQueryGenerator(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictTableRequirements)
        {
            return SheetRequiresObject(sheetNode, guid, sheetName, dictTableRequirements, ws => ws.QueryGenerators);
        }

        /// <summary>
        /// Freestyle reports use the shared test, with the sheet's FreestyleReports collection.
        /// </summary>
        private bool SheetRequiresFreestyleReport(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictTableRequirements)
        {
            return SheetRequiresObject(sheetNode, guid, sheetName, dictTableRequirements, ws => ws.FreestyleReports);
        }

        /// <summary>
        /// A slicer on the sheet itself is required. Otherwise any workbook-level slicer with the
        /// same Guid also counts, so a workbook-level slicer is required by every sheet it is
        /// tested against.
        /// </summary>
        private bool SheetRequiresDimensionSlicer(string guid, string sheetName)
        {
            var ws = TalmeVioWorkbook.Worksheets[sheetName];
            var requiredGuid = new Guid(guid);
            Func<DimensionSlicer, bool> predicate = s => s.Guid == requiredGuid;

            bool wsContainsSlicer = ws.AllDimensionSlicers.Any(predicate);
            if (!wsContainsSlicer)
            {
                var otherSlicer = TalmeVioWorkbook.DimensionSlicers.Select(s => s.Slicer);
                bool otherContains = otherSlicer.Any(predicate);
                return otherContains;
            }
            return true;
        }

        /// <summary>
        /// Small multiple charts use the shared test, with the sheet's SmallMultipleCharts
        /// collection.
        /// </summary>
        private bool SheetRequiresSmallMultipleChart(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictQueryGenRequirements)
        {
            return SheetRequiresObject(sheetNode, guid, sheetName, dictQueryGenRequirements, ws => ws.SmallMultipleCharts);
        }

        /// <summary>
        /// Shared test: the object counts as required when getObjects finds it on the model sheet
        /// named by the XML name attribute, or else when dictRequirements lists its Guid under
        /// sheetName. The two sheet names come from different places, so the XML attribute and the
        /// dictionary key need to agree for both tests to refer to one sheet.
        /// </summary>
        private bool SheetRequiresObject<T>(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictRequirements, Func<TalmeVio.Model.Worksheet, IEnumerable<T>> getObjects) where T : IGuidObject
        {
            string sheetOnNode = sheetNode.GetAttribute("name");
            bool isRequired = false;

            Guid requiredObjectGuid = new Guid(guid);
            if (getObjects(TalmeVioWorkbook.Worksheets[sheetOnNode]).FirstOrDefault(o => o.Guid == requiredObjectGuid) != null)
            {
                isRequired = true; // If the object is on the sheet then its always required
            }
            else if (dictRequirements.ContainsKey(sheetName))
            {
                isRequired = dictRequirements[sheetName].Contains(requiredObjectGuid);
            }
            return isRequired;
        }

        /// <summary>
        /// Only dashboard sheets can require a label. The item's Guid.ToString() is compared
        /// binary-wise with the ID, and AddLabelRanges creates that ID with the same
        /// Guid.ToString() call, so the two forms match.
        /// </summary>
        private bool SheetRequiresLabel(XmlElement sheetNode, string guid, string sheetName, Dictionary<string, List<Guid>> dictTableRequirements)
        {
            var ws = TalmeVioWorkbook.Worksheets[sheetName];
            return ws.IsDashboard && ws.Dashboard.Items.Any(item => Operators.CompareString(item.Guid.ToString(), guid, false) == 0);
        }

        /// <summary>
        /// Builds the item list in a fixed order: grids, tables, query generators, freestyle
        /// reports, combos, validations, query tables, slicers, maps, charts, labels. It then sorts
        /// the list and, on success, rebuilds the model's DependencyTree. m_SortableObjects is
        /// replaced on every call, so items from an earlier run never carry over.
        /// </summary>
        public bool Check(Dictionary<string, string> dictComboGuidMapping)
        {
            List<Microsoft.Office.Interop.Excel.Range> colRanges = new List<Microsoft.Office.Interop.Excel.Range>();

            // Reset here because every Add...Ranges method below appends to SortableObjects.
            m_SortableObjects = new List<DependencyChecker.DependencyObjectBase>();
            OriginalWorkbook.Activate();

            AddGridRanges(colRanges);
            AddTableRanges(colRanges);
            AddQueryGeneratorRanges(colRanges);
            AddFreestyleReportRanges(colRanges);
            AddComboRanges(dictComboGuidMapping, colRanges);
            AddValidationRanges(colRanges);
            AddQueryTableRanges(colRanges);
            AddDimensionSlicerRanges(colRanges);
            AddMapRanges(colRanges);
            AddSmallMultipleChartRanges(colRanges);
            AddLabelRanges(colRanges);

            Logging.Log("Pre dependency check");
            string ErrorMessage = null;
            // Sort reorders m_SortableObjects and fills m_LinkedObjects, which
            // GetDependencyRelationsXml reads next.
            bool Success = Sort(ref ErrorMessage);
            if (Success)
            {
                GetDependencyRelationsXml();
            }
            else
            {
                throw new Exception(ErrorMessage);
            }

            Logging.Log("Double Check range objects");
            return Success;
        }

        /// <summary>
        /// Resolves a range definition. A definition containing "!" goes through the Application,
        /// so it can point at another sheet. A bare definition is tried as a sheet or workbook name
        /// first and then as an address on ws. Any failure leaves outRng null and returns false
        /// instead of throwing.
        /// </summary>
        private bool CreateRange(Microsoft.Office.Interop.Excel.Worksheet ws, string rangeDef, ref Microsoft.Office.Interop.Excel.Range outRng)
        {
            //'I'm assuming that the address is valid for the worksheet
            ProjectData.ClearProjectError();

            try
            {
                Microsoft.Office.Interop.Excel.Range rng = null;
                // InStr is 1-based and returns 0 when the text is absent, so > 0 means a sheet
                // qualifier such as "Sheet2!A1" is present.
                if (Strings.InStr(1, rangeDef, "!", CompareMethod.Binary) > 0)
                {
                    rng = App.get_Range(rangeDef, Missing.Value);
                }
                else
                {
                    if (!IsNamedRange(ws, rangeDef, ref rng))
                    {
                        rng = ws.get_Range(rangeDef, Missing.Value);
                    }
                }
                outRng = rng;
                return outRng != null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                outRng = null;
                bool flag = false;
                ProjectData.ClearProjectError();
                return flag;
            }
        }

        /// <summary>
        /// Sheet-scoped names are searched before workbook names, so a sheet name hides a workbook
        /// name with the same key. It indexes _dictWorksheetNamedRanges by ws.Name, so
        /// InitNamedRanges must already have recorded that sheet.
        /// </summary>
        private bool IsNamedRange(Microsoft.Office.Interop.Excel.Worksheet ws, string name, ref Microsoft.Office.Interop.Excel.Range NamedRange)
        {
            Microsoft.Office.Interop.Excel.Name nm = null;

            if (_dictWorksheetNamedRanges[ws.Name].TryGetValue(name, out nm))
            {
                NamedRange = nm.RefersToRange;
                return true;
            }
            else if (_dictWorkbookNamedRanges.TryGetValue(name, out nm))
            {
                NamedRange = nm.RefersToRange;
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each grid on each model sheet, adds one DependentGrid item. Its sources are the
        /// grid's driving cells plus the header range of every grid that lists it as dependent. Its
        /// target is the grid's own range. It also adds one DependentCell for every cell recorded
        /// as reading the grid's output.
        /// </summary>
        private void AddGridRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            DependencyChecker.DependentGrid depItem;
            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                Microsoft.Office.Interop.Excel.Worksheet origWs = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Sheets[ws.Name];

                foreach (var grd in ws.Grids)
                {
                    //Do source cells excluding precedents
                    Dictionary<string, Microsoft.Office.Interop.Excel.Range> GridSheetOutputs = null;

                    depItem = new DependentGrid(ws.Name);
                    depItem.Guid = grd.Guid.ToString();
                    // Added before its ranges are filled; the list holds the same instance, so the
                    // ranges added below still show up in it.
                    SortableObjects.Add(depItem);

                    AddSourceRange(depItem, origWs, grd, colRanges);
                    AddPrecedentSources(depItem, grd.Guid, colRanges);

                    // Direct indexing: this throws when GetGridRequirements has not run or did not
                    // record this grid.
                    GridSheetOutputs = _dictGridToUsedByRange[grd.Guid];
                    AddTargetRange(depItem, ws, grd, GridSheetOutputs, colRanges);
                }
            }
        }

        /// <summary>
        /// Scans every grid on every sheet for ones whose DependentGrids contains guid. The header
        /// range of each such grid is added as a source of depItem. AddTargetRange gives that other
        /// grid the same range as a target, so Sort's intersection test makes it a parent of
        /// depItem.
        /// </summary>
        private void AddPrecedentSources(DependencyChecker.DependencyObjectBase depItem, Guid guid, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                foreach (var grd in ws.Grids)
                {
                    //Only consider if they're available to give data to this grid
                    if (grd.DependentGrids.Contains(guid))
                    {
                        //For a headers only inclusion so we get width and mergedness
                        Microsoft.Office.Interop.Excel.Range rng = XmlCommon.GetGridRanges((Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[ws.Name], grd, true);
                        Logging.Log("AddPrecedentSources for Grid " + guid.ToString() + " : " + rng.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value));
                        colRanges.Add(rng);
                        depItem.Sources.Add(rng);
                    }
                }
            }
        }

        /// <summary>
        /// Each model range the grid is driven by is converted to an Excel range and recorded both
        /// as a source and in the overall collection.
        /// </summary>
        private void AddSourceRange(DependencyChecker.DependencyObjectBase depItem, Microsoft.Office.Interop.Excel.Worksheet ws, TalmeVio.Model.Grid grd, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            // Note I do not want to write out anything about GridDimValues
            // this is the list of dimension values to swap content with...
            // its very twitchy, so lets just let it be

            foreach (TalmeVio.Model.Range rng in grd.GetDrivingRanges())
            {
                Logging.Log("AddSourceRange for Grid " + grd.Guid.ToString() + " : " + rng.AddressForFormula);
                TalmeVio.Excel.Model.Range outRng = TalmeVio.Excel.Model.Range.Convert(rng);
                colRanges.Add(outRng.ExcelRange);
                depItem.Sources.Add(outRng.ExcelRange);
            }
        }

        /// <summary>
        /// Uses the grid's header-only range as the target. When GetGridRanges returns null, the
        /// grid has no target and no DependentCells are made for it. Each used-by cell becomes a
        /// DependentCell whose source is this grid range and whose target is the cell, giving the
        /// chain grid → cell → whatever reads that cell.
        /// </summary>
        private void AddTargetRange(DependencyChecker.DependencyObjectBase depItem, TalmeVio.Model.Worksheet ws, TalmeVio.Model.Grid grd, Dictionary<string, Microsoft.Office.Interop.Excel.Range> GridSheetOutputs, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            Microsoft.Office.Interop.Excel.Range rng = XmlCommon.GetGridRanges((Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Worksheets[ws.Name], grd, true);

            if (rng != null)
            {
                Logging.Log("AddTargetRange for Grid " + grd.Guid.ToString() + " : " + rng.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value));
                colRanges.Add(rng);
                depItem.Targets.Add(rng);

                if (GridSheetOutputs != null)
                {
                    foreach (var tgR in GridSheetOutputs.Values)
                    {
                        DependentCell depCell = new DependentCell();
                        // The address is sheet-qualified, for example "Report!$C$4", because
                        // DependentCell.SheetName splits on the first "!".
                        depCell.Address = tgR.Worksheet.Name + "!" + tgR.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                        depCell.Sources.Add(rng);
                        depCell.Targets.Add(tgR);
                        SortableObjects.Add(depCell);
                    }
                }
            }
        }

        /// <summary>
        /// As AddGridRanges does for grids: each object of one kind on every sheet becomes an item whose driving cells
        /// are its sources and whose output range is its target, and each cell it writes elsewhere (found by the
        /// requirements check) becomes a DependentCell fed by that range.
        /// </summary>
        private void AddObjectRanges<T>(List<Microsoft.Office.Interop.Excel.Range> colRanges, Dictionary<Guid, Dictionary<string, Microsoft.Office.Interop.Excel.Range>> usedByRanges,
            Func<TalmeVio.Model.Worksheet, IEnumerable<T>> getObjects, Func<string, DependentEmbeddedObject> createItem,
            Func<Microsoft.Office.Interop.Excel.Worksheet, T, bool, Microsoft.Office.Interop.Excel.Range> getRanges) where T : IRangeDrivenObject
        {
            // Model and Excel sheets are matched by name, so every model worksheet must exist in
            // OriginalWorkbook.
            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                Microsoft.Office.Interop.Excel.Worksheet origWs = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Sheets[ws.Name];

                foreach (T obj in getObjects(ws))
                {
                    DependentEmbeddedObject depItem = createItem(ws.Name);
                    depItem.Guid = obj.Guid.ToString();
                    SortableObjects.Add(depItem);

                    foreach (RangeType rng in obj.GetDrivingRanges())
                    {
                        TalmeVio.Excel.Model.Range outRng = TalmeVio.Excel.Model.Range.Convert(rng);
                        colRanges.Add(outRng.ExcelRange);
                        depItem.Sources.Add(outRng.ExcelRange);
                    }

                    // The third argument asks the range getter for the same form of range
                    // AddTargetRange requests for grids.
                    Microsoft.Office.Interop.Excel.Range target = getRanges(origWs, obj, true);
                    // An object with no output range keeps its sources in the graph but gets no
                    // targets, so it can receive edges but cannot feed others through range
                    // overlap.
                    if (target == null)
                        continue;
                    colRanges.Add(target);
                    depItem.Targets.Add(target);

                    // A null map or a missing Guid simply means no cells read this object's
                    // output.
                    if (usedByRanges != null && usedByRanges.TryGetValue(obj.Guid, out Dictionary<string, Microsoft.Office.Interop.Excel.Range> outputs))
                    {
                        foreach (var tgR in outputs.Values)
                        {
                            DependentCell depCell = new DependentCell();
                            depCell.Address = tgR.Worksheet.Name + "!" + tgR.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                            depCell.Sources.Add(target);
                            depCell.Targets.Add(tgR);
                            SortableObjects.Add(depCell);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tables reuse the generic walk, with XmlCommon.GetTableRanges giving the output range.
        /// </summary>
        private void AddTableRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            AddObjectRanges(colRanges, _dictTableToUsedByRange, ws => ws.Tables, s => new DependentTable(s), XmlCommon.GetTableRanges);
        }

        /// <summary>
        /// Query generators reuse the generic walk, with XmlCommon.GetQueryGeneratorRanges giving
        /// the output range.
        /// </summary>
        private void AddQueryGeneratorRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            AddObjectRanges(colRanges, _dictQueryGenToUsedByRange, ws => ws.QueryGenerators, s => new DependentQueryGenerator(s), XmlCommon.GetQueryGeneratorRanges);
        }

        /// <summary>
        /// Freestyle reports reuse the generic walk, with XmlCommon.GetFreestyleReportRanges giving
        /// the output range.
        /// </summary>
        private void AddFreestyleReportRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            AddObjectRanges(colRanges, _dictFreestyleReportToUsedByRange, ws => ws.FreestyleReports, s => new DependentFreestyleReport(s), XmlCommon.GetFreestyleReportRanges);
        }

        /// <summary>
        /// Overwrites each non-manual sheet's RequiredObjects with the union of grid, table and
        /// query generator Guids recorded for that sheet, and clears the "all" flags. Sheets marked
        /// manual are left exactly as they are. A sheet missing from all three dictionaries ends up
        /// with an empty set. The ref parameters are only read.
        /// </summary>
        public void AddObjectRequirements(ref Dictionary<string, List<Guid>> dictSheetToGridIDs, ref Dictionary<string, List<Guid>> dictSheetToTableIDs, ref Dictionary<string, List<Guid>> dictQueryGenRequirements)
        {
            List<Guid> gridIDs = null;
            List<Guid> tableIDs = null;
            foreach (var sheet in _Wb.Worksheets)
            {
                if (sheet.RequiredObjects.IsManual) { continue; }
                sheet.RequiredObjects.AllGrids = false;
                sheet.RequiredObjects.AllTables = false;
                sheet.RequiredObjects.AllQueryGenerators = false;
                // The set is cleared before the unions, so Guids from an earlier run do not
                // survive. UnionWith also drops duplicates when one Guid appears in several lists.
                sheet.RequiredObjects.Objects.Clear();

                if (dictSheetToGridIDs.TryGetValue(sheet.Name, out gridIDs))
                {
                    sheet.RequiredObjects.Objects.UnionWith(gridIDs);
                }
                if (dictSheetToTableIDs.TryGetValue(sheet.Name, out tableIDs))
                {
                    sheet.RequiredObjects.Objects.UnionWith(tableIDs);
                }
                List<Guid> queryGeneratorIDs;
                if (dictQueryGenRequirements.TryGetValue(sheet.Name, out queryGeneratorIDs))
                {
                    sheet.RequiredObjects.Objects.UnionWith(queryGeneratorIDs);
                }
            }
        }

        /// <summary>
        /// Each published drop-down and combo box (keyed as the publisher keyed them) reads its list range and writes
        /// its linked cell.
        /// </summary>
        private void AddComboRanges(Dictionary<string, string> dictComboGuidMapping, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            // Walks the live Excel sheets rather than the model, so controls on sheets that have
            // no model counterpart are still examined.
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in OriginalWorkbook.Worksheets)
            {
                // The index counts Forms drop-downs on this sheet only, matching the position
                // passed when the publisher built the key; it restarts for each sheet and again
                // for ActiveX combos.
                int index = 0;
                // DropDowns is reached late-bound through dynamic because it is not exposed on the
                // typed Worksheet interface.
                foreach (Microsoft.Office.Interop.Excel.DropDown dd in (System.Collections.IEnumerable)((dynamic)ws).DropDowns())
                {
                    string key = RepositoryFileGenerator.GetDropDownDictionaryKey(dd, index++);
                    dynamic d = dd;
                    AddComboItem(ws, key, Convert.ToString(d.ListFillRange), Convert.ToString(d.LinkedCell), dictComboGuidMapping, colRanges);
                }
                index = 0;
                foreach (Microsoft.Office.Interop.Excel.OLEObject ole in (System.Collections.IEnumerable)ws.OLEObjects())
                {
                    // Only ActiveX combo boxes count. Other OLE objects are skipped before index
                    // is incremented, so the index counts combos alone.
                    if (Convert.ToString(ole.progID) != "Forms.ComboBox.1")
                        continue;
                    string key = RepositoryFileGenerator.GetComboDictionaryKey(ole, index++);
                    dynamic o = ole;
                    AddComboItem(ws, key, Convert.ToString(o.ListFillRange), Convert.ToString(o.LinkedCell), dictComboGuidMapping, colRanges);
                }
            }
        }

        /// <summary>
        /// Controls whose key is not in dictComboGuidMapping, or when the mapping is null, are left
        /// out of the graph. A mapped control reads its list fill range and writes its linked cell.
        /// An empty or unresolvable address is simply not added, so a control with neither still
        /// joins the graph with no ranges.
        /// </summary>
        private void AddComboItem(Microsoft.Office.Interop.Excel.Worksheet ws, string key, string listFillRange, string linkedCell, Dictionary<string, string> dictComboGuidMapping, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            if (dictComboGuidMapping == null || !dictComboGuidMapping.TryGetValue(key, out string guid))
                return;
            var depItem = new DependentCombobox(ws.Name) { Guid = guid };
            SortableObjects.Add(depItem);
            AddAddressTo(ws, listFillRange, depItem.Sources, colRanges);
            AddAddressTo(ws, linkedCell, depItem.Targets, colRanges);
        }

        /// <summary>Each cell with an in-cell list validation reads the list's range.</summary>
        private void AddValidationRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in OriginalWorkbook.Worksheets)
            {
                Microsoft.Office.Interop.Excel.Range validated = null;
                try
                {
                    // SpecialCells throws when the sheet has no validated cells
                    validated = ws.Cells.SpecialCells((XlCellType)(-4174)); // xlCellTypeAllValidation
                }
                catch
                {
                }
                if (validated == null)
                    continue;
                // Enumerating a multi-cell Range yields one single-cell Range per cell, so each
                // validated cell becomes its own item.
                foreach (Microsoft.Office.Interop.Excel.Range cell in validated)
                {
                    dynamic validation = ((dynamic)cell).Validation;
                    // Only list-type validations are kept; other validation types have no list
                    // range to read.
                    if (Convert.ToInt32(validation.Type) != (int)XlDVType.xlValidateList)
                        continue;
                    string list = Convert.ToString(validation.Formula1);
                    // The item's ID is the cell's address as Excel returns it from Address with
                    // default arguments.
                    var depItem = new DependentValidationList(ws.Name) { Address = Convert.ToString(((dynamic)cell).Address) };
                    // a list typed in (a,b,c) reads no cells
                    if (!AddAddressTo(ws, list, depItem.Sources, colRanges))
                        continue;
                    // The validated cell is the target, so anything that reads that cell becomes a
                    // child of the list item.
                    depItem.Targets.Add(cell);
                    colRanges.Add(cell);
                    SortableObjects.Add(depItem);
                }
            }
        }

        /// <summary>Each Excel query table reads its range parameters' cells and writes its result range.</summary>
        private void AddQueryTableRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            // Every query table becomes an item identified by its Name, whether or not it has
            // parameters.
            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in OriginalWorkbook.Worksheets)
            {
                foreach (dynamic qt in (System.Collections.IEnumerable)((dynamic)ws).QueryTables)
                {
                    var depItem = new DependentQueryTable(ws.Name) { Name = Convert.ToString(qt.Name) };
                    SortableObjects.Add(depItem);
                    try
                    {
                        foreach (dynamic p in (System.Collections.IEnumerable)qt.Parameters)
                        {
                            // Only range-type parameters read cells; parameters of other types add
                            // no sources.
                            if (Convert.ToInt32(p.Type) == (int)XlParameterType.xlRange)
                            {
                                depItem.Sources.Add((Microsoft.Office.Interop.Excel.Range)p.SourceRange);
                                colRanges.Add((Microsoft.Office.Interop.Excel.Range)p.SourceRange);
                            }
                        }
                    }
                    catch
                    {
                        // query tables that are not parameter queries have no parameters to read
                    }
                    // The result range is the item's target, so items that read query output
                    // become its children.
                    Microsoft.Office.Interop.Excel.Range result = qt.ResultRange;
                    depItem.Targets.Add(result);
                    colRanges.Add(result);
                }
            }
        }

        /// <summary>Adds the cells an address or formula (=Sheet1!$A$1:$A$9, a name) refers to; false when it refers to none.</summary>
        private bool AddAddressTo(Microsoft.Office.Interop.Excel.Worksheet ws, string address, List<Microsoft.Office.Interop.Excel.Range> list, List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            Microsoft.Office.Interop.Excel.Range rng = null;
            try
            {
                rng = ws.Evaluate(address.TrimStart('=')) as Microsoft.Office.Interop.Excel.Range;
            }
            catch
            {
            }
            if (rng == null)
                return false;
            list.Add(rng);
            colRanges.Add(rng);
            return true;
        }

        /// <summary>
        /// Workbook-level slicers come first and get a null sheet name. Slicers held by each
        /// worksheet, taken from AllDimensionSlicers, get that sheet's name.
        /// </summary>
        private void AddDimensionSlicerRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            DependencyChecker.DependentDimensionSlicer depItem;
            foreach (var dimslicer in _Wb.DimensionSlicers)
            {
                depItem = new DependentDimensionSlicer(null);
                SetupDependentDimensionSlicer(colRanges, depItem, dimslicer.Slicer);
            }

            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                foreach (var dimslicer in ws.AllDimensionSlicers)
                {
                    depItem = new DependentDimensionSlicer(ws.Name);
                    SetupDependentDimensionSlicer(colRanges, depItem, dimslicer);
                }
            }
        }

        /// <summary>
        /// Sources are the slicer's driving ranges, plus its initial range when the initial
        /// selection is range-based and the range is set and valid. The output range, when set and
        /// valid, is the only target, which lets anything reading the chosen value become a child
        /// of the slicer.
        /// </summary>
        private void SetupDependentDimensionSlicer(List<Microsoft.Office.Interop.Excel.Range> colRanges, DependencyChecker.DependentDimensionSlicer depItem, DimensionSlicer dimslicer)
        {
            depItem.Guid = dimslicer.Guid.ToString();
            SortableObjects.Add(depItem);

            //Source ranges
            foreach (TalmeVio.Model.Range rng in dimslicer.GetDrivingRanges())
            {
                TalmeVio.Excel.Model.Range outRng = TalmeVio.Excel.Model.Range.Convert(rng);
                Logging.Log("AddSourceRange for DimensionSlicer " + dimslicer.Guid.ToString() + " : " + rng.AddressForFormula);
                colRanges.Add(outRng.ExcelRange);
                depItem.Sources.Add(outRng.ExcelRange);
            }

            if (dimslicer.InitialSelection == DimensionSlicer.InitialSelectionType.Range && dimslicer.InitialRange != null && dimslicer.InitialRange.IsValid)
            {
                TalmeVio.Excel.Model.Range outRng = TalmeVio.Excel.Model.Range.Convert(dimslicer.InitialRange);
                Logging.Log("AddInitRange for DimensionSlicer " + dimslicer.Guid.ToString() + " : " + outRng.GetAddress(true, true, true));
                colRanges.Add(outRng.ExcelRange);
                depItem.Sources.Add(outRng.ExcelRange);
            }

            if (dimslicer.OutputRange != null && dimslicer.OutputRange.IsValid)
            {
                TalmeVio.Excel.Model.Range outRng = TalmeVio.Excel.Model.Range.Convert(dimslicer.OutputRange);
                Logging.Log("AddTargetRange for DimensionSlicer " + dimslicer.Guid.ToString() + " : " + dimslicer.OutputRange.GetAddress(true, true, true));
                colRanges.Add(outRng.ExcelRange);
                depItem.Targets.Add(outRng.ExcelRange);
            }
        }

        /// <summary>
        /// Only maps backed by a table query get source ranges. The map-name and object-name output
        /// cells become targets. A map with none of these stays out of the graph.
        /// </summary>
        private void AddMapRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            DependencyChecker.DependentMap depItem;

            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                Microsoft.Office.Interop.Excel.Worksheet origWsh = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Sheets[ws.Name];

                foreach (var map in ws.Maps)
                {
                    bool bInclude = false;

                    depItem = new DependentMap(ws.Name);
                    // Every map that joins the graph needs its ID, including one with output cells only.
                    depItem.Guid = map.Guid.ToString();
                    if (map.DataSourceType == DataSourceTypes.TableQuery)
                    {
                        bInclude = true;
                        foreach (var rng in map.GetDrivingRanges())
                        {
                            AddSourceAndLogRange(rng, colRanges, depItem, map.Guid);
                        }
                    }
                    if (map.Markers.MapNameOutputCell != null)
                    {
                        bInclude = true;
                        AddTargetAndLogRange(map.Markers.MapNameOutputCell, colRanges, depItem, map.Guid);
                    }
                    if (map.Markers.ObjectNameOutputCell != null)
                    {
                        bInclude = true;
                        AddTargetAndLogRange(map.Markers.ObjectNameOutputCell, colRanges, depItem, map.Guid);
                    }
                    if (bInclude)
                    {
                        SortableObjects.Add(depItem);
                    }
                }
            }
        }

        /// <summary>
        /// Every small multiple chart joins the graph. Its sources are the chart's driving ranges
        /// followed by its overlays' ranges. Each output cell that is set (column, page, row,
        /// section) becomes a target.
        /// </summary>
        private void AddSmallMultipleChartRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            DependencyChecker.DependentSmallMultipleChart depItem;
            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                Microsoft.Office.Interop.Excel.Worksheet origWsh = (Microsoft.Office.Interop.Excel.Worksheet)OriginalWorkbook.Sheets[ws.Name];

                foreach (var smlMChrt in ws.SmallMultipleCharts)
                {
                    depItem = new DependentSmallMultipleChart(ws.Name);
                    depItem.Guid = smlMChrt.Guid.ToString();
                    // ToArray takes a copy of both sequences before any Excel conversion happens
                    // in the loop below.
                    TalmeVio.Model.Range[] allRanges = smlMChrt.GetDrivingRanges().Concat(smlMChrt.Overlays.GetDrivingRanges()).ToArray();
                    foreach (var rng in allRanges)
                    {
                        AddSourceAndLogRange(rng, colRanges, depItem, smlMChrt.Guid);
                    }
                    if (smlMChrt.ColumnOutputCell != null)
                    {
                        AddTargetAndLogRange(smlMChrt.ColumnOutputCell, colRanges, depItem, smlMChrt.Guid);
                    }
                    if (smlMChrt.PageOutputCell != null)
                    {
                        AddTargetAndLogRange(smlMChrt.PageOutputCell, colRanges, depItem, smlMChrt.Guid);
                    }
                    if (smlMChrt.RowOutputCell != null)
                    {
                        AddTargetAndLogRange(smlMChrt.RowOutputCell, colRanges, depItem, smlMChrt.Guid);
                    }
                    if (smlMChrt.SectionOutputCell != null)
                    {
                        AddTargetAndLogRange(smlMChrt.SectionOutputCell, colRanges, depItem, smlMChrt.Guid);
                    }
                    SortableObjects.Add(depItem);
                }
            }
        }

        /// <summary>
        /// Only dashboard sheets are scanned. A dashboard item gets a DependentLabel when its
        /// title, its footer or its contained label has at least one driving range. Labels receive
        /// only sources, so overlapping ranges can make them children but never parents; only a
        /// report link can give them children.
        /// </summary>
        private void AddLabelRanges(List<Microsoft.Office.Interop.Excel.Range> colRanges)
        {
            DependencyChecker.DependentLabel depItem;

            foreach (var ws in TalmeVioWorkbook.Worksheets)
            {
                if (ws.IsDashboard == false)
                    continue;

                foreach (var dashItem in ws.Dashboard.Items)
                {
                    var drivingRanges = new List<TalmeVio.Model.Range>();
                    if (dashItem.Title != null && dashItem.Title.Label != null)
                    {
                        // UpdateDrivingCells runs before GetDrivingRanges so the ranges read below
                        // come from the label's refreshed state.
                        dashItem.Title.Label.UpdateDrivingCells(_Wb, "RTF");
                        drivingRanges.AddRange(dashItem.Title.Label.GetDrivingRanges());
                    }
                    if (dashItem.Footer != null && dashItem.Footer.Label != null)
                    {
                        dashItem.Footer.Label.UpdateDrivingCells(_Wb, "RTF");
                        drivingRanges.AddRange(dashItem.Footer.Label.GetDrivingRanges());
                    }
                    if (dashItem.ContainedObject is IWysiwygLabel)
                    {
                        IWysiwygLabel wyLbl = (IWysiwygLabel)dashItem.ContainedObject;
                        wyLbl.UpdateDrivingCells(_Wb, "RTF");
                        drivingRanges.AddRange(wyLbl.GetDrivingRanges());
                    }
                    // Items whose labels drive from no cells stay out of the graph entirely.
                    if (drivingRanges.Count > 0)
                    {
                        depItem = new DependentLabel(ws.Name);
                        depItem.Guid = dashItem.Guid.ToString();
                        foreach (var rng in drivingRanges)
                        {
                            AddSourceAndLogRange(rng, colRanges, depItem, dashItem.Guid);
                        }

                        SortableObjects.Add(depItem);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a model range as a source of depItem, logging it under "AddSourceRange".
        /// </summary>
        private void AddSourceAndLogRange(RangeType range, List<Microsoft.Office.Interop.Excel.Range> colRanges, DependencyChecker.DependencyObjectBase depItem, Guid guid)
        {
            AddAndLogRange(range, colRanges, depItem, guid, "AddSourceRange", depItem.Sources);
        }

        /// <summary>
        /// Adds a model range as a target of depItem, logging it under "AddTargetRange".
        /// </summary>
        private void AddTargetAndLogRange(RangeType range, List<Microsoft.Office.Interop.Excel.Range> colRanges, DependencyChecker.DependencyObjectBase depItem, Guid guid)
        {
            AddAndLogRange(range, colRanges, depItem, guid, "AddTargetRange", depItem.Targets);
        }

        /// <summary>
        /// Shared helper: converts the model range to Excel, logs it with the item type and Guid,
        /// and adds the Excel range to both colRanges and the chosen Sources or Targets list.
        /// </summary>
        private void AddAndLogRange(RangeType range, List<Microsoft.Office.Interop.Excel.Range> colRanges, DependencyChecker.DependencyObjectBase depItem, Guid guid, string logDescription, List<Microsoft.Office.Interop.Excel.Range> targetCollection)
        {
            TalmeVio.Excel.Model.Range excelRange = TalmeVio.Excel.Model.Range.Convert(range);
            Logging.Log($"{logDescription} for {depItem.ItemType} {guid} : {range.GetAddress(true, true, true)}");
            colRanges.Add(excelRange.ExcelRange);
            targetCollection.Add(excelRange.ExcelRange);
        }

       
        /// <summary>
        /// Common shape of every graph item: the ranges it reads, the ranges it writes, a type, a
        /// sheet and an ID. Sort compares one item's Targets with another's Sources. The ID is what
        /// IsCircularReference tracks and what report links are matched against.
        /// </summary>
        private abstract class DependencyObjectBase
        {
            //Cell | Grid | QueryTable | Map | DimensionSlicer | etc...
            protected List<Microsoft.Office.Interop.Excel.Range> m_Sources;
            protected List<Microsoft.Office.Interop.Excel.Range> m_Targets;
            /// <summary>
            /// Set by each subclass constructor; the numeric values are cast straight to
            /// DependentItem.ItemTypes when the tree is written, so the two enums must keep
            /// matching values.
            /// </summary>
            protected DependentItemType m_ItemType;

            public DependencyObjectBase()
            {
                m_Sources = new List<Microsoft.Office.Interop.Excel.Range>();
                m_Targets = new List<Microsoft.Office.Interop.Excel.Range>();
            }

            /// <summary>
            /// Addresses of cells that are read by this item
            /// </summary>
            public List<Microsoft.Office.Interop.Excel.Range> Sources
            {
                get
                {
                    return m_Sources;
                }
            }

            /// <summary>
            /// Addresses of cells that are written to by this item
            /// </summary>
            public List<Microsoft.Office.Interop.Excel.Range> Targets
            {
                get
                {
                    return m_Targets;
                }
            }

            public DependentItemType ItemType
            {
                get
                {
                    return m_ItemType;
                }
            }

            public abstract string SheetName { get; }

            public abstract string ID { get; }

            public abstract System.Xml.XmlElement GetXml(XmlDocument doc);

            /// <summary>
            /// Releases the COM wrapper of every source and target range. The same Range instance
            /// can sit in several items, for example a grid's target is also each of its
            /// DependentCells' sources, so releasing one item's ranges affects the others too.
            /// </summary>
            public void Dispose()
            {
                foreach (Microsoft.Office.Interop.Excel.Range rng in Sources)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rng);
                }
                foreach (Microsoft.Office.Interop.Excel.Range rng in Targets)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rng);
                }
            }

            /// <summary>
            /// Creates the attribute in doc and appends it to node; GetXml in each subclass uses it
            /// for the "type" and "id" or "address" attributes.
            /// </summary>
            protected void AddAttribute(XmlDocument doc, XmlElement node, string Name, string Value)
            {
                XmlAttribute attr = doc.CreateAttribute(Name);
                attr.Value = Value;
                node.Attributes.Append(attr);
            }
        }

        /// <summary>
        /// A single cell or range in the graph, used both for cells that read an object's output
        /// and for precedent nodes created in Sort. Its ID is the sheet-qualified address.
        /// </summary>
        private class DependentCell : DependencyObjectBase
        {
            protected string m_Address;

            public DependentCell()
            {
                m_ItemType = DependentItemType.Cell;
            }

            public string Address
            {
                get
                {
                    return m_Address;
                }
                set
                {
                    m_Address = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Address;
                }
            }

            /// <summary>
            /// Text before the first "!"; for "Sheet1!$A$1:$B$3" this gives "Sheet1". An address
            /// without "!" would make Substring throw, and every address built here includes one.
            /// </summary>
            public override string SheetName
            {
                get
                {
                    return Address.Substring(0, Address.IndexOf("!"));
                }
            }

            /// <summary>
            /// Cells are written with an "address" attribute, whereas other items use "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "address", Address);
                return node;
            }
        }

        /// <summary>
        /// Graph item for a Forms drop-down or ActiveX combo box, identified by the Guid taken from
        /// the publisher's combo mapping.
        /// </summary>
        private class DependentCombobox : DependencyObjectBase
        {
            private string m_Guid;
            private string m_SheetName;

            public DependentCombobox(string SheetName)
            {
                m_ItemType = DependentItemType.Combobox;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// Graph item for a dimension slicer; SheetName is null for workbook-level slicers.
        /// </summary>
        private class DependentDimensionSlicer : DependencyObjectBase
        {
            private string m_Guid;
            private string m_SheetName;

            public DependentDimensionSlicer(string SheetName)
            {
                m_ItemType = DependentItemType.DimensionSlicer;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the slicer Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// Graph item for a small multiple chart, identified by its Guid.
        /// </summary>
        private class DependentSmallMultipleChart : DependencyObjectBase
        {
            private string m_Guid;
            private string m_SheetName;

            public DependentSmallMultipleChart(string SheetName)
            {
                m_ItemType = DependentItemType.SmallMultipleChart;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the chart Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// Graph item for a dashboard item that carries label text, identified by the dashboard
        /// item's Guid.
        /// </summary>
        private class DependentLabel : DependencyObjectBase
        {
            private string m_Guid;
            private string m_SheetName;

            public DependentLabel(string SheetName)
            {
                m_ItemType = DependentItemType.Label;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the dashboard item Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// Graph item for a map, identified by its Guid.
        /// </summary>
        private class DependentMap : DependencyObjectBase
        {
            private string m_Guid;
            private string m_SheetName;

            public DependentMap(string SheetName)
            {
                m_ItemType = DependentItemType.Map;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the map Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// The subclasses below only change the item type. The base constructor runs first, so each
        /// subclass value replaces the one the base class sets.
        /// </summary>
        private class DependentGrid : DependentEmbeddedObject
        {
            public DependentGrid(string SheetName) : base(SheetName)
            {
                m_ItemType = DependentItemType.Grid;
            }
        }

        private class DependentTable : DependentEmbeddedObject
        {
            public DependentTable(string SheetName) : base(SheetName)
            {
                m_ItemType = DependentItemType.Table;
            }
        }

        private class DependentQueryGenerator : DependentEmbeddedObject
        {
            public DependentQueryGenerator(string SheetName) : base(SheetName)
            {
                m_ItemType = DependentItemType.QueryGenerator;
            }
        }

        private class DependentFreestyleReport : DependentEmbeddedObject
        {
            public DependentFreestyleReport(string SheetName) : base(SheetName)
            {
                m_ItemType = DependentItemType.FreestyleReport;
            }
        }

        /// <summary>
        /// Shared base for objects embedded in a sheet and identified by Guid. An instance created
        /// directly, not through a subclass, reports QueryGenerator as its type.
        /// </summary>
        private class DependentEmbeddedObject : DependencyObjectBase
        {
            protected string m_Guid;
            protected string m_SheetName;

            public DependentEmbeddedObject(string SheetName)
            {
                m_ItemType = DependentItemType.QueryGenerator;
                m_SheetName = SheetName;
            }

            public string Guid
            {
                get
                {
                    return m_Guid;
                }
                set
                {
                    m_Guid = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Guid;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the object Guid as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Guid);
                return node;
            }
        }

        /// <summary>
        /// Graph item for one list-validated cell; its ID is that cell's address as Excel reported
        /// it.
        /// </summary>
        private class DependentValidationList : DependencyObjectBase
        {
            private string m_Address;
            private string m_SheetName;

            public DependentValidationList(string SheetName)
            {
                m_ItemType = DependentItemType.ValidationList;
                m_SheetName = SheetName;
            }

            public string Address
            {
                get
                {
                    return m_Address;
                }
                set
                {
                    m_Address = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Address;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the cell address as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Address);
                return node;
            }
        }

        /// <summary>
        /// Graph item for an Excel query table, identified by the query table's name rather than a
        /// Guid.
        /// </summary>
        private class DependentQueryTable : DependencyObjectBase
        {
            //Grid is the basic structure where there are Source/Targets and Sheet 
            //Items like comboboxes, validation, and dimension slicers fit nicely into this
            //paradigm as well

            //A QueryTable is more complicated since it has multiple Targets (columns) for a single item
            //We deal with it here to keep things generic
            private string m_Name;
            private string m_SheetName;

            public DependentQueryTable(string SheetName)
            {
                m_ItemType = DependentItemType.QueryTable;
                m_SheetName = SheetName;
            }

            public string Name
            {
                get
                {
                    return m_Name;
                }
                set
                {
                    m_Name = value;
                }
            }

            public override string ID
            {
                get
                {
                    return m_Name;
                }
            }

            public override string SheetName
            {
                get
                {
                    return m_SheetName;
                }
            }

            /// <summary>
            /// Writes the numeric item type and the query table name as "id".
            /// </summary>
            public override XmlElement GetXml(XmlDocument doc)
            {
                XmlElement node = doc.CreateElement("item");
                AddAttribute(doc, node, "type", Conversions.ToInteger(m_ItemType).ToString());
                AddAttribute(doc, node, "id", Name);
                return node;
            }
        }

        /// <summary>
        /// Node wrapping one graph item. ParentObjects are items whose output feeds this one and
        /// ChildObjects are items this one feeds. Equality is by reference, so two nodes wrapping
        /// items with the same ID are still distinct nodes.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{Obj.ID}")]
        private sealed class LinkedObject
        {
            private DependencyObjectBase m_Object;
            /// <summary>
            /// Set once AddObjectTree has placed the node in the ordered list, so a node reached
            /// through several paths is placed only once.
            /// </summary>
            private bool m_IsAdded;
            /// <summary>
            /// Distance from the nearest root, assigned by SortByDepth; roots get 0.
            /// </summary>
            private int m_Depth;
            private List<LinkedObject> m_ParentObjects;
            private List<LinkedObject> m_ChildObjects;

            public LinkedObject(DependencyObjectBase obj)
            {
                m_Object = obj;
                IsAdded = false;
                m_ParentObjects = new List<LinkedObject>();
                m_ChildObjects = new List<LinkedObject>();
            }

            public DependencyObjectBase Obj
            {
                get
                {
                    return m_Object;
                }
            }

            public bool IsAdded
            {
                get
                {
                    return m_IsAdded;
                }
                set
                {
                    m_IsAdded = value;
                }
            }

            public int Depth
            {
                get
                {
                    return m_Depth;
                }
                set
                {
                    m_Depth = value;
                }
            }

            public List<LinkedObject> ParentObjects
            {
                get
                {
                    return m_ParentObjects;
                }
            }

            public List<LinkedObject> ChildObjects
            {
                get
                {
                    return m_ChildObjects;
                }
            }
        }

        /// <summary>
        /// Cell = -1
        /// Grid = 0
        /// AnalysisComponent = 1
        /// Combobox = 2
        /// ValidationList = 3
        /// QueryTable = 4
        /// DimensionSlicer = 5
        /// Map = 6
        /// Table = 7
        /// QueryGenerator = 8
        /// SmallMultipleChart = 9
        /// Label = 10
        /// FreestyleReport = 11
        /// </summary>
        private enum DependentItemType
        {
            Cell = -1,
            Grid = 0,
            AnalysisComponent = 1,
            Combobox = 2,
            ValidationList = 3,
            QueryTable = 4,
            DimensionSlicer = 5,
            Map = 6,
            Table = 7,
            QueryGenerator = 8,
            SmallMultipleChart = 9,
            Label = 10,
            FreestyleReport = 11
        }

        /// <summary>
        /// Items collected by Check; Sort replaces the list with the ordered items, including the
        /// precedent cells it adds.
        /// </summary>
        private List<DependencyChecker.DependencyObjectBase> m_SortableObjects;
        /// <summary>
        /// Ordered nodes from the last Sort; GetDependencyRelations walks them.
        /// </summary>
        private List<DependencyChecker.LinkedObject> m_LinkedObjects;
        private List<DependencyChecker.DependencyObjectBase> SortableObjects
        {
            get
            {
                return m_SortableObjects;
            }
        }
        private List<DependencyChecker.LinkedObject> LinkedObjects
        {
            get
            {
                return m_LinkedObjects;
            }
        }

        /// <summary>
        /// Wraps each item in a node and adds precedent-cell nodes for its sources. It links every
        /// ordered pair that Intersects accepts, logs any circular reference, places each node
        /// after its ancestors, and orders the nodes by depth. A cycle is only logged and does not
        /// stop the sort. Both m_LinkedObjects and m_SortableObjects are replaced with the ordered
        /// result.
        /// </summary>
        private bool Sort(ref string ErrorMessage)
        {
            // 1. Iterate over each object in the sortablelist of objectbase
            // 2. Create a linked list that relates each object to its dependency
            //    for each object, iterate over its sources, and find any matching intersections
            //    with another object

            List<LinkedObject> LinkedObjects = new List<LinkedObject>();

            //1&2
            var KnownPrecedents = new Dictionary<string, string>();
            foreach (var o in m_SortableObjects)
            {
                LinkedObject lo = new LinkedObject(o);
                LinkedObjects.Add(lo);

                //Add Precedent cells - we need this for the circular reference check
                AddPrecedentCells(LinkedObjects, lo, KnownPrecedents);
            }

            //Self is excluded
            foreach (LinkedObject obj in LinkedObjects)
            {
                // The check runs both ways for every pair, so n nodes cost about n² Intersects
                // calls, each possibly querying Excel.
                foreach (LinkedObject objT in LinkedObjects)
                {
                    if (!obj.Equals(objT) && Intersects(obj, objT))
                    {
                        // An edge runs from obj to objT: objT reads what obj writes, or a report
                        // link goes from obj to objT.
                        obj.ChildObjects.Add(objT);
                        objT.ParentObjects.Add(obj);
                    }
                }
            }

            //3
            string retError = null;
            foreach (LinkedObject obj in LinkedObjects)
            {
                // A new visited list per start node, so paths explored from one origin do not hide
                // cycles found from another.
                List<string> visitedItems = new List<string>();
                if (IsCircularReference(obj, obj, visitedItems, true, ref retError))
                {
                    Logging.Log("Circular Reference : " + retError);
                }
            }
            //4
            List<LinkedObject> SortedLinkedObjects = new List<LinkedObject>();
            foreach (LinkedObject obj in LinkedObjects)
            {
                // Ancestors are placed before each node. Nodes already placed are skipped via
                // IsAdded, so the result holds each node once.
                AddObjectTree(SortedLinkedObjects, obj, new List<LinkedObject>());
            }

            SortByDepth(SortedLinkedObjects);

            List<DependencyObjectBase> SortedDependents = new List<DependencyObjectBase>();
            foreach (LinkedObject lo in SortedLinkedObjects)
            {
                SortedDependents.Add(lo.Obj);
            }

            // From here on GetDependencyRelations and GetDependencyOrderXml see the ordered lists.
            m_LinkedObjects = SortedLinkedObjects;
            m_SortableObjects = SortedDependents;
            return true;
        }

        /// <summary>
        /// For each source range of lo's item that has not been seen before, makes a DependentCell
        /// whose target is that range and whose source is rng.Precedents. Example: a grid reads
        /// Sheet1!$B$2, B2 holds =C2*2, and C2 is a combo's linked cell. The combo's target C2
        /// meets the cell node's source, and the node's target B2 meets the grid's source, so the
        /// chain combo → cell → grid appears. Without these nodes, items linked only through
        /// formulas would never meet.
        /// </summary>
        private void AddPrecedentCells(List<LinkedObject> objs, LinkedObject lo, Dictionary<string, string> KnownPrecedents)
        {
            //Needed to make sure we didnt depend solely on validation columns (as an example)

            Logging.Log("Summary for " + lo.Obj.ItemType.ToString() + "-" + lo.Obj.ID + " - " + lo.Obj.Sources.Count + " Sources, " + lo.Obj.Targets.Count + " Targets");
            // This loop only logs the targets; they are not changed.
            foreach (Microsoft.Office.Interop.Excel.Range rng in lo.Obj.Targets)
            {
                string sAddr = rng.Worksheet.Name + "!" + rng.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                Logging.Log("Target for " + lo.Obj.ItemType.ToString() + "-" + lo.Obj.ID + " - " + sAddr);
            }
            foreach (Microsoft.Office.Interop.Excel.Range rng in lo.Obj.Sources)
            {
                string sAddr = rng.Worksheet.Name + "!" + rng.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                Logging.Log("Source for " + lo.Obj.ItemType.ToString() + "-" + lo.Obj.ID + " - " + sAddr);
                // The address includes the sheet name, so equal addresses on different sheets are
                // kept apart.
                if (KnownPrecedents.ContainsKey(sAddr) == false)
                {
                    //Get precedent pane
                    bool bContinue = true;
                    DependentCell depItem = new DependentCell();
                    depItem.Address = sAddr;
                    depItem.Targets.Add(rng);
                    string adr = null;
                    try
                    {
                        // Precedents throws when the range holds no formulas that refer to other
                        // cells. No node is made then, because a range of constants depends on
                        // nothing.
                        var rngSrc = rng.Precedents;
                        adr = rngSrc.Worksheet.Name + "!" + rngSrc.get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                        depItem.Sources.Add(rngSrc);
                        Logging.Log("Precedent for range " + sAddr + " - " + adr);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        //Microsoft stipulates that precedents are not available when they
                        //are strings (which is true). So we can exclude them from the list
                        ProjectData.SetProjectError(ex);
                        bContinue = false;
                        ProjectData.ClearProjectError();
                    }
                    // Recorded even when Precedents failed, with a null value, so the same address
                    // is not queried again for a later item.
                    KnownPrecedents.Add(sAddr, adr);
                    if (bContinue)
                    {
                        LinkedObject loFrom = new LinkedObject(depItem);
                        // Appended to the node list while Sort is looping over m_SortableObjects.
                        // This does not disturb that loop, and these nodes take part in the
                        // pairwise linking that follows.
                        objs.Add(loFrom);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps each item's XML, in the current SortableObjects order, under a new "dependencies"
        /// element. After Sort that order runs from roots toward dependents.
        /// </summary>
        private XmlElement GetDependencyOrderXml(XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("dependencies");
            foreach (var item in SortableObjects)
            {
                root.AppendChild(item.GetXml(doc));
            }
            return root;
        }

        /// <summary>
        /// Depth is 1 plus the largest parent depth, and 0 for a node without parents. For A→B, A→C
        /// and B→C, A gets 0, B gets 1 and C gets 2. Parents are read in list order, so a parent
        /// placed later (possible only inside a cycle) still holds its earlier Depth. List.Sort is
        /// not stable, so nodes with equal depth have no guaranteed relative order.
        /// </summary>
        private void SortByDepth(List<LinkedObject> SortedLinkedObjects)
        {
            //Sort them
            int iDepth;
            foreach (LinkedObject lo in SortedLinkedObjects)
            {
                iDepth = -1;
                foreach (LinkedObject loP in lo.ParentObjects)
                {
                    iDepth = Math.Max(iDepth, loP.Depth);
                }
                lo.Depth = iDepth + 1;
            }
            SortedLinkedObjects.Sort((LinkedObject o1, LinkedObject o2) => o1.Depth.CompareTo(o2.Depth));
        }

        /// <summary>
        /// Depth-first over parents: all of a node's ancestors are added before the node itself,
        /// giving an order where producers precede consumers when there is no cycle. Each recursive
        /// call gets its own copy of visitedObjects, which stops loops along one path. An ancestor
        /// reached by several paths is walked again each time, but IsAdded keeps it to a single
        /// entry.
        /// </summary>
        private void AddObjectTree(List<LinkedObject> LinkedObjects, LinkedObject obj, List<LinkedObject> visitedObjects)
        {
            foreach (var objChld in obj.ParentObjects)
            {
                if (visitedObjects.Contains(objChld) == false)
                {
                    visitedObjects.Add(objChld);
                    AddObjectTree(LinkedObjects, objChld, new List<LinkedObject>(visitedObjects));
                }
            }

            //Add Self
            if (obj.IsAdded == false)
            {
                LinkedObjects.Add(obj);
                obj.IsAdded = true;
            }
        }

        /// <summary>
        /// Walks ChildObjects depth-first from WalkFrom. It reports a cycle when it reaches Origin
        /// again or any ID already on the current path, so a loop that does not pass through Origin
        /// is also reported. IDs are compared as strings, so two items with the same ID count as
        /// the same step. It returns at the first cycle found. retError is built innermost step
        /// first, and the top level appends Origin's target address.
        /// </summary>
        private bool IsCircularReference(LinkedObject Origin, LinkedObject WalkFrom, List<string> visitedItems, bool IsTopLevel, ref string retError)
        {
            //Check for circular reference

            visitedItems.Add(WalkFrom.Obj.ID);

            bool bRetVal = false;
            foreach (var objChldLn in WalkFrom.ChildObjects)
            {
                //Check Origin is in this region...

                if (objChldLn.Equals(Origin) | visitedItems.Contains(objChldLn.Obj.ID))
                {
                    retError += objChldLn.Obj.ItemType.ToString() + " from ";
                    // An item without sources (a label has none only if it has no driving cells)
                    // shows "???" instead of an address.
                    if (objChldLn.Obj.Sources.Count == 0)
                    {
                        retError += "???";
                    }
                    else
                    {
                        retError += objChldLn.Obj.Sources[0].get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                    }
                    bRetVal = true;
                }
                else if (IsCircularReference(Origin, objChldLn, visitedItems, false, ref retError))
                {
                    retError += "\\nreferences " + objChldLn.Obj.ItemType.ToString() + " from ";
                    if (objChldLn.Obj.Sources.Count == 0)
                    {
                        retError += "???";
                    }
                    else
                    {
                        retError += objChldLn.Obj.Sources[0].get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                    }
                    bRetVal = true;
                }

                // Stops scanning the remaining children as soon as one branch closed a cycle; the
                // visited entry is then left in place, which does no harm because each origin gets
                // a fresh list.
                if (bRetVal)
                {
                    if (IsTopLevel)
                    {
                        retError += "\\nreferences " + Origin.Obj.ItemType.ToString() + " to ";
                        if (Origin.Obj.Targets.Count == 0)
                        {
                            retError += "???";
                        }
                        else
                        {
                            retError += Origin.Obj.Targets[0].get_Address(Missing.Value, Missing.Value, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
                        }
                    }
                    return bRetVal;
                }
            }
            // Removed on the way back so sibling branches may pass through this item again without
            // counting as a cycle.
            visitedItems.Remove(WalkFrom.Obj.ID);

            return bRetVal;
        }

        /// <summary>
        /// Two ways to make oFrom a parent of oTo. The first is model links: a report link from
        /// oFrom's ID to oTo's ID that is a SqlQueryLink or carries a Value or MapObjectValue link
        /// item. The second is range overlap: any target range of oFrom meeting any source range of
        /// oTo. For example, a grid writing Sheet1!A1:D10 and a combo reading Sheet1!B2:B5 overlap,
        /// so the grid becomes the combo's parent.
        /// </summary>
        private bool Intersects(LinkedObject oFrom, LinkedObject oTo)
        {

            //This is where we're going to determine whether objects intersect on a model basis
            //rather than in pure excel.

            var query = from gl in TalmeVioWorkbook.ReportLinks
                        where gl.SourceID.ToString() == oFrom.Obj.ID && gl.DestinationID.ToString() == oTo.Obj.ID
                        select gl;
            var sqlQueryLink = query.OfType<SqlQueryLink>();
            var linkedItems = from link in query
                              from gdl in link.Links
                              select new { link, gdl };
            var filteredLinkedItems = from b in linkedItems
                                      where b.gdl.LinkType == ReportObjectLinkItemType.Value || b.gdl.LinkType == ReportObjectLinkItemType.MapObjectValue
                                      select b.link;

            if (sqlQueryLink.Any() || filteredLinkedItems.Any())
            {
                return true;
            }

            foreach (Microsoft.Office.Interop.Excel.Range rngF in oFrom.Obj.Targets)
            {
                foreach (Microsoft.Office.Interop.Excel.Range rngT in oTo.Obj.Sources)
                {
                    if (Intersects(rngF, rngT))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when both ranges exist, sit on sheets with exactly the same name (a binary
        /// comparison) and Excel's Intersect returns a non-empty range. Ranges on different sheets
        /// return false before Excel is asked. An error from Intersect is treated as no overlap.
        /// </summary>
        private bool Intersects(Microsoft.Office.Interop.Excel.Range rFrom, Microsoft.Office.Interop.Excel.Range rTo)
        {
            // Excel will return 'Nothing' for formula strings on intersect

            Microsoft.Office.Interop.Excel.Range rIntersect = null;
            try
            {
                if (rFrom == null | rTo == null)
                {
                    return false;
                }
                if (Operators.CompareString(rFrom.Worksheet.Name, rTo.Worksheet.Name, false) != 0)
                {
                    return false;
                }
                try
                {
                    rIntersect = App.Intersect(rFrom, rTo,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                        Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    rIntersect = null;
                    ProjectData.ClearProjectError();
                }
                if (rIntersect == null || rIntersect.Count == 0)
                {
                    return false;
                }
                return true;
            }
            finally
            {
                // Only the temporary intersection range is released here; rFrom and rTo belong to
                // the items and stay alive.
                if (rIntersect != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rIntersect);
                    rIntersect = null;
                }
            }
        }

        #endregion


        #region Dependency Tree Code

        /// <summary>
        /// Fills DependencyTree with items that have no ancestors or descendants: workbook-level
        /// slicers with a null sheet, then each sheet's slicers, then per sheet its query
        /// generators, grids, tables and small multiple charts. It ignores IsManual and needs only
        /// the model workbook, so the two-argument constructor is enough.
        /// </summary>
        public void GetDefaultDependencyRelationsXml()
        {
            // This simply creates the nodes without relationhips keyed off worksheets and their contents.
            // No optimisation takes place here. This is basically the extended definition of the dependency tree.
            _Wb.DependencyTree.Clear();

            foreach (var slicer in _Wb.DimensionSlicers)
                _Wb.DependencyTree.Add(new DependentItem()
                {
                    ItemType = DependentItem.ItemTypes.DimensionSlicer,
                    SheetName = null, // unnecessary
                    ID = slicer.Slicer.Guid.ToString()
                });

            foreach (var ws in _Wb.Worksheets)
            {
                // The slicers are work sheet based...
                foreach (var slicer in ws.DimensionSlicers)
                    _Wb.DependencyTree.Add(new DependentItem()
                    {
                        ItemType = DependentItem.ItemTypes.DimensionSlicer,
                        SheetName = ws.Name,
                        ID = slicer.Guid.ToString()
                    });
            }

            foreach (var ws in _Wb.Worksheets)
            {
                foreach (var qrygen in ws.QueryGenerators)
                    _Wb.DependencyTree.Add(new DependentItem()
                    {
                        ItemType = DependentItem.ItemTypes.QueryGenerator,
                        SheetName = ws.Name,
                        ID = qrygen.Guid.ToString()
                    });

                // Grids
                foreach (var grd in ws.Grids)
                    _Wb.DependencyTree.Add(new DependentItem()
                    {
                        ItemType = DependentItem.ItemTypes.Grid,
                        SheetName = ws.Name,
                        ID = grd.Guid.ToString()
                    });

                // Tables
                foreach (var table in ws.Tables)
                    _Wb.DependencyTree.Add(new DependentItem()
                    {
                        ItemType = DependentItem.ItemTypes.Table,
                        SheetName = ws.Name,
                        ID = table.Guid.ToString()
                    });

                foreach (var smlMChrt in ws.SmallMultipleCharts)
                    _Wb.DependencyTree.Add(new DependentItem()
                    {
                        ItemType = DependentItem.ItemTypes.SmallMultipleChart,
                        SheetName = ws.Name,
                        ID = smlMChrt.Guid.ToString()
                    });
            }

        }


        /// <summary>
        /// Computes the relations first. If the tree is manual, it marks ancestors and descendants
        /// as not loaded and leaves the tree's items untouched. Otherwise it clears the tree and
        /// adds one item per node, precedent cells included, each carrying its full ancestor and
        /// descendant lists.
        /// </summary>
        private void GetDependencyRelationsXml()
        {
            // The dependency tree (such as it is), is based on a specific instance of a model and so identifies the precise relaionships between things that are in use for that session. 
            // Whilst this can be problematic, its used when the admin tool executes queries etc. as we don't want to inadvertently run 
            // every single query just to be safe. Just the ones that are needed (or will definitely be needed).
            // By wrapping a <DependencyTree> tag around the results of this method, you will get the data set which is executed by the admin tool. 

            Dictionary<LinkedObject, RelatedObjects> treeDependencies = GetDependencyRelations();

            if (_Wb.DependencyTree.IsManual)
            {
                _Wb.DependencyTree.HasLoadedAncestors = false;
                _Wb.DependencyTree.HasLoadedDescendants = false;
                return;
            }

            _Wb.DependencyTree.HasLoadedAncestors = true;
            _Wb.DependencyTree.HasLoadedDescendants = true;

            #region TalmeVio 5.0 implementation


            _Wb.DependencyTree.Clear();

            foreach (KeyValuePair<LinkedObject, RelatedObjects> keyValuePair in treeDependencies)
            {
                LinkedObject loChild = keyValuePair.Key;
                RelatedObjects relatedObjects = keyValuePair.Value;

                // The cast from DependentItemType to DependentItem.ItemTypes relies on the two
                // enums sharing numeric values, Cell = -1 included.
                DependentItem item = new DependentItem { ItemType = (DependentItem.ItemTypes)loChild.Obj.ItemType, ID = loChild.Obj.ID, SheetName = loChild.Obj.SheetName };

                foreach (LinkedObject loParent in relatedObjects.Ancestors)
                {
                    DependentItem.DependentItemAncestor ancestor = new DependentItem.DependentItemAncestor { ItemType = (DependentItem.ItemTypes)loParent.Obj.ItemType, ID = loParent.Obj.ID, SheetName = loParent.Obj.SheetName };
                    // True when the ancestor is an immediate parent, false when it is reached only
                    // through other items.
                    ancestor.IsDirectRelation = keyValuePair.Key.ParentObjects.Contains(loParent);
                    item.Ancestors.Add(ancestor);
                }

                foreach (LinkedObject loChild2 in relatedObjects.Descendants)
                {
                    DependentItem.DependentItemDescendant descendant = new DependentItem.DependentItemDescendant { ItemType = (DependentItem.ItemTypes)loChild2.Obj.ItemType, ID = loChild2.Obj.ID, SheetName = loChild2.Obj.SheetName };
                    // True when the descendant is an immediate child, false when it is reached
                    // only through other items.
                    descendant.IsDirectRelation = keyValuePair.Key.ChildObjects.Contains(loChild2);
                    item.Descendants.Add(descendant);
                }

                _Wb.DependencyTree.Add(item);

            }


            #endregion

        }


        /// <summary>
        /// For every ordered node, collects all ancestors and all descendants it can reach. The
        /// dictionary is keyed by node reference, so nodes wrapping equal IDs stay separate.
        /// </summary>
        private Dictionary<LinkedObject, RelatedObjects> GetDependencyRelations()
        {
            // Used by other methods, this dictates the children objects and a collection of direct relationships below it...
            Dictionary<LinkedObject, RelatedObjects> ancestorRelations = new Dictionary<LinkedObject, RelatedObjects>();

            foreach (LinkedObject linkedObject in LinkedObjects)
            {
                RelatedObjects relatedObjects = new RelatedObjects();
                GetAncestorRequirementsRec(linkedObject, relatedObjects.Ancestors, new List<LinkedObject>());
                GetDescendantRequirementsRec(linkedObject, relatedObjects.Descendants, new List<LinkedObject>());
                ancestorRelations.Add(linkedObject, relatedObjects);
            }

            return ancestorRelations;
        }

        /// <summary>
        /// Recurses into each parent before adding it, so farther ancestors come before nearer
        /// ones. For A→B→C, C's list becomes [A, B]. visitedObjects is copied per branch, so only
        /// loops along the current path are stopped, and the Contains check keeps each ancestor
        /// once. Inside a cycle a node can appear in its own ancestor list.
        /// </summary>
        private void GetAncestorRequirementsRec(DependencyChecker.LinkedObject childObject, List<DependencyChecker.LinkedObject> ancestors, List<DependencyChecker.LinkedObject> visitedObjects)
        {
            // Determine which items are required for this item to work...

            foreach (LinkedObject parentObject in childObject.ParentObjects)
            {
                if (visitedObjects.Contains(parentObject) == false)
                {
                    visitedObjects.Add(parentObject);
                    GetAncestorRequirementsRec(parentObject, ancestors, new List<LinkedObject>(visitedObjects));
                }

                if (ancestors.Contains(parentObject) == false)
                {
                    ancestors.Add(parentObject);
                }
            }

            return;
        }

        /// <summary>
        /// Adds each child before recursing into it, so nearer descendants come before farther
        /// ones. For A→B→C, A's list becomes [B, C]. It uses the same per-branch copy of
        /// visitedObjects and the same duplicate check as the ancestor walk.
        /// </summary>
        private void GetDescendantRequirementsRec(LinkedObject childObject, List<LinkedObject> descendants, List<LinkedObject> visitedObjects)
        {
            // Determine which items require this item to work...

            foreach (LinkedObject parentObject in childObject.ChildObjects)
            {
                if (descendants.Contains(parentObject) == false)
                {
                    descendants.Add(parentObject);
                }

                if (visitedObjects.Contains(parentObject) == false)
                {
                    visitedObjects.Add(parentObject);
                    GetDescendantRequirementsRec(parentObject, descendants, new List<LinkedObject>(visitedObjects));
                }
            }
        }

        /// <summary>
        /// Object containing direct relationships to a specfic item
        /// </summary>
        private sealed class RelatedObjects
        {
            public RelatedObjects()
            {
                m_Ancestors = new List<LinkedObject>();
                m_Descendants = new List<LinkedObject>();
            }

            public List<LinkedObject> Ancestors { get { return m_Ancestors; } }
            public List<LinkedObject> Descendants { get { return m_Descendants; } }

            private List<LinkedObject> m_Ancestors;
            private List<LinkedObject> m_Descendants;

        }



        #endregion

        #region Setproperty Code

        /// <summary>
        /// Finds cells whose formulas contain "xl3setproperty". It keeps those with a formula whose
        /// arguments the workbook's ArgumentSniffer can read. Each one is recorded under its
        /// sheet's "functions" element with the object type (lowercased), the object ID and the
        /// property name.
        /// </summary>
        public void AddSetPropertyRequirements(System.Xml.XmlDocument doc, Dictionary<string, System.Xml.XmlElement> dictSheetNameToElement)
        {
            foreach (TalmeVio.Excel.Model.Range cell in TalmeVioWorkbook.FindAll("xl3setproperty", Microsoft.Office.Interop.Excel.XlFindLookIn.xlFormulas, Microsoft.Office.Interop.Excel.XlLookAt.xlPart, false))
            {
                string propObjType = null;
                string propObjID = null;
                string propProperty = null;

                // Certain types of function cannot be implemented by the cell copy method
                // Therefore we store information about cells which require some special functionality so the 
                // model can return more appropriate information when required

                if (cell.HasFormula && TalmeVioWorkbook.ArgumentSniffer.EvaluateXL3SetPropertyArguments(cell, out propObjType, out propObjID, out propProperty))
                {
                    propObjType = propObjType.ToLower();
                    DependencyChecker.AddFunctionToSheet(doc, dictSheetNameToElement, cell, "xl3setproperty", new Dictionary<string, string>() { { "objecttype", propObjType }, { "objectid", propObjID }, { "property", propProperty } });                    
                }
            }
        }

        /// <summary>
        /// Records each formula cell containing "subtotal(" under its sheet's "functions" element.
        /// The ignorehidden flag is set when the function number is three digits starting with 1.
        /// SUBTOTAL(109,A1:A9) gives true, while SUBTOTAL(9,...) and SUBTOTAL(10,...) give false
        /// because a non-digit follows. With several SUBTOTAL calls in one formula, any match sets
        /// the flag.
        /// </summary>
        public void AddSubtotalRequirements(XmlDocument doc, Dictionary<string, XmlElement> dictSheetNameToElement)
        {
            foreach (TalmeVio.Excel.Model.Range cell in TalmeVioWorkbook.FindAll("subtotal(", XlFindLookIn.xlFormulas, XlLookAt.xlPart, false))
            {             
                if (cell.HasFormula)
                {
                    bool ignoreHidden = Regex.IsMatch(cell.Formula, @"subtotal\(\s*1[0-9]{2}", RegexOptions.IgnoreCase);
                    AddFunctionToSheet(doc, dictSheetNameToElement, cell, "subtotal", new Dictionary<string, string>() { { "ignorehidden", SerialisableObject.BoolToString(ignoreHidden) } });
                }
            }
        }

        /// <summary>
        /// Convenience overload that takes the sheet, row, column and formula from the model cell.
        /// </summary>
        public static void AddFunctionToSheet(XmlDocument doc, Dictionary<string, XmlElement> dictSheetNameToElement, TalmeVio.Excel.Model.Range cell, string funcName, Dictionary<string, string> props)
        {
            AddFunctionToSheet(doc, dictSheetNameToElement, cell.Worksheet.Name, cell.Row, cell.Column, cell.Formula, funcName, props);
        }

        /// <summary>
        /// Appends an element named funcName, with row, col and formula attributes plus any extra
        /// props, under the sheet's "functions" child. The child is created on first use. The sheet
        /// must already be in dictSheetNameToElement. SetAttribute replaces existing values, so a
        /// prop named row, col or formula would override the cell's own value.
        /// </summary>
        public static void AddFunctionToSheet(XmlDocument doc, Dictionary<string, XmlElement> dictSheetNameToElement, string sheet, int row, int col, string formula, string funcName, Dictionary<string, string> props)
        {
            XmlElement ignoredCellsParent;
            XmlElement sheetElement = dictSheetNameToElement[sheet];

            ignoredCellsParent = (XmlElement)sheetElement.SelectSingleNode("functions");

            if (ignoredCellsParent == null)
            {
                ignoredCellsParent = doc.CreateElement("functions");
                sheetElement.AppendChild(ignoredCellsParent);
            }

            XmlElement ignoreElement = doc.CreateElement(funcName);
            ignoreElement.SetAttribute("row", Conversions.ToString(row));
            ignoreElement.SetAttribute("col", Conversions.ToString(col));
            ignoreElement.SetAttribute("formula", formula);

            if (props != null)
            {
                foreach (var kvp in props)
                {
                    ignoreElement.SetAttribute(kvp.Key, kvp.Value);
                }
            }

            ignoredCellsParent.AppendChild(ignoreElement);
        }


        #endregion


        #region DependencyXML for workbook caching

        /// <summary>
        /// Copies the dependency xml back to the model, so that its ready for XmlWorkbook caching
        /// </summary>
        /// <param name="doc">Xml that will be carried over to the model</param>
        public void CopyDependencyXml(XmlDocument doc, XmlElement root, Dictionary<string, XmlElement> dictSheetNameToElement)
        {
            ReplaceElement(doc, _Wb.DependencyTree.Xml, root);

            foreach (var ws in _Wb.Worksheets)
            {
                ReplaceElement(doc, ws.RequiredObjects.Xml, dictSheetNameToElement[ws.Name]);
            }
        }

        /// <summary>
        /// Parses xml, imports its root element into doc, and swaps it for elParent's first child
        /// with the same element name. elParent is expected to already hold such a child for the
        /// replacement to take place.
        /// </summary>
        private static void ReplaceElement(XmlDocument doc, string xml, XmlElement elParent)
        {
            XmlDocument dependencyDocument = new XmlDocument();
            dependencyDocument.LoadXml(xml);
            XmlElement importedNode = (XmlElement)doc.ImportNode(dependencyDocument.DocumentElement, true);
            XmlElement replacedNode = (XmlElement)elParent.SelectSingleNode(dependencyDocument.DocumentElement.Name);
            elParent.ReplaceChild(importedNode, replacedNode);
        }


        #endregion

    }
}
