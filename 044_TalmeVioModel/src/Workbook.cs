/*
 * Holds the abstract workbook model that each spreadsheet object model derives from, and turns the
 * workbook's stored definition XML back into live objects. Ranges are written as "range" elements
 * by WriteRangeElement and read back through ReadCustomXml. ReadCustomXml maps element names, and
 * for most families the "type" attribute, to variables, selection items, tables, alias generators
 * and worksheet ranges. Elements from version 5 books set the V5Book flag and queue actions with
 * AddFixup, so their lookups of measures, sorting and attributions happen after reading rather
 * than at the element. CompleteV5Conversion runs those actions in order before the book-wide
 * conversion, and AttachSpreadsheetObjects then binds parameters, viewports and dashboard items to
 * the workbook.
 */
using SystemTimer = System.Timers.Timer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Xml;
using System.Drawing;
using TalmeVio.Xml.Serialization;
using TalmeVio.Data;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.Data.ReportDefinition;
using System.Security;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Extensions;
using TalmeVio.Collections;
using TalmeVio.Model.CubeComments;
using TalmeVio.Data.Alias;

namespace TalmeVio.Model
{
    [DebuggerDisplay("Name = {Name}")]
    public abstract partial class Workbook : SerialisableObject // must be derived from SerialisableObject because Parameters are in it
						            , IDisposable
						            , IWorkbook
    {
	/// <summary>
	/// Set by ReadCustomXml when it reads an element found in version 5 books, such as user slices,
	/// cell formatting, members, sort settings, tags or linked grids. CompleteV5Conversion runs the
	/// book-wide conversion only when this flag is set.
	/// </summary>
	protected bool V5Book;
	/// <summary>
	/// Actions queued by AddFixup while reading. The list is null until the first action is queued,
	/// and ExecuteV5Fixups sets it back to null after running them.
	/// </summary>
	List<Action> V5BookFixups;
	/// <summary>
	/// Cell formats from a "cellformatting" element; a later such element replaces the collection
	/// an earlier one produced.
	/// </summary>
	CellFormatCollection V5CellFormats;
        /// <summary>
        /// Text content of a "cellformat" element, kept as a plain string.
        /// </summary>
        string V5GridTheme;

        public const string ExcelAddinFunctionPrefix = "_xll";
        public const string ExcelComXL4FunctionPrefix = "TalmeVio.Excel.Addin.FunctionsXL4";

        public const string SlicerOutputSheetName = "TalmeVioSlicerSelections";

        public const string TalmeVioXMLSheet = "@@TALMEVIODEFS@@";
        public const string TalmeVioXMLSheetV5 = "@@XL3REPORTDEFS@@";
        public const string TalmeVioXMLSheetV5Renamed = "@@XL3REPORTDEFS@@_V5";
        public const string TalmeVioTrendlineCalcSheet = "@@XL3TRENDLINES@@";
        public const string TalmeVioPicklistSheet = "@@TALMEVIOPICKLISTS@@";
        public const string TalmeVioWorkAreaSheet = "@@TALMEVIOWORKAREA@@";


        const string XL3FormatSheetName = "TalmeVioFormats";  // These names are not allowed to be more than 31 chars long
        const string DorriliaFormatSheetName = "DorriliaXLFormats";
        const string XL3BusinessRuleSheetName = "TalmeVioBusinessRules";
        const string DorriliaBusinessRuleSheetName = "DorriliaXLBusinessRules";

        /// <summary>
        /// The four stores below share row 0 and sit in consecutive columns 0 to 3: the main
        /// definition XML, the refresh formulae, the cube data, then the backup copy of the XML.
        /// Moving one column can make two stores land in the same cell.
        /// </summary>
        public const int WorkbookXmlStartColumn = 0;  // This is the excel cell where the main TalmeVio Xml will go
        public const int WorkbookXmlStartRow = 0;

        public const int RefreshFormulaeStartColumn = 1; // This is the excel cell where the private xml for refreshable things will go
        public const int RefreshFormulaeStartRow = 0;

        public const int CubeDataStartColumn = 2; // This is the excel cell where the hidden cube data will go
        public const int CubeDataStartRow = 0;

        public const int WorkbookXmlBackupStartColumn = 3;  // This is the excel cell where a backup of the xml will go
        public const int WorkbookXmlBackupStartRow = 0;
        
        /// <summary>
        /// Three distinct values, 0 to 2, for what is done with the backup XML cell.
        /// </summary>
        public const int WorkbookXmlBackup_Leave = 0;
        public const int WorkbookXmlBackup_Restore = 1;
        public const int WorkbookXmlBackup_Clear = 2;



        protected TalmeVioLogger _logger;
        protected DataEngine DataEngine;

        SerialisableDictionary<string, string> _customProperties;
	public const string UserAspectsFilename = "useraspects.xml";
        bool updatedFormatsDuringSuspension = false;
        const char _legalCharacterReplacement = '_';
        /// <summary>
        /// Excel limits a worksheet name to 31 characters, the same bound noted above for the
        /// format and business rule sheet names.
        /// </summary>
        const int _sheetNameMaximumLength = 31;

        /// <summary>
        /// Extensions are keyed by Guid, so at most one extension is held per Guid.
        /// </summary>
        protected Dictionary<Guid, IWorkbookExtension> _extensions = new Dictionary<Guid, IWorkbookExtension>();

        EventHandler iworkbook_open;
        EventHandler iworkbook_close;
        EventHandler iworkbook_beforecalculate;
        EventHandler iworkbook_afterfirstcalculatepass;
        EventHandler iworkbook_aftercalculate;
        EventHandler<ConnectionChangedEventArgs> iworkbook_connectionschanged;
        EventHandler<ToolbarButtonClickEventArgs> iworkbook_toolbarbuttonclick;

        // Must now be overloaded by Object model derived class
        protected abstract Range GetRangeWhileLoading(string sheetName, string address,string  name, Name.Scopes scope, bool useRangeAbs);
        protected abstract DetachedRange GetDetachedRange(Func<Range> attach);
        /// <summary>
        /// Method is used to determine whether partial range merges are unmerged cell by cell, to allow
        /// object models to bypass this
        /// </summary>
        public abstract bool MustUnmergePartialMergesCellByCell { get; }


        /// <summary>
        /// Writes one "range" element whose attributes ReadCustomXml reads back in its "range"
        /// case. A valid range gets its worksheet and address, plus rangename and rangenamescope
        /// when it is named. An invalid range that still has a name is written by name only, so it
        /// can be found again by that name on load. Anything else, null included, is written with
        /// the address "#REF!". For example, a valid range named Total gets worksheet, address,
        /// rangename Total, and its scope as an integer.
        /// </summary>
        public static void WriteRangeElement(XmlWriter writer, Range rng, bool useRangeAbs = false) {
            writer.WriteStartElement("range");

            if (rng != null && rng.IsValid)
            {
                writer.WriteAttributeString("worksheet", rng.Worksheet.Name);
	        // With useRangeAbs the address keeps the range's own absolute flags and sheet-name
	        // setting, and the flag is written so the reader can pass it back to
	        // GetRangeWhileLoading. Without it the address is fully absolute and includes the
	        // sheet name.
	        if (useRangeAbs)
		{
	                writer.WriteAttributeString("useRangeAbs", SerialisableObject.BoolToString(true));
	                writer.WriteAttributeString("address", rng.GetAddress(rng.RowAbsolute,rng.ColumnAbsolute,rng.SheetNameInAddress));
		}
	        else
	                writer.WriteAttributeString("address", rng.GetAddress(true,true,true));		
                if (!string.IsNullOrEmpty(rng.Name))
                {
                    writer.WriteAttributeString("rangename", rng.Name);
                    writer.WriteAttributeString("rangenamescope", ((int)rng.NameScope).ToString());
                }
            }
            else if (rng != null && !string.IsNullOrEmpty(rng.Name))
            {
                writer.WriteAttributeString("rangename", rng.Name);
                writer.WriteAttributeString("rangenamescope", ((int)rng.NameScope).ToString());
            }
            else
            {
                writer.WriteAttributeString("address", "#REF!");
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Wraps the range element in an element with the given name, which
        /// ReadRangeElementWithName reads back. A null range writes nothing, not even the wrapper.
        /// </summary>
        public static void WriteRangeElementWithName(XmlWriter writer, Range rng, string name) {
            if (rng != null)
            {
                writer.WriteStartElement(name);
                WriteRangeElement(writer, rng);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads a wrapper written by WriteRangeElementWithName. It steps into the wrapper and
        /// hands each child to readUnknownElement, such as ReadCustomXml, whose "range" case
        /// returns the Range. It stops at the first node whose local name is elementName, which is
        /// the wrapper's end tag. readUnknownElement must move the reader past each child, or the
        /// loop never ends. Each non-null result is assigned with as, so a later child that is not
        /// a Range sets the result back to null.
        /// </summary>
        public static Range ReadRangeElementWithName(XmlReader reader, string elementName, Func<XmlReader, object> readUnknownElement) {
            Range rng = null;
            reader.Read(); // move from element to 1st child
            while (reader.LocalName != elementName)
            {
                object attached = readUnknownElement(reader);
                if (attached != null)
                {
                    rng = attached as Range;
                }
            }
            reader.Read(); // move from last child to element end
            return rng;
        }

        /// <summary>
        /// Resolves the range of a loaded object from the worksheet name, address, range name and
        /// scope it read from its own XML. This overload always passes useRangeAbs as false.
        /// </summary>
        protected internal Range GetRangeWhileLoading(IRangeContainer o)
        {
            return GetRangeWhileLoading(o.WorksheetName, o.Address, o.RangeName, o.RangeNameScope, false);
        }


        /// <summary>
        /// Resolves a range known only by its sheet and address. If the address resolves as a
        /// defined name, that name and its scope are passed on, and a worksheet-scoped name
        /// replaces sheetName with the sheet the name belongs to. Otherwise no name is passed and
        /// the scope stays Workbook.
        /// </summary>
        protected internal Range GetRangeWhileLoading(string sheetName, string address)
        {
            string name = null;
            string localsheetName = null;
            Name.Scopes scope = TalmeVio.Model.Name.Scopes.Workbook;
            IName iname;
            if (TalmeVio.Model.Name.TryGetName(this, address, out iname, out localsheetName, out scope))
            {
                name = iname.Name;
                if (scope == TalmeVio.Model.Name.Scopes.Worksheet)
                    sheetName = localsheetName;
            }
            return GetRangeWhileLoading(sheetName, address, name, scope, false);
        }

        /// <summary>
        /// Whether a range can be loaded by its name alone, without its worksheet
        /// </summary>
        protected bool CanLoadNameWithoutSheet(string name, Name.Scopes scope)
        {
            // True only for a non-empty name that is workbook-scoped or contains '!'. For example,
            // "Total" with Workbook scope gives true, "Total" with Worksheet scope gives false,
            // and "Sheet1!Total" with Worksheet scope gives true.
            return !String.IsNullOrEmpty(name) && (scope == TalmeVio.Model.Name.Scopes.Workbook || name.Contains('!'));
        }

        protected abstract void CreateChildObjects(out WorksheetCollection worksheets, out ArgumentSnifferInfo argSniffInfo);

        public abstract Image GetImage(FloatingObjectTypes floatingObjectType, string floatingObjectSheetName, string floatingObjectID, SizeF sizeF);

        public abstract SpreadsheetErrorCodes GetError(object value);
        public abstract void AddTwoPassCell(string Sheet, int Row, int Column, bool supportsArray = false);
        public abstract void ResetTwoPassCells();
        public abstract void DirtyTwoPassCells(out bool AnyCellsDirtied);

        public abstract int ClientDpi { get; }
        public abstract int MicrochartRenderDpi { get; }

        /// <summary>
        /// Builds the object for one element of the definition XML and returns it. It returns null
        /// when the element only changes this workbook or the sender. The detached-element reader
        /// and the data engine are asked first, and either one wins if it recognises the element.
        /// Each object created after that reads its own XML. Objects that hold a range then resolve
        /// it at once from the location they just read, because that location is only known after
        /// ReadXml.
        /// </summary>
        public virtual object ReadCustomXml(ISerialisableObject sender, XmlReader reader)
        {
            object ret; // used for unknowns
            if (DetachedUnknownElementReader.TryReadCustomXml(sender, reader, out ret))
                return ret;

            // The data engine is asked second, so an element that both readers recognise is taken
            // by the detached-element reader.
            if (DataEngine.TryReadCustomXml(sender, reader , out ret))
                return ret;

            // From here the element is identified by its name as written, including any prefix.
            string name = reader.Name;


            switch (name)
            {
                case "customselectionitem":

                    // An unknown type breaks out and returns null without reading the element,
                    // unlike the variable families below, which throw.
                    switch (reader.GetAttribute("type"))
                    {
                        case "rangeselectionitem":
                            var rangeSelection = new RangeSelectionItem(); // must be default constructible
                            rangeSelection.ReadXml(reader);
                            rangeSelection.Range = GetRangeWhileLoading(rangeSelection);
                            return rangeSelection;
                        case "dimensionslicerselectionitem":
                            var dimSlicerSelection = new DimensionSlicerSelectionItem(this);
                            dimSlicerSelection.ReadXml(reader);
                            return dimSlicerSelection;
                        case "smallmultipleselectionitem":
                            var smlmultSelection = new SmallMultipleSelectionItem(this);
                            smlmultSelection.ReadXml(reader);
                            return smlmultSelection;
                        case "dashboardselectionitem":
                            var dashSelection = new DashboardSelectionItem(this);
                            dashSelection.ReadXml(reader);
                            return dashSelection;
                        case "treemapselectionitem":
                            var treeSelection = new TreemapSelectionItem(this);
                            treeSelection.ReadXml(reader);
                            return treeSelection;
                        case "activeslicerselectionitem":
                            var activeCellSelectionItem = new ActiveCellSelectionItem(this);
                            activeCellSelectionItem.ReadXml(reader);
                            return activeCellSelectionItem;
                    }
                    break;
                case "range":
                    {
                        // The scope attribute is read only when a range name is present, and it is
                        // then required: a missing or non-numeric value makes int.Parse throw.
                        // Without a name the scope stays Workbook.
                        string rangeName = reader.GetAttribute("rangename");
                        Name.Scopes scope = TalmeVio.Model.Name.Scopes.Workbook;
                        bool useRangeAbs = false;
			
                        if (!string.IsNullOrEmpty(rangeName))
                        {
                            scope = (Name.Scopes)int.Parse(reader.GetAttribute("rangenamescope"));
                        }
	                // useRangeAbs is optional and defaults to false, which matches
	                // WriteRangeElement, since it writes the attribute only when the flag is set.
	                string strUseRangeAbs=reader.GetAttribute("useRangeAbs");
	                if (!strUseRangeAbs.IsNullOrEmpty())
	                        useRangeAbs=SerialisableObject.IsTrue(strUseRangeAbs);
                        Range rng = GetRangeWhileLoading(reader.GetAttribute("worksheet"), reader.GetAttribute("address"), rangeName, scope , useRangeAbs);
                        // All needed values came from the attributes, so the whole element,
                        // children included, is skipped, leaving the reader after it.
                        reader.Skip();

                        // This range may need defining by name
                        // if so the range name will be an addressable name or will have a scope that is restricted to the worksheet it was selected on

                        return rng;
                    }
                case "rangetable":
                    {
                        // The table reads its XML first, so GetRangeWhileLoading has the
                        // worksheet, address and name the table stored.
                        RangeTable rt = new RangeTable();
                        rt.ReadXml(reader);
                        rt.Range = GetRangeWhileLoading(rt);
                        return rt;
                    }
                case "variable":
                    {
                        // BusinessRuleType is the only known variable type; any other type throws
                        // ArgumentException. The range, cached, array and dimension slicer
                        // families below also throw on an unknown type.
                        switch (reader.GetAttribute("type"))
                        {
                            case "BusinessRuleType":
                                {
                                    RuleTypeVariable item = new RuleTypeVariable();
                                    item.ReadXml(reader);
                                    return item;
                                }
                        }
                    }
                    throw new ArgumentException();
                case "rangevariable":
                    {
                        switch (reader.GetAttribute("type"))
                        {
                            // Each range variable reads its XML first. That supplies the
                            // worksheet, address, name and scope that GetRangeWhileLoading needs,
                            // so the two steps cannot be swapped.
                            case "Int32":
                                {
                                    IntRangeVariable item = new IntRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Double":
                                {
                                    DoubleRangeVariable item = new DoubleRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Boolean":
                                {
                                    BoolRangeVariable item = new BoolRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "String":
                                {
                                    StringRangeVariable item = new StringRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "DateTime":
                                {
                                    DateTimeRangeVariable item = new DateTimeRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Object":
                                {
                                    ObjectRangeVariable item = new ObjectRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "ComparisonOperator":
                                {
                                    ComparisonOperatorRangeVariable item = new ComparisonOperatorRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "SortingDirection":
                                {
                                    SortingDirectionRangeVariable item = new SortingDirectionRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "SearchStringType":
                                {
                                    SearchStringTypeRangeVariable item = new SearchStringTypeRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "BusinessRuleType":
                                {
                                    RuleTypeRangeVariable item = new RuleTypeRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                        }
                    }
                    throw new ArgumentException();
                case "cachedrangevariable":
                    {
                        switch (reader.GetAttribute("type"))
                        {
                            // Cached range variables cover only the five scalar types; the
                            // enum-like forms exist only among the plain range variables.
                            case "Int32":
                                {
                                    IntCachedRangeVariable item = new IntCachedRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Double":
                                {
                                    DoubleCachedRangeVariable item = new DoubleCachedRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Boolean":
                                {
                                    BoolCachedRangeVariable item = new BoolCachedRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "String":
                                {
                                    StringCachedRangeVariable item = new StringCachedRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "DateTime":
                                {
                                    DateTimeCachedRangeVariable item = new DateTimeCachedRangeVariable();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                        }
                    }
                    throw new ArgumentException();
                case "rangevariablearray":
                    {
                        switch (reader.GetAttribute("type"))
                        {
                            // Arrays cover plain and nullable scalars, but not the enum-like types
                            // of the plain range variables.
                            case "String":
                                {
                                    StringRangeVariableArray item = new StringRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Int32":
                                {
                                    IntRangeVariableArray item = new IntRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Double":
                                {
                                    DoubleRangeVariableArray item = new DoubleRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Boolean":
                                {
                                    BoolRangeVariableArray item = new BoolRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "DateTime":
                                {
                                    DateTimeRangeVariableArray item = new DateTimeRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Object":
                                {
                                    ObjectRangeVariableArray item = new ObjectRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            // Types ending in '?' are the nullable forms, handled by classes
                            // separate from the plain ones above.
                            case "Int32?":
                                {
                                    IntNullRangeVariableArray item = new IntNullRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Double?":
                                {
                                    DoubleNullRangeVariableArray item = new DoubleNullRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Boolean?":
                                {
                                    BoolNullRangeVariableArray item = new BoolNullRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "DateTime?":
                                {
                                    DateTimeNullRangeVariableArray item = new DateTimeNullRangeVariableArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                        }
                    }
                    throw new ArgumentException();
                case "rangevariable2darray":
                    {
                        switch (reader.GetAttribute("type"))
                        {
                            // Only String and Object exist for 2D arrays. An unknown type breaks
                            // out and returns null instead of throwing.
                            case "String":
                                {
                                    StringRangeVariable2DArray item = new StringRangeVariable2DArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }
                            case "Object":
                                {
                                    ObjectRangeVariable2DArray item = new ObjectRangeVariable2DArray();
                                    item.ReadXml(reader);
                                    item.Range = GetRangeWhileLoading(item);
                                    return item;
                                }


                        }
                    }
                    break;
                case "dimensionslicervariable":
                    {
                        switch (reader.GetAttribute("type"))
                        {
                            // Dimension slicer variables are built with this workbook, and no
                            // range is resolved for them here. Their types cover plain, nullable,
                            // array and nullable-array forms.
                            case "String":
                                {
                                    var item = new DimensionSlicerStringVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Int32":
                                {
                                    var item = new DimensionSlicerIntVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Double":
                                {
                                    var item = new DimensionSlicerDoubleVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Boolean":
                                {
                                    var item = new DimensionSlicerBoolVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "DateTime":
                                {
                                    var item = new DimensionSlicerDateTimeVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Int32?":
                                {
                                    var item = new DimensionSlicerIntNullVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Double?":
                                {
                                    var item = new DimensionSlicerDoubleNullVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Boolean?":
                                {
                                    var item = new DimensionSlicerBoolNullVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "DateTime?":
                                {
                                    var item = new DimensionSlicerDateTimeNullVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Int32[]":
                                {
                                    var item = new DimensionSlicerIntArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Double[]":
                                {
                                    var item = new DimensionSlicerDoubleArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Boolean[]":
                                {
                                    var item = new DimensionSlicerBoolArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "String[]":
                                {
                                    var item = new DimensionSlicerStringArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "DateTime[]":
                                {
                                    var item = new DimensionSlicerDateTimeArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Int32?[]":
                                {
                                    var item = new DimensionSlicerIntNullArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Double?[]":
                                {
                                    var item = new DimensionSlicerDoubleNullArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "Boolean?[]":
                                {
                                    var item = new DimensionSlicerBoolNullArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                            case "DateTime?[]":
                                {
                                    var item = new DimensionSlicerDateTimeNullArrayVariable(this);
                                    item.ReadXml(reader);
                                    return item;
                                }
                        }
                    }
                    throw new ArgumentException();
                case "userslices":
                    {
                        // This function should never be called if the 'Grid' parameter is not present,
                        // so a cast exception will indicate that something unexpected is going on, and we
                        // want to know about it...
                        Grid grid = (Grid)sender;
                        ReadUserSlices(grid, reader);
                    }
                    // User slices return null: they are read into the grid and only mark the book
                    // as version 5.
                    V5Book = true;
                    break;

		case "cellformatting":
			V5CellFormats = new CellFormatCollection();
			V5CellFormats.ReadXml(reader);
		        V5Book = true;
		        break;
		case "cellformat":
			V5GridTheme=reader.ReadElementContentAsString();
		        V5Book = true;
		        break;

  		case "members":
		{
		        V5Book = true;
			// The sender must be a report definition Dimension, or the cast throws. The same holds
			// for the grouping, advid, sort and Filtersv3 cases below.
			TalmeVio.Data.ReportDefinition.Dimension dim = (TalmeVio.Data.ReportDefinition.Dimension)sender;
			ReadMembersXml(reader,dim);
		}
  		    break;

                case "drivenfromrangegroupings":
                    {
                        string strType = null;
			string strSecondType = null;
			
			// strType could be null
			
                    	reader.ReadToDescendant("type");
			strType=reader.ReadElementContentAsString();
						
			while(reader.LocalName != "drivenfromrangegroupings")
			{
				if (reader.LocalName =="type")
					strSecondType=reader.ReadElementContentAsString();
				else
					reader.Read();
			}
			reader.Read(); // skip this node
			// A fixup is queued only when strType is not "0" or a second type was found.
			// ConvertV5DrivenFromRange then runs once for each such type; for example, it runs
			// twice when strType is "1" and a second type exists. This case does not set V5Book.
			if (strType!="0" || !(string.IsNullOrEmpty(strSecondType)))
			{
			TalmeVio.Data.ReportDefinition.Dimension dim=(TalmeVio.Data.ReportDefinition.Dimension)sender;
			AddFixup(() =>
			{
		                    if (strType!="0")
                                ConvertV5DrivenFromRange(dim, strType);		
                            if (!string.IsNullOrEmpty(strSecondType))
                                ConvertV5DrivenFromRange(dim, strSecondType);
			});
			}
		}
		break;

                case "advid":
                    {
			TalmeVio.Data.ReportDefinition.Dimension dim = (TalmeVio.Data.ReportDefinition.Dimension)sender;
			// The address is captured now but split only when the fixup runs, so attribution
			// entries added to V5BookAttributions later in the load are still seen.
			string Address = reader.ReadElementContentAsString();
			if (!String.IsNullOrEmpty(Address))
			AddFixup(()=>
			{
                        string attr_ref = Address;
                        if (!String.IsNullOrEmpty(attr_ref))
                        {
                            // Splits at the last dot, so "A.B.C" gives the dimension key "A.B" and
                            // the attribute "C". A string with no dot is ignored, and so is a key
                            // with no attribution entry.
                            int splitPos = attr_ref.LastIndexOf('.');
                            if (splitPos >= 0)
                            {
                                string atr_dim = attr_ref.Substring(0, splitPos);
                                string atr_atr = attr_ref.Substring(splitPos + 1);

                                if (V5BookAttributions.ContainsKey(atr_dim))
                                {
                                    AttributionType at = V5BookAttributions[atr_dim];

                                    if (at == AttributionType.Parents)
                                    {
                                        dim.ParentsAttr = atr_atr;
                                    }
                                    else if (at == AttributionType.Ordering)
                                    {
                                        dim.OrderingAttr = atr_atr;
                                    }

                                }
                            }
                        }
			});
		        V5Book = true;
		        break;
                    }
                case "sortorder":
		{
			TalmeVio.Data.ReportDefinition.Dimension dim=(TalmeVio.Data.ReportDefinition.Dimension)sender;
			// Maps the stored number to a direction and a hierarchy choice. 1 is descending and
			// preserves the hierarchy, 2 is ascending without preserving it, and 3 is descending
			// without preserving it. Any other value, 0 included, is ascending and preserves the
			// hierarchy.
			int ival = reader.ReadElementContentAsInt();
			SortingDirection dir = SortingDirection.Ascending;
			bool presHier = false;
			switch (ival)
			{
				case 1:
					dir = SortingDirection.Descending;
					presHier = true;
					break;
				case 2:
					dir = SortingDirection.Ascending;
					presHier = false;
					break;
				case 3:
					dir = SortingDirection.Descending;
					presHier = false;
					break;
				default:
					dir = SortingDirection.Ascending;
					presHier = true;
					break;
			}
			AddFixup(()=>
			{ 
				// The sorting object is fetched only when the fixup runs, after reading has
				// finished. It is fetched with true wherever sorting is written, and with false
				// only to read a type from a dimensions.sort entry.
				var sorting = GetDimensionSorting(dim, true);
				sorting.Direction = new SortingDirectionVariable(dir);
				sorting.PreserveHierarchy = presHier;
			});
		        V5Book = true;
		        break;
		}
                case "sortmethod":
		{
                        TalmeVio.Data.ReportDefinition.Dimension dim = (TalmeVio.Data.ReportDefinition.Dimension)sender;
			int ival = reader.ReadElementContentAsInt();
			TalmeVio.Data.ReportDefinition.SortingType type = TalmeVio.Data.ReportDefinition.SortingType.None;
			// 1 selects member key, 2 caption and 3 reverse; any other value leaves the
			// dimension's sorting untouched. Unlike the other sort cases this is applied at once
			// rather than in a fixup, so it is in place before the sortorder and sortmeasure
			// fixups run.
			switch (ival)
			{
				case 1:
					type = TalmeVio.Data.ReportDefinition.SortingType.MemberKey;
					break;
				case 2:
					type = TalmeVio.Data.ReportDefinition.SortingType.Caption;
					break;
				case 3:
					type = TalmeVio.Data.ReportDefinition.SortingType.Reverse;
					break;
				default:
					type = TalmeVio.Data.ReportDefinition.SortingType.None;
					break;
			}
			if (type != TalmeVio.Data.ReportDefinition.SortingType.None)
			{
				var sorting = GetDimensionSorting(dim, true);
				sorting.Type = type;
			}
		        V5Book = true;
		        break;
		}
                case "sortmeasure":
		{ 
                        TalmeVio.Data.ReportDefinition.Dimension dim = (TalmeVio.Data.ReportDefinition.Dimension)sender;
                        string strMeasure = reader.ReadElementContentAsString();
			// The read above already consumed the empty element, so breaking out queues nothing,
			// returns null and leaves V5Book unchanged.
			if (String.IsNullOrEmpty(strMeasure))
				break;
			AddFixup(()=>
			{
				int measurepos;
				// The measure is matched by position first, so "2" finds the measure at Position
				// 2. Text that is not a number becomes -1 and, failing a match on that, falls back
				// to the first measure whose Path ends with the text, such as "Sales". With no
				// match the sorting is left unchanged.
				if (!Int32.TryParse(strMeasure, out measurepos))
					measurepos = -1;
	
				
				// Try to get it from numeric position
				Element elem = dim.ReportMeasures.FirstOrDefault(x => x.Position == measurepos);

				if (elem == null)
					elem = dim.ReportMeasures.FirstOrDefault(x => x.Path.EndsWith(strMeasure));

				if (elem != null)
				{
					var sorting = GetDimensionSorting(dim, true);
					sorting.Measure = elem;
				}
			});
		        V5Book = true;
		        break;
                }
                case "dimensions.sort":
		{
			TalmeVio.Data.ReportDefinition.Dimension dim=(TalmeVio.Data.ReportDefinition.Dimension)sender;
	  	        // The nested collection is read now. The fixup takes the first entry whose
	  	        // UniqueName is a suffix of this dimension's UniqueName and copies only its
	  	        // sorting type.
	  	        DimensionCollection dimsort = new DimensionCollection("dimensions.sort");
                        dimsort.ReadXml(reader);
			AddFixup(()=>
			{
			TalmeVio.Data.ReportDefinition.Dimension mysrtdim = dimsort.FirstOrDefault(x => dim.UniqueName.EndsWith(x.UniqueName));
			if (mysrtdim != null)
			{
			 var sorting = GetDimensionSorting(dim, true);
			 sorting.Type = GetDimensionSorting(mysrtdim, false).Type;
			}
			});
		        V5Book = true;
		        break;
		}

                case "Filtersv3":
		{
			// The filters are read in place into the container returned for the dimension, and
			// nothing is returned.
			TalmeVio.Data.ReportDefinition.SetFunctionCollection fcol = GetDimensionRankFilterContainer((TalmeVio.Data.ReportDefinition.Dimension)sender);
			ReadFiltersv3(reader,fcol);
		        V5Book = true;
		        break;
		}
                case "parameter":
                    {
                        // A parameter that comes back is added to the sender, which must then be a
                        // ParameterCollection. This case does not mark the book as version 5.
                        Parameter added = ReadParameter(reader);
                        if (added != null)
                            ((ParameterCollection)sender).Add(added);
                    }
                    break;

                case "tag":
			// On a Grid, any tag value queues turning off invalid-member warnings for its report.
			// On a Dimension, only "DEF" queues turning them on, reached through the dimension's
			// axis and axes. Fixups run in queue order, so if both reach the same report the one
			// read last sets the value. Other senders only mark the book as version 5.
			string tag = reader.ReadElementContentAsString();
			if (sender is Grid)
			{
				Grid grd = (Grid)sender;
				AddFixup(()=>
				{
					grd.Report.WarnOnInvalidMembers = false;
				});
		        }
			else if (sender is TalmeVio.Data.ReportDefinition.Dimension && tag=="DEF")
			{
				TalmeVio.Data.ReportDefinition.Dimension dim = (TalmeVio.Data.ReportDefinition.Dimension)sender;
				AddFixup(()=>
				{
					dim.Dimensions.Axis.Axes.Report.WarnOnInvalidMembers = true;
				});
			}
			V5Book = true;
		        break;

                case "linkedgrids":
		{
	                // Uses as rather than a cast, so a sender that is not a Dimension passes null
	                // to ReadLinkedGrids; the mastergrid case below does the same.
	                TalmeVio.Data.ReportDefinition.Dimension dim = sender as TalmeVio.Data.ReportDefinition.Dimension;
                        ReadLinkedGrids(reader,dim);
		        V5Book = true;
		        break;
		}
                case "mastergrid":
		{
	                TalmeVio.Data.ReportDefinition.Dimension dim = sender as TalmeVio.Data.ReportDefinition.Dimension;
                        ReadLinkedMasterGrids(reader,dim);
		        V5Book = true;
		        break;
		}
		case "border":
			// A value that is not true sets each format in
			// ApplicationSettings.V5FormatsForGridBorders to no borders; a true value changes
			// nothing. This case does not set V5Book.
			if (!(SerialisableObject.IsTrue(reader.ReadElementContentAsString())))
			{
				ApplicationSettings.V5FormatsForGridBorders.ForEach(
				fmt =>
				{
					fmt.Borders.Style = Borders.BorderStyles.None;
				});
			}
			break;

		case "borderstyle":
			Convert.ToInt32(reader.ReadElementContentAsString());
			
			break;

                // Alias generators are chosen by element name alone, not by a type attribute.
                case "DateTimeAliasGenerator":
                {
                    var item = new DateTimeAliasGenerator();
                    item.ReadXml(reader);
                    return item;
                }

                case "StringTemplateAliasGenerator":
                {
                    var item = new StringTemplateAliasGenerator();
                    item.ReadXml(reader);
                    return item;
                }

                default:
                    // An unknown element is skipped whole, so reading continues at its next
                    // sibling and null is returned.
                    reader.Skip();
                    break;
            }

            return null;
        }

	/// <summary>
	/// Queues an action for ExecuteV5Fixups and creates the list on first use; actions run in the
	/// order they were added.
	/// </summary>
	protected void AddFixup(Action fixup)
	{
		if (V5BookFixups == null)
		{
			V5BookFixups = new List<Action>();
		}
		V5BookFixups.Add(fixup);
	}

	/// <summary>
	/// The queued fixups run first, even when V5Book is not set, because driven-from-range
	/// groupings queue work without setting it. Only then does the book-wide conversion run, so
	/// V5ConvertBook sees the dimensions as the fixups left them.
	/// </summary>
	protected virtual void CompleteV5Conversion()
	{
            ExecuteV5Fixups();
            if (V5Book)
	        V5ConvertBook();
        }
        /// <summary>
        /// What an attribute of a version 5 book's dimension was used for.
        /// </summary>
        public enum AttributionType
        {
            Parents,
            Ordering
        }

        /// <summary>
        /// The attribute uses of a version 5 book, by dimension; the "advid" fix-ups read it when
        /// they run.
        /// </summary>
        protected Dictionary<string, AttributionType> V5BookAttributions { get; } = new Dictionary<string, AttributionType>();

        /// <summary>
        /// Version 5 "driven from range" groupings have no counterpart in this model: the dimension
        /// is left as read, and the loss is logged.
        /// </summary>
        protected virtual void ConvertV5DrivenFromRange(TalmeVio.Data.ReportDefinition.Dimension dim, string type)
        {
            _logger.Warning("Version 5 driven-from-range grouping {type} of {dimension} is not converted", type, dim.UniqueName);
        }

        /// <summary>
        /// Runs each queued action in order and then drops the list, so a second call does nothing.
        /// If an action throws, the exception escapes before the list is cleared. The remaining
        /// actions then do not run, and the whole list, including actions already run, stays
        /// queued.
        /// </summary>
        public void ExecuteV5Fixups()
        {
            if (V5BookFixups != null)
            {
                V5BookFixups.ForEach(
                    a =>
                    {
                        a();
                    }
                );
                V5BookFixups = null;
            }
        }

	/// <summary>
	/// Binds the loaded objects to the live workbook: parameters and publication options first,
	/// then each viewport on each sheet, then the items of each dashboard.
	/// </summary>
	protected virtual void AttachSpreadsheetObjects()
        {
            Parameters.Initialize(this);

            PublicationOptions.Initialize(this);

            foreach (Worksheet sheet in Worksheets)
            {
                foreach (Viewport viewport in sheet.AllViewports)
                {
                    // Load any grid ranges that couldn't be loaded earlier
                    if (viewport.Range == null && !String.IsNullOrEmpty(viewport.RangeAddress))
                    {
                        // The address is looked up as a defined name first, so a worksheet-scoped
                        // name can place the range on a sheet other than this one.
                        viewport.Range = GetRangeWhileLoading(sheet.Name, viewport.RangeAddress);
                    }
                    viewport.AttachSpreadsheetObjects(this);
                }

                if (sheet.IsDashboard)
                {
                    // Items must be an OverridableList, or the cast throws. Every item attaches
                    // before the removal below, which tests each item's Guid as it stands after
                    // attaching.
                    foreach(var item in (OverridableList<DashboardItem>)(sheet.Dashboard.Items))
                    {
                        item.AttachContainedObject(this);
                    }
                    // Remove items that do not map to objects.
                    ((OverridableList<DashboardItem>)(sheet.Dashboard.Items)).RemoveAll(item => item.Guid == Guid.Empty);
                }
            }
        }

        public abstract string Name 
	{
		get;
	}

        public abstract string FilePath 
	{
		get;
	}
        
        public abstract ReferenceStyles ReferenceStyle { get; set; }
        
        public abstract Worksheet ActiveWorksheet { get; set; }
        public abstract INameCollection Names { get; }

        public abstract string StandardFontName { get; }
        public abstract int StandardFontSize { get; }

        public abstract void Calculate();
        public abstract Workbook CreateNewWorkbook();
        public abstract void SetRefreshFormula(string type, IRangeDrivenObject obj);
        public abstract void ClearRefreshFormula(string type, IRangeDrivenObject obj);
        public abstract bool SupportsExcelFileFormat(ExcelFileFormats format);
        public abstract void SaveAs(string path);
        public abstract void SaveAs(string path, ExcelFileFormats format);
        public abstract void Close();
        public abstract string FullName 
	{
		get;
	}

        /// <summary>
        /// Interface routine for GetOleObject.
        /// Derived object-model should implement interface at a-priori-appropriate level
        /// </summary>
        public abstract T GetOleObject<T>(Predicate<T> predicate) where T : class;
        /// <summary>
        /// Interface routine for GetOleObjects.
        /// Derived object-model should implement interface at a-priori-appropriate level
        /// </summary>
        public abstract IEnumerable<T> GetOleObjects<T>() where T : class;
	
        /// <summary>
        /// WorkbookCellService.CanQueryWorkbook reports whether this is set.
        /// </summary>
        public abstract TalmeVio.Model.SpreadsheetFunctions.IQueryClient QueryClient
        {
            get;
        }

        /// <summary>
        /// Created on the first read of Clients and reused afterwards.
        /// </summary>
        private WorkbookClients _clients;

        /// <summary>
        /// The services that answer the workbook: <see cref="WorkbookClients.CellService"/> answers its cells.
        /// </summary>
        public WorkbookClients Clients => _clients ?? (_clients = new WorkbookClients(this));

        /// <summary>
        /// Switches the workbook's editing state on before a change to all of it (a requery, a cache rebuild) and off after
        /// it: while editing, grid formats are updated once, not after every grid (as <see cref="SuspendUpdateGridFormats"/>).
        /// </summary>
        public virtual System.Threading.Tasks.Task SetEditingStateAsync(bool editing)
        {
            // Begins the format-update suspension on true and ends it on false, synchronously, so
            // the returned task is already complete.
            if (editing)
                BeginUpdateFormatsSuspension();
            else
                EndUpdateFormatsSuspension();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Queries the whole workbook again: every grid is marked for refresh, the query client drops the metadata it has
        /// read and the workbook calculates. The model holds no selection, so
        /// <paramref name="limitToSelection"/> cannot be true here; <paramref name="sourceInfo"/> names the caller in the log.
        /// </summary>
        public virtual System.Threading.Tasks.Task QueryWorkbookAsync(System.Threading.CancellationToken cancellationToken, bool limitToSelection, object sourceInfo)
        {
            // Rejected before any other work, so nothing is refreshed when a selection limit is
            // asked for.
            if (limitToSelection)
                throw new NotSupportedException("The workbook model has no selection to limit the query to.");

            // Cancellation is checked once, here; after this point the refresh, metadata clear and
            // calculation run to the end.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Debug("Querying workbook {name} for {source}", Name, sourceInfo);

            RefreshGrids(null);
            // RefreshGrids(null) above is the call that marks every grid. QueryClient is used here
            // without a null check, so a workbook with no query client throws at this step;
            // WorkbookCellService.CanQueryWorkbook lets callers test for that beforehand.
            QueryClient.ClearMetadata();
            Calculate();
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// The services that answer a workbook.
        /// </summary>
        public class WorkbookClients
        {
            /// <summary>
            /// Builds the cell service once, bound to the workbook these clients were created for.
            /// </summary>
            public WorkbookClients(Workbook wb)
            {
                CellService = new WorkbookCellService(wb);
            }

            /// <summary>
            /// Answers the workbook's cells.
            /// </summary>
            public WorkbookCellService CellService { get; }
        }

        /// <summary>
        /// Answers the workbook's cells through its query client.
        /// </summary>
        public class WorkbookCellService
        {
            private readonly Workbook _wb;

            public WorkbookCellService(Workbook wb)
            {
                _wb = wb;
            }

            /// <summary>
            /// True when the workbook has a query client to answer its cells.
            /// </summary>
            public bool CanQueryWorkbook => _wb.QueryClient != null;
        }

        /// <summary>
        /// Settable only from inside Workbook.
        /// </summary>
        public TM1Workbook TM1
        {
            get;
            private set;
        }
    }
}
