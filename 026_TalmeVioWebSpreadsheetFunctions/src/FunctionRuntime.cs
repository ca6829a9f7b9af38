/*
 * Hosts the custom spreadsheet functions and drives the multi-pass calculation that they take part
 * in. The constructor builds one Function object per name and per prefix, and registers each one
 * both with the SpreadsheetGear workbook set (so formulas can call it) and with a local list (so
 * Evaluate and the listener setters can find it by name). While the engine calculates, the
 * functions push work into shared concurrent queues: writebacks, formula actions, links, number
 * formats and visibility changes. Calculate drains those queues between calculation passes,
 * decides from their results whether another pass is needed, and calls Reset in a finally block so
 * that no queued state is carried into the next calculation. The rest of the class evaluates
 * conditional formats with a per-range cache, forwards microchart requests to a shared renderer,
 * and raises events for the host application.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SpreadsheetGear;
using SpreadsheetGear.CustomFunctions;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Controller.Writeback;
using TalmeVio.Data;
using TalmeVio.Extensions;
using IWorksheet = SpreadsheetGear.IWorksheet;
using IWorkbook = SpreadsheetGear.IWorkbook;
using TalmeVio.Logging;
using TalmeVio.Model;
using TalmeVio.Model.InCellChartFormulaArgumentMapper;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions;
using TalmeVio.SpreadsheetFunctions.AnalysisServices;
using TalmeVio.SpreadsheetFunctions.Client;
using TalmeVio.Web.SpreadsheetFunctions.Extensions;
using TalmeVio.Web.SpreadsheetFunctions.ExcelFunctions;
using TalmeVio.Web.SpreadsheetFunctions.MicroChartFunctions;
using TalmeVio.Web.SpreadsheetFunctions.TM1;
using TalmeVio.Web.SpreadsheetFunctions.TalmeVioFunctions;
using TalmeVio.Web.SpreadsheetFunctions.RalteTra;

namespace TalmeVio.Web.SpreadsheetFunctions
{
    /// <summary>
    /// Run time functionality of the TalmeVio EDS functions
    /// </summary>
    public class FunctionRuntime
    {
        /// <summary>
        /// Name prefixes under which every function is registered. The null entry stands for the
        /// bare name, because string concatenation with null yields the other operand. Index 0 is
        /// the default instance returned by AddFunctionsAndReturnDefaultImplementation.
        /// </summary>
        public static string[] Prefixes;
        /// <summary>
        /// Prefixes plus one extra dotted prefix. Only AddFunctions calls that pass
        /// includeXL4Prefix as true use this list, so those functions get one more registration.
        /// </summary>
        public static string[] PrefixesXL4;

        static FunctionRuntime()
        {
            Prefixes = new string[] { null, "_xll." };
            // One slot longer than Prefixes: Array.Copy fills every slot except the last, and the
            // next line fills the last. The result holds the bare name, the underscore prefix and
            // then the longer dotted prefix, in that order.
            PrefixesXL4 = new string[Prefixes.Length + 1];
            Array.Copy(Prefixes, PrefixesXL4, Prefixes.Length);
            PrefixesXL4[PrefixesXL4.Length - 1] = "TalmeVio.Excel.Addin.FunctionsXL4.";
        }

        /// <summary>
        /// Strip the addin name from the function name
        /// </summary>
        /// <param name="FunctionName"></param>
        /// <returns></returns>
        public static string StripAddinPrefix(string FunctionName)
        {
            // Walks Prefixes from last to first, skipping null and empty entries. It removes every
            // occurrence of the upper-cased prefix and stops at the first prefix that shortened
            // the text. Example: "_XLL.XL3LOOKUP" becomes "XL3LOOKUP". Only Prefixes is searched,
            // not PrefixesXL4.
            string ret = FunctionName;
            // The original length; any change in length shows that a prefix was removed.
            int Start = ret.Length;
            for (int i = Prefixes.Length - 1; i >= 0; i--)
            {
                string prefix = Prefixes[i];
                if (!string.IsNullOrEmpty(prefix))
                {
                    ret = ret.Replace(prefix.ToUpper(), "");
                    if (ret.Length != Start)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        internal Function GetFunctionInstance(string name)
        {
            // Exact, case-sensitive match on the full registered name, including any prefix. LINQ
            // First throws InvalidOperationException when nothing matches, unlike Evaluate, which
            // matches case-insensitively and throws ArgumentException.
            return m_Functions.First(func => func.Name == name);
        }

        /// <summary>
        /// Returns the spreadsheet workbook context.
        /// </summary>
        internal Workbook Workbook
        {
            get { return m_Workbook; }
            // The same object is cast to two interfaces and kept in three fields. The direct casts
            // throw InvalidCastException unless the assigned workbook implements both
            // ISpreadsheetGearWorkbook and IMicrochartWorkbook, so the three fields always refer
            // to one object.
            set
            {
                m_Workbook = value;
                m_SsgWorkbook = (ISpreadsheetGearWorkbook)m_Workbook;
                m_MicrochartWorkbook = (IMicrochartWorkbook)m_Workbook;
            }
        }

        /// <summary>
        /// Unwraps the underlying SpreadsheetGear workbook from the interface view stored by the
        /// Workbook setter.
        /// </summary>
        internal IWorkbook SpreadsheetGearWorkbook => m_SsgWorkbook.SsgWorkbook;

        internal IMicrochartWorkbook MicrochartWorkbook => m_MicrochartWorkbook;

        /// <summary>
        /// Returns the Query engine used by the Functions.
        /// </summary>
        public QueryEngine Queries => m_Queries;

        public TalmeVio.Data.DataEngine DataEngine => m_DataEngine;

        public TalmeVioLogger Logger { get; private set; }

        /// <summary>
        /// Counter seed equal to int.MaxValue / 2 = 1073741823, so the first call to
        /// GetWorkingReturnValue returns 1073741824 and each later call returns the next integer.
        /// </summary>
        private int _workingReturnValue = int.MaxValue / 2;

        /// <summary>
        /// Interlocked.Increment makes each increment atomic, so concurrent callers always receive
        /// distinct values. After about a billion calls the counter wraps to int.MinValue without
        /// throwing.
        /// </summary>
        internal int GetWorkingReturnValue() => Interlocked.Increment(ref _workingReturnValue);

        /// <summary>
        /// If true, evaluates only metadata; i.e. no DB or web service calls.
        /// </summary>
        public bool MetadataOnly { get; set; }

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public string ApplicationUrl { get; private set; }

        /// <summary>
        /// Every registered instance, across all prefixes, in registration order. Evaluate,
        /// GetFunctionInstance and the listener setters search it linearly, so the first instance
        /// added with a given name is the one they find.
        /// </summary>
        private readonly List<Function> m_Functions;

        /// <summary>
        /// Column visibility requests collected during a calculation, keyed by "Sheet!index". A
        /// later request for the same column overwrites an earlier one. Reset replaces all of these
        /// per-calculation collections.
        /// </summary>
        private ConcurrentDictionary<string, CellHiddenEventArgs> m_HiddenColumns;
        /// <summary>
        /// Row visibility requests, using the same "Sheet!index" keying and last-wins rule as the
        /// columns.
        /// </summary>
        private ConcurrentDictionary<string, CellHiddenEventArgs> m_HiddenRows;
        /// <summary>
        /// Requested sheet visibility by sheet name; the last request for a sheet wins.
        /// </summary>
        private ConcurrentDictionary<string, bool> m_VisibleSheets;
        /// <summary>
        /// Writebacks queued by functions during the first calculation. DoWritebacks executes them
        /// after that pass and then replaces the bag, so each writeback runs once.
        /// </summary>
        private ConcurrentBag<DoWritebackArgs> m_DoWritebacks;
        /// <summary>
        /// First-pass formula actions keyed by "Sheet!A1" of the calling cell, so each cell holds
        /// at most one pending action. AddPassFormulaAction decides which action survives a clash.
        /// </summary>
        private ConcurrentDictionary<string, FormulaActionArgs> m_FormulaActions;
        /// <summary>
        /// Formula actions that run after the second calculation, keyed and overridden in the same
        /// way as the first-pass actions.
        /// </summary>
        private ConcurrentDictionary<string, FormulaActionArgs> m_SecondPassFormulaActions;
        /// <summary>
        /// Number formats queued during calculation and applied by NumberFormatCells after the
        /// second pass.
        /// </summary>
        private ConcurrentBag<NumberFormattedCell> m_NumberFormattedCells;

        private readonly DataEngine m_DataEngine;

        /// <summary>
        /// Created in the constructor and shared with the format-condition helper. Its
        /// SpreadsheetCommon supplies formula parsing and the list separator.
        /// </summary>
        private readonly QueryEngine m_Queries;

        /// <summary>
        /// One renderer shared by every microchart function instance. Calculate calls its pass
        /// hooks, and Reset clears it.
        /// </summary>
        private readonly MicroChartRenderer m_MicroChartRenderer;
        /// <summary>
        /// Handed to XL3SetProperty at registration, which is why it is assigned before the
        /// registrations start.
        /// </summary>
        private readonly SetPropertyController _setpropctrl;

        // An instance of each of the custom functions, so that we can call the Evaluate method of them
        private readonly CMicroLine m_CMicroLine;  // also used for inline chart
        /// <summary>
        /// These fields keep particular instances so that the public Add* methods can reach their
        /// Renderer. Most of them are also registered as functions further down.
        /// </summary>
        private readonly CMicroColumns m_CMicroColumns;
        private readonly CMicroWinLose m_CMicroWinLose;
        private readonly CMicroBar m_CMicroBar;
        private readonly CMicroIcon m_CMicroIcon;
        private readonly BulletGraph m_BulletGraph;
        private readonly CMicroPie m_CMicroPie;

        private readonly Function m_XL3ArgumentSniffer;
        /// <summary>
        /// Each of these holds the bare-name (Prefixes[0]) instance returned by
        /// AddFunctionsAndReturnDefaultImplementation. EvaluateParamLink and the similar methods
        /// call them directly, and AddDuplicateLinks casts two of them to their concrete types.
        /// </summary>
        private readonly Function m_XL3Link;
        private readonly Function m_XL3WebReportLink;
        private readonly Function m_XL3ColumnVisible;
        private readonly Function m_XL3RowVisible;
        private readonly Function m_XL3Address;
        private readonly Function m_XL3GridMember;
        private readonly Function m_XL3ActiveCellValue;
        private readonly Function m_XL3GridComment;

        // Spreadsheetgear interfaces
        private readonly IWorkbookSet m_wbs;

        /// <summary>
        /// The Workbook setter assigns these three fields together, so they always refer to the
        /// same object.
        /// </summary>
        private Workbook m_Workbook;
        private ISpreadsheetGearWorkbook m_SsgWorkbook;
        private IMicrochartWorkbook m_MicrochartWorkbook;

        public const string MicrochartPlaceholderText = "ᝬ";

        /// <summary>
        /// Order matters here. The workbook set must exist before any AddFunction call. Workbook is
        /// assigned before AddTM1Functions reads its permissions. The query engine must exist
        /// before providers register and before the format-condition helper is built. Reset runs
        /// last, after the query engine, renderer and helper all exist.
        /// </summary>
        public FunctionRuntime(Workbook book, IWorkbookSet wbs, DataEngine de, SetPropertyController setPropCtrl, string applicationUrl)
        {
            // AddFunction writes to m_wbs, so it has to be set before the first registration
            // below.
            m_wbs = wbs;

            ApplicationUrl = applicationUrl;

            // Assigned through the property so that the two interface fields are filled as well.
            Workbook = book;
            m_DataEngine = de;

            // Populate the Logger from the service provider contents
            Logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();

            m_Queries = new QueryEngine(book, de, true /* We can open Excel files from within TalmeVio Windows application */);

            // The three provider sets register into the same query engine and share its
            // SpreadsheetCommon instance.
            DorriliaQueryProviders.Register(m_Queries, book, de, m_Queries.SpreadsheetCommon);
            AnalysisServicesQueryProviders.Register(m_Queries, book, de, m_Queries.SpreadsheetCommon);
            StandardQueryProviders.Register(m_Queries, book, de, m_Queries.SpreadsheetCommon);

            m_Queries.AutoPopulateNamedRanges = true;

            // The renderer receives this runtime. It must exist before any microchart function,
            // because those constructors take it.
            m_MicroChartRenderer = new MicroChartRenderer(this);

            m_Functions = new List<Function>();

            // The helper's date boundaries stay unset until Reset runs at the end of the
            // constructor.
            _formatConditionEvauationInfo = new FormatConditionEvauationInformation(book, m_Queries);
            _setpropctrl = setPropCtrl;

            // *** TalmeVio Functions ***

            // Add Link function before param link
            AddFunctions((FunctionRuntime f, string p) => new XL3DimensionLookup(f, p));
            // Each AddFunctions call with the default flag invokes the lambda once per entry in
            // Prefixes. It therefore registers one instance under the bare name and one under the
            // prefixed name, and each lambda receives the runtime and the prefix to bake into the
            // function's name.
            AddFunctions((FunctionRuntime f, string p) => new XL3HierarchyLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Member(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberFromLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Set(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3FlexMember(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberNavigate(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Lookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LookupLegacy(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LookupRW(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LookupTabular(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RankLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3ValueRankLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3KpiLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3KpiPropertyLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3PropertyLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Input(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3QueryTableSetSql(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3QueryTableSetConnectionString(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3QueryTableGetConnectionString(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3ExecSql(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3QueryTableSetParam(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DataSeries(f, p));
            // The same class is registered twice, once for each value of the boolean constructor
            // flag, and each variant goes under every prefix.
            AddFunctions((FunctionRuntime f, string p) => new XL3MdxDataSeries(f, p, false));
            AddFunctions((FunctionRuntime f, string p) => new XL3MdxDataSeries(f, p, true));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberChildLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberLevelLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3SetLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MdxMemberLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MdxLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3GridArrayLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3TableArrayLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RangeTracker(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LastCubeUpdate(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Calc7DayAvg(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcAvgMtd(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcAvgPeriodsToDate(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcAvgYtd(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcBasketAnalysis(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcMax(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcMaxAtLevel(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcMin(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcMinAtLevel(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcRange(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcRangeAtLevel(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcSumMtd(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcSumPeriodsToDate(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CalcSumYtd(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Refresh(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberSet(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DoWriteback(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DoWriteback2(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RunSql(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RunSql2(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RunSqlProc(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RunSqlProc2(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RefreshObjectsNamed(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RefreshObjects(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RefreshSheetObjects(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3RefreshConnections(f, p));
            // The only registration here that takes the property controller. It uses the field
            // assigned just above.
            AddFunctions((FunctionRuntime f, string p) => new XL3SetProperty(f, p, _setpropctrl));
            AddFunctions((FunctionRuntime f, string p) => new XL3UserName(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3MemberAlias(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DynamicPicture(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3IsWeb(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3FlexReportPath(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3FlexReportSet(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3SheetVisible(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3SqlArea(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3TrackChanges(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Filter(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Jsonify(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3ResourceLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CubeComment(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LastCubeComment(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DoComment(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3LocaliseFormatString(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3CubeFormattedComment(f, p));
            AddFunctions((FunctionRuntime f, string p) => new Xl3ReportInfo(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3ConnInfo(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3HierarchyRoleLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3DefaultMember(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Translate(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3GlobalVariableLookup(f, p));
            AddFunctions((FunctionRuntime f, string p) => new XL3Spy(f, p));
            // These lambdas capture this rather than using the runtime parameter. The bare-name
            // instance is returned and kept in a field so that the runtime can evaluate it
            // directly.
            m_XL3Link = AddFunctionsAndReturnDefaultImplementation(p => new XL3Link(this, p));
            m_XL3WebReportLink = AddFunctionsAndReturnDefaultImplementation(p => new XL3WebReportLink(this, p));
            m_XL3ColumnVisible = AddFunctionsAndReturnDefaultImplementation(p => new XL3ColumnVisible(this, p));
            m_XL3RowVisible = AddFunctionsAndReturnDefaultImplementation(p => new XL3RowVisible(this, p));
            m_XL3Address = AddFunctionsAndReturnDefaultImplementation(p => new XL3Address(this, p));
            m_XL3GridMember = AddFunctionsAndReturnDefaultImplementation(p => new XL3GridMember(this, p));
            m_XL3ActiveCellValue = AddFunctionsAndReturnDefaultImplementation(p => new XL3ActiveCellValue(this, p));
            m_XL3GridComment = AddFunctionsAndReturnDefaultImplementation(p => new XL3GridComment(this, p));

            // *** Other Functions ***

            m_XL3ArgumentSniffer = new XL3ArgumentSniffer(this);
            AddFunction(m_XL3ArgumentSniffer);

            // *** Excel Functions ***

            AddFunction(new CubeMember(this, false));
            AddFunction(new CubeMember(this, true));
            AddFunction(new CubeKpiMember(this, false));
            AddFunction(new CubeKpiMember(this, true));
            AddFunction(new CubeRankedMember(this, false));
            AddFunction(new CubeRankedMember(this, true));
            AddFunction(new CubeSetCount(this, false));
            AddFunction(new CubeSetCount(this, true));
            AddFunction(new CubeMemberProperty(this, false));
            AddFunction(new CubeMemberProperty(this, true));
            AddFunction(new CubeSet(this, false));
            AddFunction(new CubeSet(this, true));
            AddFunction(new CubeValue(this, false));
            AddFunction(new CubeValue(this, true));
            AddFunction(new ExcelFunctions.Single(true));
            AddFunction(new ExcelFunctions.Single(false));
            AddFunction(new ExcelFunctions.IfError(true));
            AddFunction(new ExcelFunctions.IfError(false));
            AddFunction(new ExcelFunctions.IfNA(true));
            AddFunction(new ExcelFunctions.IfNA(false));
            AddFunction(new ExcelFunctions.Ifs(true));
            AddFunction(new ExcelFunctions.Ifs(false));
            AddFunction(new ExcelFunctions.NumberValue(this, true));
            AddFunction(new ExcelFunctions.NumberValue(this, false));

            //New Functions
            MicrochartMapper in_cellArgumentMapper = new MicrochartMapper();
            // One argument mapper is shared by all of these instances. The seven instances stored
            // in fields are kept so the public Add* methods can reach their renderers.
            m_CMicroLine = new CMicroLine(m_MicroChartRenderer, in_cellArgumentMapper);
            m_CMicroColumns = new CMicroColumns(m_MicroChartRenderer, in_cellArgumentMapper);
            m_CMicroWinLose = new CMicroWinLose(m_MicroChartRenderer, in_cellArgumentMapper);
            m_CMicroBar = new CMicroBar(m_MicroChartRenderer, in_cellArgumentMapper);
            m_CMicroIcon = new CMicroIcon(m_MicroChartRenderer, in_cellArgumentMapper);
            m_BulletGraph = new BulletGraph(m_MicroChartRenderer, in_cellArgumentMapper);
            m_CMicroPie = new CMicroPie(m_MicroChartRenderer, in_cellArgumentMapper);

            AddFunction(m_CMicroLine);
            AddFunction(m_CMicroColumns);
            AddFunction(m_CMicroWinLose);
            AddFunction(m_CMicroBar);
            AddFunction(m_CMicroIcon);
            AddFunction(m_BulletGraph);

            // Registered once each, under the names their constructors choose, without prefix
            // variants.
            AddFunction(new MicroLine(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new MicroColumns(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new MicroWinLose(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new MicroBar(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new MicroPie(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new CMicroPie(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new ParamLink(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new ColumnVisible(m_MicroChartRenderer, in_cellArgumentMapper));
            AddFunction(new RowVisible(m_MicroChartRenderer, in_cellArgumentMapper));

            // XL3Spark functions (formerly _xll.MicroPie etc.)
            AddFunctions((f, p) => new CMicroPie(f.m_MicroChartRenderer, new XL3SparkPie(), "XL3SparkPie", p, "InCell Chart"), false);
            AddFunctions((f, p) => new CMicroLine(f.m_MicroChartRenderer, new XL3SparkLine(), "XL3SparkLine", p, "InCell Chart"), false);
            AddFunctions((f, p) => new CMicroColumns(f.m_MicroChartRenderer, new XL3SparkColumns(), "XL3SparkColumns", p, "InCell Chart"), false);
            AddFunctions((f, p) => new CMicroWinLose(f.m_MicroChartRenderer, new XL3SparkWinLose(), "XL3SparkWinLose", p, "InCell Chart"), false);
            AddFunctions((f, p) => new CMicroBar(f.m_MicroChartRenderer, new XL3SparkBar(), "XL3SparkBar", p, "InCell Chart"), true);
            AddFunctions((f, p) => new CMicroIcon(f.m_MicroChartRenderer, new XL3SparkIcon(), "XL3SparkIcon", p, "InCell Chart"), false);
            AddFunctions((f, p) => new BulletGraph(f.m_MicroChartRenderer, new XL3SparkBullet(), "XL3SparkBullet", p, "InCell Chart"), true);
            // These use a mapper type that does not vary by chart, and the two at the end of the
            // block pass null as the mapper.
            AddFunctions((f, p) => new XL3SparkHorizon(f.m_MicroChartRenderer, new XL3SparkNoMapping(), "XL3SparkHorizon", p, "InCell Chart"), false);
            AddFunctions((f, p) => new XL3SparkBox(f.m_MicroChartRenderer, new XL3SparkNoMapping(), "XL3SparkBox", p, "InCell Chart"), true);
            AddFunctions((f, p) => new XL3SparkDot(f.m_MicroChartRenderer, new XL3SparkNoMapping(), "XL3SparkDotPlot", p, "InCell Chart"), true);
            AddFunctions((f, p) => new XL3SparkLolliPlot(f.m_MicroChartRenderer, new XL3SparkNoMapping(), "XL3SparkLolliPlot", p, "InCell Chart"), true);
            AddFunctions((f, p) => new XL3SparkHeatmap(f.m_MicroChartRenderer, new XL3SparkNoMapping(), "XL3SparkHeatMap", p, "InCell Chart"), true);
            AddFunctions((f, p) => new XL3SparkCompare(f.m_MicroChartRenderer, null, "XL3SparkCompare", p, "InCell Chart"), true);
            AddFunctions((f, p) => new XL3SparkWaterfall(f.m_MicroChartRenderer, null, "XL3SparkWaterfall", p, "InCell Chart"), true);

            // Variants built from the non-"C" microchart classes with their own mappers; all of
            // them also get the third prefix.
            AddFunctions((f, p) => new MicroLine(f.m_MicroChartRenderer, new XL3SparkLineM(), "XL3SparkLineM", p), true);
            AddFunctions((f, p) => new MicroColumns(f.m_MicroChartRenderer, new XL3SparkColumnsM(), "XL3SparkColumnsM", p), true);
            AddFunctions((f, p) => new MicroWinLose(f.m_MicroChartRenderer, new XL3SparkWinLoseM(), "XL3SparkWinLoseM", p), true);
            AddFunctions((f, p) => new MicroBar(f.m_MicroChartRenderer, new XL3SparkBarM(), "XL3SparkBarM", p), true);

            // AddTM1Functions depends on Workbook being set, which happened at the top of the
            // constructor.
            AddTM1Functions();
            AddZebraFunctions();
            AddNotImplementedFunctions();

            //Added to make sure the datastructures are initialized
            Reset();
        }

        /// <summary>
        /// Registers placeholder functions so that formulas using these names still resolve to a
        /// function object. Each name is concatenated with each prefix; a null prefix leaves the
        /// bare name.
        /// </summary>
        private void AddNotImplementedFunctions()
        {
            string[] names = new string[]
            {
                "XL3ActiveCellGridName",
                "XL3ActiveCellGridConnection",
                "XL3ActiveCellGridRealMembersOnly",
                "XL3ActiveCellGridTuple",
                "XL3ConnectionsValid",
            };

            foreach (var name in names)
            {
                // The lambda captures the loop variable. foreach gives a fresh variable per
                // iteration, and AddFunctions runs the lambda at once, so every instance gets its
                // own name.
                AddFunctions((f, p) => new NotImplementedFunction(p + name));
            }
        }

        private void AddTM1Functions()
        {
            // A workbook permission chooses between the one-pass and two-pass implementation of
            // "DBR". The second argument of IsPermissionAllowed is passed as true.
            if (Workbook.Permissions.IsPermissionAllowed(TalmeVio.Model.BookPermissions.TM1DBRSinglePass, true))
            {
                AddFunctions((f, p) => new DBROnePass(f, p, "DBR"));
            }
            else
            {
                AddFunctions((f, p) => new DBRTwoPass(f, p, "DBR"));
            }
            // "DBRW" always uses the two-pass implementation, whatever the permission says.
            AddFunctions((f, p) => new DBRTwoPass(f, p, "DBRW"));

            // **** TM1 Functions ****
            AddFunctions((f, p) => new DBRA(f, p));
            AddFunctions((f, p) => new DFRST(f, p));
            AddFunctions((f, p) => new DIMIX(f, p));
            AddFunctions((f, p) => new DIMNM(f, p));
            AddFunctions((f, p) => new DIMSIZ(f, p));
            AddFunctions((f, p) => new DNEXT(f, p));
            AddFunctions((f, p) => new DNLEV(f, p));
            AddFunctions((f, p) => new DTYPE(f, p));
            AddFunctions((f, p) => new ELCOMP(f, p));
            AddFunctions((f, p) => new ELCOMPN(f, p));
            AddFunctions((f, p) => new ELISCOMP(f, p));
            AddFunctions((f, p) => new ELISPAR(f, p));
            AddFunctions((f, p) => new ELLEV(f, p));
            AddFunctions((f, p) => new ELPAR(f, p));
            AddFunctions((f, p) => new ELPARN(f, p));
            AddFunctions((f, p) => new ELSLEN(f, p));
            AddFunctions((f, p) => new ELWEIGHT(f, p));
            AddFunctions((f, p) => new SUBNM(f, p));
            AddFunctions((f, p) => new SUBSIZ(f, p));
            AddFunctions((f, p) => new TABDIM(f, p));
            AddFunctions((f, p) => new TM1ELLIST(f, p));
            AddFunctions((f, p) => new TM1GLOBALSANDBOX(f, p));
            AddFunctions((f, p) => new TM1INFO(f, p));
            AddFunctions((f, p) => new TM1RPTELISCONSOLIDATED(f, p));
            AddFunctions((f, p) => new TM1RPTELLEV(f, p));
            AddFunctions((f, p) => new TM1RPTROW(f, p));
            AddFunctions((f, p) => new TM1RPTTITLE(f, p));
            AddFunctions((f, p) => new TM1RPTVIEW(f, p));
            AddFunctions((f, p) => new VIEW(f, p));
        }

        private void AddZebraFunctions()
        {
            // These constructors take only the prefix; the runtime argument is ignored.
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.Axis(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.Categories(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionAxisOffset(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionAxis(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionCumulativeSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLabelsValuesSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionOffsetSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionPositiveSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionNegativeSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionFixSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLinesXValues(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionFirstCumulative(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLabelsPositiveSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLabelsNegativeSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLabelsFixPositiveSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLabelsFixNegativeSegments(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.ContributionLinesValues(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.LabelOffset(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.MaxFromSeriesWithBreak(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.MinFromSeries(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusPositive(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusNegative(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusLabels(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusPositiveLabels(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusNegativeLabels(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.PlusMinusDotYValues(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.MaxInv(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.MinInv(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.VarianceACTVOffset(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.VarianceACTVDeviationLabelsXValues(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.VarianceACTVSeries(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.VarianceACTVPositive(p));
            AddFunctions((f, p) => new TalmeVio.Web.SpreadsheetFunctions.RalteTra.VarianceACTVNegative(p));
        }

        /// <summary>
        /// Default overload: registers under Prefixes only, without the extra third prefix.
        /// </summary>
        private void AddFunctions(Func<FunctionRuntime, string, Function> creator)
        {
            AddFunctions(creator, false);
        }

        private void AddFunctions(Func<FunctionRuntime, string, Function> creator, bool includeXL4Prefix)
        {
            // Picks the prefix list and creates one instance per entry. For example, with
            // includeXL4Prefix true the creator runs three times.
            var prefixes = includeXL4Prefix ? PrefixesXL4 : Prefixes;
            foreach (var prefix in prefixes)
            {
                AddFunction(creator(this, prefix));
            }
        }

        private Function AddFunctionsAndReturnDefaultImplementation(Func<string, Function> creator)
        {
            // Prefixes[0] is null, so this creates the bare-name instance, which is also the one
            // returned.
            var result = creator(Prefixes[0]);

            AddFunction(result);

            // Starts at 1 because index 0 was already created and added above.
            for (int i = 1; i < Prefixes.Length; i++)
            {
                AddFunction(creator(Prefixes[i]));
            }

            return result;
        }

        /// <summary>
        /// Adds to both registries. The workbook set makes the function callable from formulas
        /// during calculation; m_Functions makes it findable by Evaluate, GetFunctionInstance and
        /// the listener setters.
        /// </summary>
        private void AddFunction(Function func)
        {
            m_wbs.Add(func);
            m_Functions.Add(func);
        }

        /// <summary>
        /// Unwrap the arguments and values and call the other Evaluate method.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        public void Evaluate(string function, TalmeVio.Web.Extensions.Functions.IArguments arguments, TalmeVio.Web.Extensions.Functions.IValue result)
        {
            // Converts the web-layer wrappers into the SpreadsheetGear argument and value types,
            // then uses the name lookup below.
            Evaluate(function, FunctionWrapper.UnwrapArguments(arguments), FunctionWrapper.UnwrapValue(result));
        }

        /// <summary>
        /// Evaluate the arguments using the spread sheet gear function named called function.
        /// </summary>
        /// <param name="function"></param>
        /// <param name="arguments"></param>
        /// <param name="result"></param>
        public void Evaluate(string function, IArguments arguments, IValue result)
        {
            // Case-insensitive match in the current culture, so "_XLL.XL3LOOKUP" finds the
            // "_xll."-prefixed instance. When more than one instance matches, the earliest
            // registered one is used.
            var func = m_Functions.FirstOrDefault(f => String.Equals(f.Name, function, StringComparison.CurrentCultureIgnoreCase));
            if (func == null)
            {
                // An unknown name is an error, not a null result, so callers must pass a
                // registered name that includes any prefix.
                throw new ArgumentException("Invalid function name: " + function);
            }

            func.Evaluate(arguments, result);
        }

        public string ParseFormulaLocalArgument(string Formula, string FunctionName, int ArgumentIndex)
        {
            // The Parse* and Localize/Globalize members below all forward to the query engine's
            // SpreadsheetCommon. The Local variants work on FormulaLocal text, the others on
            // invariant formula text.
            return m_Queries.SpreadsheetCommon.ParseFormulaLocalArgument(Formula, FunctionName, ArgumentIndex);
        }

        public string[] ParseFormulaLocalArguments(string Formula, string FunctionName)
        {
            return m_Queries.SpreadsheetCommon.ParseFormulaLocalArguments(Formula, FunctionName);
        }

        public string ParseFormulaLocalFunction(string Formula, string FunctionName)
        {
            return m_Queries.SpreadsheetCommon.ParseFormulaLocalFunction(Formula, FunctionName);
        }

        public string ParseFormulaArgument(string Formula, string FunctionName, int ArgumentIndex)
        {
            return m_Queries.SpreadsheetCommon.ParseFormulaArgument(Formula, FunctionName, ArgumentIndex);
        }

        public string[] ParseFormulaArguments(string Formula, string FunctionName)
        {
            return m_Queries.SpreadsheetCommon.ParseFormulaArguments(Formula, FunctionName);
        }

        public string ParseFormulaFunction(string Formula, string FunctionName)
        {
            return m_Queries.SpreadsheetCommon.ParseFormulaFunction(Formula, FunctionName);
        }

        public string LocalizeFormula(string Formula)
        {
            return m_Queries.SpreadsheetCommon.LocalizeFormula(Formula);
        }

        public string GlobalizeFormula(string Formula)
        {
            return m_Queries.SpreadsheetCommon.GlobalizeFormula(Formula);
        }

        /// <summary>
        /// The separator used when this class builds AND/OR and AGGREGATE formula text, so that
        /// generated formulas parse in the workbook's culture.
        /// </summary>
        public char ListSeparator => m_Queries.SpreadsheetCommon.ListSeparator;

        public void RecalculateAll()
        {
            // A full recalculation of every formula in the first pass; Calculate() uses the
            // engine's normal recalculation instead.
            Calculate(true);
        }

        public void Calculate()
        {
            Calculate(false);
        }

        /// <summary>
        /// Reports the query engine's own pass flag; this class keeps no pass state of its own.
        /// </summary>
        public bool FirstPass => m_Queries.FirstPass;

        /// <summary>
        /// Raise the FirstPassComplete event.
        /// </summary>
        protected void OnFirstPassComplete()
        {
            FirstPassComplete?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Runs up to three engine calculations. The first pass is always run. A second pass
        /// follows when writebacks, formula actions or the query engine changed something. A third
        /// follows when second-pass formula actions changed cells. Cell grids are synchronised for
        /// the whole sequence.
        /// </summary>
        private void Calculate(bool RecalculateAll)
        {
            using (Logger.InformationTimer("Calculate two passes with RecalculateAll {RecalculateAll}", RecalculateAll).WithCallerName())
            using (Workbook.Worksheets.SynchroniseCellGrids(true))
            {
                try
                {
                    // The query engine's BeforeCalculate hook runs before any formula is
                    // evaluated.
                    ExecBeforeCalculate();

                    // This using has no braces, so it scopes only the following if/else; the timer
                    // covers just the first calculation.
                    using (Logger.InformationTimer("Calculate first pass").WithCallerStep("FirstPass"))
                    if (RecalculateAll)
                    {
                        // CalculateFull recalculates every formula in the workbook set, not just
                        // those marked dirty.
                        m_wbs.CalculateFull();
                    }
                    else
                    {
                        m_wbs.Calculate();
                    }

                    bool bSecondPassRequired;
                    using (Logger.InformationTimer("ExecFirstPassComplete").WithCallerStep("ExecFirstPassComplete"))
                    {
                        // True when the formula actions reset a cell or the query engine asks for
                        // another pass.
                        bSecondPassRequired = ExecFirstPassComplete();
                    }

                    if (bSecondPassRequired)
                    {
                        // A second incremental calculation picks up cells changed by writebacks,
                        // formula actions and query results.
                        using (Logger.InformationTimer("Calculate second pass").WithCallerStep("SecondPass"))
                        m_wbs.Calculate();
                    }

                    bool bAfter2ndpassrequired;
                    using (Logger.InformationTimer("ExecSecondPassComplete").WithCallerStep("ExecSecondPassComplete"))
                    {
                        // Runs even when no second pass happened, so the number formats,
                        // visibility changes and links queued in the first pass are still applied.
                        bAfter2ndpassrequired = ExecSecondPassComplete();
                    }

                    if (bAfter2ndpassrequired)
                    {
                        // Third calculation, run only when second-pass formula actions changed
                        // cells, followed by another visibility sweep.
                        using (Logger.InformationTimer("Calculate after second pass").WithCallerStep("AfterSecondPass"))
                        m_wbs.Calculate();
                        ExecSecondPassPostCalcComplete();
                    }
                }
                finally
                {
                    // Clears every queue even when a pass throws. Without it, stale writebacks or
                    // actions would run again in the next calculation. It also empties m_Links, so
                    // duplicate-link handling only sees links registered in this calculation.
                    Reset();
                }
            }
        }

        private void ExecBeforeCalculate()
        {
            m_Queries.BeforeCalculate();
        }

        /// <summary>
        /// Runs writebacks before formula actions, and both before the query engine's hook. The
        /// query engine call is on the left of ||, so it always runs, even when an action already
        /// reported a change.
        /// </summary>
        private bool ExecFirstPassComplete()
        {
            DoWritebacks();
            var change = DoFormulaActions();

            m_MicroChartRenderer.FirstPassComplete();
            var rc = m_Queries.FirstPassComplete() || change;
            // The FirstPassComplete event is raised after all first-pass processing, whether or
            // not a second pass follows.
            OnFirstPassComplete();
            return rc;
        }

        /// <summary>
        /// Applies the side effects queued during calculation in a fixed order. Only the result of
        /// the second-pass formula actions decides whether Calculate runs a third time.
        /// </summary>
        private bool ExecSecondPassComplete()
        {
            NumberFormatCells();
            ShowVisibleColumnsAndRows();
            AddDuplicateLinks();
            var change = DoSecondPassFormulaActions();

            m_MicroChartRenderer.SecondPassComplete();

            m_Queries.SecondPassComplete();

            return change;
        }

        private void ExecSecondPassPostCalcComplete()
        {
            // Runs on the same collections as before, now including requests added during the
            // extra calculation. ConsolidateAreas only reports entries whose requested state still
            // differs from the sheet.
            ShowVisibleColumnsAndRows();
        }

        /// <summary>
        /// Cached parse of NullReplacement; the number is used only when the flag is true.
        /// </summary>
        private bool m_ReplacementIsNumeric;
        private double m_NumberReplacement;
        private string m_StringReplacement;

        /// <summary>
        /// Independent of NullReplacement: assigning text does not turn replacement on, and
        /// SetResultToNull only uses the text when this flag is true.
        /// </summary>
        public bool NullReplacementSet { get; set; }

        public string NullReplacement
        {
            get { return m_StringReplacement; }
            // Parses with the current culture. For example, "0" makes null results the number 0,
            // while "n/a" keeps them as text.
            set
            {
                m_StringReplacement = value;

                if (m_StringReplacement != null)
                {
                    m_ReplacementIsNumeric = Double.TryParse(m_StringReplacement, out m_NumberReplacement);
                }
            }
        }

        /// <summary>
        /// Three outcomes: a numeric replacement gives a number, a text replacement gives text, and
        /// no replacement gives #N/A.
        /// </summary>
        internal void SetResultToNull(IValue result)
        {
            if (NullReplacementSet)
            {
                if (m_ReplacementIsNumeric)
                {
                    result.Number = m_NumberReplacement;
                }
                else
                {
                    result.Text = m_StringReplacement;
                }
            }
            else
            {
                result.Error = ValueError.NA;
            }
        }

        /// <summary>
        /// When the calling cell is part of an array formula, the whole block is filled so that
        /// every cell shows the replacement. For example, bounds of rows 2 to 4 and columns 1 to 2
        /// give a 3×2 array.
        /// </summary>
        internal void SetResultArrayToNull(IValue result, IArguments arguments)
        {
            int startRow = -1, endRow = -1, startCol = -1, endCol = -1;
            if (arguments.GetArrayFormulaInfo(ref startRow, ref startCol, ref endRow, ref endCol))
            {
                // A numeric replacement fills a double array, so the cells receive numbers and not
                // boxed objects.
                if (NullReplacementSet && m_ReplacementIsNumeric)
                {
                    double[,] data = new double[endRow - startRow + 1, endCol - startCol + 1];
                    for (int r = data.GetLowerBound(0); r <= data.GetUpperBound(0); r++)
                    {
                        for (int c = data.GetLowerBound(1); c <= data.GetUpperBound(1); c++)
                        {
                            data[r, c] = m_NumberReplacement;
                        }
                    }
                    result.SetArray(data);
                }
                else
                {
                    // Text replacement or #N/A, depending on whether replacement is switched on.
                    object defaultVal = NullReplacementSet ? m_StringReplacement : (object)ValueError.NA;
                    object[,] data = new object[endRow - startRow + 1, endCol - startCol + 1];
                    for (int r = data.GetLowerBound(0); r <= data.GetUpperBound(0); r++)
                    {
                        for (int c = data.GetLowerBound(1); c <= data.GetUpperBound(1); c++)
                        {
                            data[r, c] = defaultVal;
                        }
                    }
                    result.SetArray(data);
                }
            }
            else
            {
                // Not an array formula, so the single-value path applies.
                SetResultToNull(result);
            }
        }

        internal void SetResultToEmpty(IValue result)
        {
            result.Text = "";
        }

        /// <summary>
        /// Same shape rule as SetResultArrayToNull, but always fills with empty text, whatever the
        /// null-replacement settings are.
        /// </summary>
        internal void SetResultArrayToEmpty(IValue result, IArguments arguments)
        {
            int startRow = -1, endRow = -1, startCol = -1, endCol = -1;
            if (arguments.GetArrayFormulaInfo(ref startRow, ref startCol, ref endRow, ref endCol))
            {
                // If we specify empty no need to replace with the default value
                // we can just return "".
                object defaultVal = "";
                object[,] data = new object[endRow - startRow + 1, endCol - startCol + 1];
                for (int r = data.GetLowerBound(0); r <= data.GetUpperBound(0); r++)
                {
                    for (int c = data.GetLowerBound(1); c <= data.GetUpperBound(1); c++)
                    {
                        data[r, c] = defaultVal;
                    }
                }
                result.SetArray(data);
            }
            else
            {
                SetResultToEmpty(result);
            }
        }

        /// <summary>
        /// Lays values out in one row or one column of the result. Without an array formula the
        /// shape comes from the values: horizontal gives 1×n, vertical gives n×1. Inside an array
        /// formula the formula's block decides the shape, so extra values are dropped and missing
        /// ones stay null. For example, 5 vertical values in a 3-row block write only the first
        /// three.
        /// </summary>
        internal void SetResultArray<T>(IValue result, IArguments arguments, T[] values, Directions direction)
        {
            int startRow = -1, endRow = -1, startCol = -1, endCol = -1;
            if (!arguments.GetArrayFormulaInfo(ref startRow, ref startCol, ref endRow, ref endCol))
            {
                // Collapses the bounds to a single origin cell before growing them by the value
                // count; an empty values array gives an array with no columns, or no rows when
                // vertical.
                startCol = endCol = startRow = endRow = 0;
                if (direction == Directions.Horizontal)
                {
                    endCol += values.Length - 1;
                }
                else
                {
                    endRow += values.Length - 1;
                }
            }

            object[,] result2 = new object[endRow - startRow + 1, endCol - startCol + 1];
            if (direction == Directions.Horizontal)
            {
                // Write values to columns
                for (int i = 0; i < values.Length && i <= result2.GetUpperBound(1); i++)
                {
                    result2[0, i] = values[i];
                }
            }
            else
            {
                // Write values to rows
                for (int i = 0; i < values.Length && i <= result2.GetUpperBound(0); i++)
                {
                    result2[i, 0] = values[i];
                }
            }

            result.SetArray(result2);
        }

        internal void SetResultArray(IValue result, object[,] values)
        {
            result.SetArray(values);
        }

        /// <summary>
        /// Scan all cells for ParamLink functions that have duplicate formulas and make sure that EventRegister and LinkRegister are called
        /// </summary>
        private void AddDuplicateLinks()
        {
            if (m_Links.Count == 0)
            {
                return;
            }
            // Casts the stored bare-name instances to their concrete types to reach
            // RegisterLinkAndEvent; the fields must hold those types.
            var xl3Link = (XL3Link)m_XL3Link;
            var xl3WebReportLink = (XL3WebReportLink)m_XL3WebReportLink;
            foreach (var sheet in Workbook.Worksheets)
            {
                // A partial match on formula text, so prefixed calls such as "_xll.XL3Link(" are
                // found too. "XL3WebReportLink(" does not contain "XL3Link(", so web report links
                // are only handled by the second search.
                foreach (var cell in sheet.Cells.FindAll("XL3Link(", null, TalmeVio.Model.FindLookIn.Formulas, TalmeVio.Model.LookAt.Part, TalmeVio.Model.SearchOrder.ByColumns))
                {
                    LinkArgs args;
                    if (ShouldRegisterLinkAndEvent(sheet, cell, out args))
                    {
                        // Passes null where RegisterLink takes the formula; with a null formula
                        // RegisterLink only re-registers with the query engine and adds no new
                        // entry to m_Links.
                        xl3Link.RegisterLinkAndEvent(null, args.LinkTo, args.LinkToIsEmpty, args.LinkType, args.Cells, args.Values, sheet.Name, cell.Column, cell.Row);
                    }
                }

                foreach (var cell in sheet.Cells.FindAll("XL3WebReportLink(", null, TalmeVio.Model.FindLookIn.Formulas, TalmeVio.Model.LookAt.Part, TalmeVio.Model.SearchOrder.ByColumns))
                {
                    LinkArgs args;
                    if (ShouldRegisterLinkAndEvent(sheet, cell, out args))
                    {
                        xl3WebReportLink.RegisterLinkAndEvent(null, args.LinkTo, args.LinkType, sheet.Name, cell.Column, cell.Row, args.OpenInNewWindow);
                    }
                }
            }
        }

        /// <summary>
        /// True only when link arguments are stored for this formula text and they belong to a
        /// different cell. Example: A1 and B1 on Sheet1 hold the same formula and A1 registered it.
        /// The lookup for B1 finds column A and returns true; the lookup for A1 finds itself and
        /// returns false.
        /// </summary>
        private bool ShouldRegisterLinkAndEvent(Worksheet ws, Range cell, out LinkArgs args)
        {
            // The lookup uses FormulaLocal, so callers of RegisterLink must pass the formula in
            // that same text form or the lookup never hits.
            if (TryGetLinkCell(ws.Name, cell.FormulaLocal, out args))
            {
                // If link cell is not the current cell, then call registerlink and register event
                if (args.Sheet != ws.Name || args.Column != cell.Column || args.Row != cell.Row)
                {
                    return true;
                }
            }

            return false;
        }

        private void RegisterLinkCell(string sheet, string formula, LinkArgs args)
        {
            // Stores the arguments under a sheet-qualified key and a bare formula key. The bare
            // key is overwritten by the last registration on any sheet, so another sheet with the
            // same formula text gets those arguments.
            m_Links[sheet + "!" + formula] = args;
            m_Links[formula] = args;
        }

        private bool TryGetLinkCell(string sheet, string formula, out LinkArgs args)
        {
            // Tries the sheet-qualified key first and falls back to the bare formula key shared
            // across sheets.
            if (m_Links.TryGetValue(sheet + "!" + formula, out args) || m_Links.TryGetValue(formula, out args))
            {
                return true;
            }

            args = null;
            return false;
        }

        /// <summary>
        /// Snapshot of the arguments one link cell registered with. AddDuplicateLinks replays it
        /// for cells with the same formula text. The setters are private, so a snapshot never
        /// changes after construction.
        /// </summary>
        private class LinkArgs
        {
            internal LinkArgs(string linkTo, bool linkToIsEmpty, LinkType linkType, string sheet, int col, int row, bool openInNewWindow)
            {
                LinkTo = linkTo;
                LinkToIsEmpty = linkToIsEmpty;
                LinkType = linkType;
                Sheet = sheet;
                Column = col;
                Row = row;
                // Web report links carry no cells or values; empty arrays keep Cells and Values
                // non-null for both kinds of link.
                Cells = new string[0];
                Values = new object[0];
                OpenInNewWindow = openInNewWindow;
            }

            /// <summary>
            /// Chains to the constructor above with OpenInNewWindow false, then replaces the empty
            /// arrays.
            /// </summary>
            internal LinkArgs(string linkTo, bool linkToIsEmpty, LinkType linkType, string[] cells, object[] values, string sheet, int col, int row)
                : this(linkTo, linkToIsEmpty, linkType, sheet, col, row, false)
            {
                Cells = cells;
                Values = values;
            }

            internal string LinkTo
            {
                get;
                private set;
            }

            internal bool LinkToIsEmpty
            {
                get;
                private set;
            }

            internal LinkType LinkType
            {
                get;
                private set;
            }

            internal string Sheet
            {
                get;
                private set;
            }

            internal int Column
            {
                get;
                private set;
            }

            internal int Row
            {
                get;
                private set;
            }

            internal string[] Cells
            {
                get;
                private set;
            }

            internal object[] Values
            {
                get;
                private set;
            }

            internal bool OpenInNewWindow
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Keyed by formula text, with and without a sheet qualifier. RegisterLinkCell fills it and
        /// Reset replaces it.
        /// </summary>
        private ConcurrentDictionary<string, LinkArgs> m_Links;

        /// <summary>
        /// Add a new (link=>parameters) pair to the query engine.
        /// If called with formula then a link cell was encountered and we need to register the cell.
        /// If there is no formula we are doing a second pass on cells that have duplicate formulas
        /// and so we just need to re-register the link.
        /// </summary>
        /// <param name="formula">The formula where the function exists.</param>
        /// <param name="LinkTo">The Name of the Range or Sheet to link to if this cell is clicked.</param>
        /// <param name="LinkType">The type of object we are linking to on the sheet</param>
        /// <param name="parameters">A dictionary of parameters to be passed when the user clicks this cell by link.</param>
        /// <param name="Sheet">The origin sheetname to add to the query table collection</param>
        /// <param name="Col">The origin column to add to the query table collection</param>
        /// <param name="Row">The origin row to add to the query table collection</param>
        /// <param name="OpenInNewWindow">When linking, should the link be opened in a new window</param>
        internal Link RegisterWebReportLink(string formula, string LinkTo, LinkType LinkType, Dictionary<string, object> parameters, string sheet, int Col, int Row, bool OpenInNewWindow)
        {
            // A non-null formula means a cell evaluated the link itself; its arguments are
            // recorded so that AddDuplicateLinks can replay them for duplicates.
            if (formula != null)
            {
                RegisterLinkCell(sheet, formula, new LinkArgs(LinkTo, false, LinkType, sheet, Col, Row, OpenInNewWindow));
            }
            // Web report links always register with LinkToIsEmpty false and pass a parameter
            // dictionary instead of cell and value arrays.
            return m_Queries.RegisterLink(sheet, Col, Row, LinkTo, false, LinkType, parameters, false);
        }

        /// <summary>
        /// Add a new (link=>parameters) pair to the query engine.
        /// If called with formula then a link cell was encountered and we need to register the cell.
        /// If there is no formula we are doing a second pass on cells that have duplicate formulas
        /// and so we just need to re-register the link.
        /// </summary>
        /// <param name="formula">The formula where the function exists.</param>
        /// <param name="LinkTo">The Name of the Range or Sheet to link to if this cell is clicked.</param>
        /// <param name="LinkToIsEmpty"></param>
        /// <param name="LinkType">The type of object we are linking to on the sheet</param>
        /// <param name="cells">Each cell associated and valid with values</param>
        /// <param name="values">Each value associated with the cell.</param>
        /// <param name="Sheet">The origin sheetname to add to the query table collection</param>
        /// <param name="Col">The origin column to add to the query table collection</param>
        /// <param name="Row">The origin row to add to the query table collection</param>
        internal Link RegisterLink(string formula, string LinkTo, bool LinkToIsEmpty, LinkType LinkType, string[] cells, object[] values, string sheet, int Col, int Row)
        {
            if (formula != null)
            {
                // Records the full cell and value arrays so that a replay for a duplicate cell
                // passes the same data.
                RegisterLinkCell(sheet, formula, new LinkArgs(LinkTo, LinkToIsEmpty, LinkType, cells, values, sheet, Col, Row));
            }

            return m_Queries.RegisterLink(sheet, Col, Row, LinkTo, LinkToIsEmpty, LinkType, cells, values);
        }

        /// <summary>
        /// Add a new (link=>parameters) pair to the query engine.
        /// Check the cache and returns False if we do not have the Link indexed at that location
        /// </summary>
        /// <param name="Sheet">The Worksheet that contains the link</param>
        /// <param name="Col">The column of the link</param>
        /// <param name="Row">The row of the link</param>
        /// <param name="link">The link information</param>
        public bool TryGetLink(string sheet, int Col, int Row, out Link link)
        {
            // Lookup only; reads whatever the query engine holds for that cell.
            return m_Queries.TryGetLink(sheet, Col, Row, out link);
        }

        /// <summary>
        /// Add action to perform writeback. Writebacks are queued until we 
        /// finish processing the spreadsheet.
        /// </summary>
        internal void AddDoWriteback(DoWritebackArgs e)
        {
            // ConcurrentBag allows concurrent adds during calculation; it keeps no order, so
            // writebacks are not processed in the order they were queued.
            m_DoWritebacks.Add(e);
        }

        /// <summary>
        /// Do all the Writebacks that we have queued
        /// </summary>
        private void DoWritebacks()
        {
            // Merges all queued writebacks by connection, runs one controller per connection, then
            // resets the checkbox cells. Returning early when the bag is empty also means
            // DoWritebackCalled is only raised when something was queued.
            if (m_DoWritebacks.Count == 0)
            {
                return;
            }
            try
            {
                var toCheckboxReset = new List<Range>();
                var connArgs = new Dictionary<Connection, WritebackEventArgs>();

                foreach (var e in m_DoWritebacks)
                {
                    WritebackEventArgs args = null;
                    var sheet = Workbook.Worksheets[e.OutputWorksheet];
                    var cell = sheet.Cells[e.OutputAddress];
                    // The first writeback for a connection fixes the output sheet and point where
                    // errors are reported; later ones for the same connection only append their
                    // values.
                    if (!connArgs.TryGetValue(e.Write.Connection, out args))
                    {
                        // If the connection doesn't exist yet then we create it
                        args = new WritebackEventArgs(e.Write.Connection, Workbook.WritebackOptions, e.Write.Values, null);
                        args.DoWritebackSheet = sheet;
                        args.DoWritebackPoint = cell.Location;
                        connArgs.Add(e.Write.Connection, args);
                    }
                    else
                    {
                        // this should be a rare case, if we have more than one one Writeback for the same connection
                        args.Values.AddRange(e.Write.Values);
                    }

                    // Each output cell is collected once, so a cell shared by several writebacks
                    // is reset only once.
                    if (!toCheckboxReset.Contains(cell))
                    {
                        toCheckboxReset.Add(cell);
                    }
                }

                //	We now have a list of distinct connections and each has a wback args that contains all the cells
                //	we need to process for the writeback.
                foreach (var conn in connArgs)
                {
                    Range outputCell = null;
                    var args = conn.Value;
                    try
                    {
                        // The output cell is resolved before the controller runs, so that an
                        // exception from either step can still be written into it.
                        outputCell = args.DoWritebackSheet.Cells[args.DoWritebackPoint];
                        var wbctrl = new TalmeVio.Controller.Writeback.WritebackController(DataEngine, Workbook, conn.Key);
                        wbctrl.WritebackCells(conn.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error during WritebackCells");
                        if (outputCell != null)
                        {
                            outputCell.Value = ex.Message;
                        }
                        // After the first failing connection the loop stops, so later connections
                        // are not written back. The checkbox reset below still runs.
                        break;
                    }
                }
                foreach (var cell1 in toCheckboxReset)
                {
                    if (cell1 != null)
                    {
                        // Sets the cell to FALSE unless it already holds FALSE. The bool cast is
                        // reached only for logical cells, because || short-circuits. For example,
                        // TRUE and "x" both become FALSE.
                        if (cell1.ValueType != CellValueTypes.Logical || (bool)cell1.Value == true)
                        {
                            cell1.Value = false;
                        }
                    }
                }
            }
            finally
            {
                //Flush the old writeback args regardless of any exceptions.
                m_DoWritebacks = new ConcurrentBag<DoWritebackArgs>();
                // Raised from finally, so listeners hear about a writeback attempt even when it
                // failed.
                OnDoWritebackCalled();
            }
        }

        internal void OnDoWritebackCalled()
        {
            DoWritebackCalled?.Invoke(this, new EventArgs());
        }

        internal void AddFormulaAction(IArguments args, FormulaActionArgs e)
        {
            AddPassFormulaAction(args, e, m_FormulaActions);
        }

        internal void AddSecondPassFormulaAction(IArguments args, FormulaActionArgs e)
        {
            AddPassFormulaAction(args, e, m_SecondPassFormulaActions);
        }

        private static string GetArgsKey(IArguments args)
        {
            // Key in "Sheet!A1" form; the zero-based row becomes one-based. For example,
            // CurrentRow 4 on Sheet1 gives a key ending in "5".
            return args.CurrentWorksheet.Name + "!" + SpreadsheetCommon.ColumnLetter(args.CurrentColumn) + (args.CurrentRow + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static void AddPassFormulaAction(IArguments args, FormulaActionArgs e, ConcurrentDictionary<string, FormulaActionArgs> actions)
        {
            // Only add action if no action exists at address, or the action at address can be overridden
            string key = GetArgsKey(args);
            FormulaActionArgs found;
            // The new action is stored when it cannot be overridden, when the cell has no action
            // yet, or when the existing action can be overridden. Only an overridable newcomer
            // against a non-overridable existing action is dropped. The check and the write are
            // separate calls, not one atomic step.
            if (!e.CanOverride || !actions.TryGetValue(key, out found) || found.CanOverride)
            {
                actions[key] = e;
            }
        }

        private bool DoFormulaActions()
        {
            return DoPassFormulaActions(ref m_FormulaActions);
        }

        private bool DoSecondPassFormulaActions()
        {
            return DoPassFormulaActions(ref m_SecondPassFormulaActions);
        }

        /// <summary>
        /// Taken by ref so that the finally block can replace the caller's field itself, which
        /// empties the queue for the next pass.
        /// </summary>
        private bool DoPassFormulaActions(ref ConcurrentDictionary<string, FormulaActionArgs> actions)
        {
            if (actions.Count == 0)
            {
                return false;
            }

            // Indicate if values/formulas have changed (i.e. a recalculate is required)
            bool changed = false;
            try
            {
                foreach (var action in actions.Values)
                {
                    Range resetCell = null;
                    try
                    {
                        // Resolves the reset cell before running the action; an action without
                        // both a worksheet and a location resets nothing.
                        if (!action.ResetWorksheet.IsNullOrEmpty() && !action.ResetLocation.IsNullOrEmpty())
                        {
                            resetCell = Workbook.Worksheets[action.ResetWorksheet].Cells[action.ResetLocation];
                        }

                        action.Action();

                        // A successful action writes ResetValue back into its cell and reports a
                        // change, which makes Calculate run another pass.
                        if (resetCell != null && resetCell.Value != action.ResetValue)
                        {
                            resetCell.Value = action.ResetValue;
                            changed = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (resetCell != null)
                        {
                            resetCell.Value = ex.Message;
                            changed = true;
                        }
                    }
                }
            }
            finally
            {
                //Flush the old formula actions regardless of any exceptions.
                actions = new ConcurrentDictionary<string, FormulaActionArgs>();
            }

            return changed;
        }

        /// <summary>
        /// Signal an Event so that we can update a DynamicPicture
        /// </summary>
        /// <param name="alttext">The alttext to render on the picture</param>
        /// <param name="url">The url that we are using to populate the image</param>
        /// <param name="resize">Resize should change the image size, or should it be scaled to fit within the current object</param>
        /// <param name="function">Either CALROTIA_DynamicPicture or XL3Links, for logging during on change.</param>
        /// <param name="worksheet">The worksheet on which to perform the change</param>
        /// <param name="column">The column of the cell to perform the change</param>
        /// <param name="row">The row of the cell to perform the change</param>
        internal void SetDynamicPicture(string alttext, string url, bool resize, string function, string worksheet, int column, int row)
        {
            // Nothing is queued; the event is raised at once, during calculation.
            OnDynamicPictureChange(alttext, url, resize, function, worksheet, column, row);
        }

        internal void ChartPropertyChangeFired(string sheetName, SetPropertyController.ChartPropertyChangeEventArgs e)
        {
            // These Fired methods pass straight through to the matching On* raisers, so handlers
            // run synchronously on the calculating thread.
            OnChartPropertyChange(sheetName, e);
        }

        internal void ChartAxisChangeFired(string sheetName, SetPropertyController.ChartAxisChangeEventArgs e)
        {
            OnChartAxisChange(sheetName, e);
        }

        internal void DimensionSlicerEnabledChangeFired(SlicerEventArgs e)
        {
            OnDimensionSlicerEnabledChange(e);
        }

        internal void ShapePropertyChangeFired(string sheetName, SetPropertyController.ChartPropertyChangeEventArgs e)
        {
            OnShapePropertyChange(sheetName, e);
        }

        internal void PowerBIPropertyChangeFired(SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject> e)
        {
            OnPowerBIPropertyChange(e);
        }

        internal void SmallMultiplePropertyChangeFired(SetPropertyController.ObjectPropertyChangeEventArgs<SmallMultipleChart> e)
        {
            OnSmallMultiplePropertyChange(e);
        }

        internal void SetColumnVisible(IWorksheet Worksheet, int Index, bool Visible)
        {
            // Stored as a hidden flag, the inverse of Visible, and applied later by
            // ShowVisibleColumnsAndRows.
            var key = Worksheet.Name + "!" + Index.ToString();
            // By using key overwrite same key if the user scrolls on the screen
            m_HiddenColumns[key] = new CellHiddenEventArgs(Worksheet, Index, !Visible);
        }

        internal void SetRowVisible(IWorksheet Worksheet, int Index, bool Visible)
        {
            var key = Worksheet.Name + "!" + Index.ToString();
            // By using key overwrite same key if the user scrolls on the screen
            m_HiddenRows[key] = new CellHiddenEventArgs(Worksheet, Index, !Visible);
        }

        internal void SetSheetVisible(string sheetname, bool Visible)
        {
            // The last request for a sheet during the calculation wins.
            m_VisibleSheets[sheetname] = Visible;
        }

        /// <summary>
        /// Turns the collected requests into events. Columns and rows are merged into contiguous
        /// ranges first; sheets are reported one by one. Nothing is changed here directly; handlers
        /// of the events apply the changes.
        /// </summary>
        private void ShowVisibleColumnsAndRows()
        {
            if (m_HiddenColumns != null && m_HiddenColumns.Count > 0)
            {
                var consolidatedAreas = ConsolidateAreas(m_HiddenColumns, true);
                foreach (var item in consolidatedAreas)
                {
                    OnColumnHiddenChange(item);
                }
            }
            if (m_HiddenRows != null && m_HiddenRows.Count > 0)
            {
                var consolidatedAreas = ConsolidateAreas(m_HiddenRows, false);
                foreach (var item in consolidatedAreas)
                {
                    OnRowHiddenChange(item);
                }
            }
            if (m_VisibleSheets != null && m_VisibleSheets.Count > 0)
            {
                foreach (var item in m_VisibleSheets)
                {
                    var sheet = Workbook.Worksheets[item.Key];

                    // Hidden and very hidden are assumed to be Hidden by Excel, and visible to TalmeVio
                    if (sheet != null && (sheet.Visible == Model.Worksheet.Visibility.Visible) != item.Value)
                    {
                        var e = new SheetVisibleEventArgs(item.Key, item.Value);
                        OnSheetVisibleChange(e);
                    }
                }
            }
        }

        /// <summary>
        /// Drops requests that already match the sheet, groups the rest by worksheet and requested
        /// state, sorts the indexes and merges consecutive runs. Example: hide requests for indexes
        /// 2, 3, 4 and 7 on one sheet give two ranges, start 2 count 3 and start 7 count 1. Returns
        /// null when there is nothing to do; both callers check Count first.
        /// </summary>
        private static List<RangeHiddenEventArgs> ConsolidateAreas(ConcurrentDictionary<string, CellHiddenEventArgs> hiddenareas, bool OnColumns)
        {
            if (hiddenareas == null || hiddenareas.Count == 0)
            {
                return null;
            }
            //Consolidate index areas (columns or rows), by worksheet and Hidden state
            var HiddenIndexesByWorksheet =
                from idx in hiddenareas.Values
                where (OnColumns && idx.WorkSheet.Cells[0, idx.Index].EntireColumn.Hidden != idx.Hidden)
                    ||
                    (!OnColumns && idx.WorkSheet.Cells[idx.Index, 0].EntireRow.Hidden != idx.Hidden)
                group idx by new { idx.WorkSheet, idx.Hidden } into mygroup
                select new
                {
                    WorkSheet = mygroup.Key.WorkSheet,
                    Hidden = mygroup.Key.Hidden,
                    Indexes = from Index in mygroup select Index.Index into ix orderby ix ascending select ix
                };

            var myResult = new List<RangeHiddenEventArgs>();

            //Determine ranges, and their Hidden state
            foreach (var hia in HiddenIndexesByWorksheet)
            {
                // Seeding prev with int.MinValue makes the first index start a new run; counter is
                // still 0 at that point, so nothing is emitted yet.
                int prev = int.MinValue;
                int startIndex = int.MinValue;
                int counter = 0;

                foreach (var curr in hia.Indexes)
                {
                    if (curr != prev + 1) //current element is not adjacent to previous one
                    {
                        //write previously consolidated range
                        if (counter > 0)
                        {
                            // Emits the finished run before starting a new one at curr.
                            myResult.Add(new RangeHiddenEventArgs(hia.WorkSheet, startIndex, counter, hia.Hidden));
                        }
                        startIndex = curr;
                        counter = 0;
                    }
                    prev = curr;
                    counter++;
                }
                //write last consolidated range if necessary
                if (counter > 0)
                {
                    myResult.Add(new RangeHiddenEventArgs(hia.WorkSheet, startIndex, counter, hia.Hidden));
                }
            }

            return myResult;
        }

        /// <summary>
        /// Replaces every per-calculation collection and resets the query engine, the renderer and
        /// the format-condition cache, which also recomputes today's date boundaries. It is called
        /// at the end of the constructor and after every Calculate.
        /// </summary>
        private void Reset()
        {
            m_NumberFormattedCells = new ConcurrentBag<NumberFormattedCell>();
            m_HiddenColumns = new ConcurrentDictionary<string, CellHiddenEventArgs>();
            m_HiddenRows = new ConcurrentDictionary<string, CellHiddenEventArgs>();
            m_VisibleSheets = new ConcurrentDictionary<string, bool>();
            m_DoWritebacks = new ConcurrentBag<DoWritebackArgs>();
            m_FormulaActions = new ConcurrentDictionary<string, FormulaActionArgs>();
            m_SecondPassFormulaActions = new ConcurrentDictionary<string, FormulaActionArgs>();
            m_Links = new ConcurrentDictionary<string, LinkArgs>();

            m_Queries.Reset();
            m_MicroChartRenderer.Reset();

            _formatConditionEvauationInfo.Reset();
        }

        /// <summary>
        /// Used in AnalysisCell only to render charts in sheet immediately after Refresh
        /// </summary>
        public void MicrochartsAddedOutsideCalc()
        {
            m_MicroChartRenderer.MicrochartsAddedOutsideCalc();
        }

        /// <summary>
        /// Renders a Microchart, calculated by the TalmeVio Spreadheetgear add in.
        /// </summary>
        /// <param name="sheet">The worksheet containing the microchart.</param>
        /// <param name="column">The column containing the microchart.</param>
        /// <param name="row">The row containing the microchart.</param>
        /// <param name="stream"></param>
        /// <param name="format"></param>
        public void RenderImage(string sheet, int column, int row, Stream stream, ImageFormat format)
        {
            // The RenderImage and RenderForInlinePdf overloads only forward to the shared renderer
            // with the microchart's sheet, column and row.
            m_MicroChartRenderer.Render(sheet, column, row, stream, format);
        }

        public Bitmap RenderImage(string sheet, int column, int row)
        {
            return m_MicroChartRenderer.Render(sheet, column, row);
        }

        public string RenderImage(string sheet, int column, int row, ImageFormat format)
        {
            return m_MicroChartRenderer.Render(sheet, column, row, format);
        }

        public TalmeVio.Model.InCellFormatterCollection RenderForInlinePdf(string sheet, int column, int row)
        {
            return m_MicroChartRenderer.RenderForInlinePdf(sheet, column, row);
        }

        public string RenderImageInline(string sheet, int column, int row, Dictionary<string, string> customSpanStyles)
        {
            return m_MicroChartRenderer.RenderInline(sheet, column, row, customSpanStyles);
        }

        /// <summary>
        /// This event is fired once for each EDS formula in the spreadsheet
        /// </summary>
        public event EventHandler<FunctionFiredEventArgs> FunctionCalled;
        public event EventHandler<RangeHiddenEventArgs> ColumnHiddenChange;
        public event EventHandler<RangeHiddenEventArgs> RowHiddenChange;
        public event EventHandler<SheetVisibleEventArgs> SheetVisibleChange;
        public event EventHandler<QueryTableFunctionFiredEventArgs> QueryTableFunctionCalled;
        public event EventHandler<TableFunctionFiredEventArgs> TableFunctionCalled;
        public event EventHandler<DynamicPictureChangeEventArgs> DynamicPictureChange;
        public event EventHandler<ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs>> ChartPropertyChange;
        public event EventHandler<ChartChangeEventArgs<SetPropertyController.ChartAxisChangeEventArgs>> ChartAxisChange;
        public event EventHandler<SlicerEventArgs> DimensionSlicerEnabledChange;
        public event EventHandler<ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs>> ShapePropertyChange;
        public event EventHandler<SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject>> PowerBIPropertyChange;
        public event EventHandler<SetPropertyController.ObjectPropertyChangeEventArgs<SmallMultipleChart>> SmallMultiplePropertyChange;
        public event EventHandler<MicroChartAddedEventArgs> MicroChartAdded;
        /// <summary>
        /// Raised once per calculation, after all first-pass processing.
        /// </summary>
        public event EventHandler FirstPassComplete;
        /// <summary>
        /// Raised after each non-empty writeback batch, including a batch that failed.
        /// </summary>
        public event EventHandler<EventArgs> DoWritebackCalled;
        public event EventHandler<EventArgsWithReturnValue<string, object>> ReportInfoCalled;
        public event EventHandler<EventArgsWithReturnValue<string>> DisplayLanguageCalled;

        internal string OnDisplayLanguageCalled()
        {
            // The handlers fill Value in the args. With no subscriber the method returns whatever
            // Value the args were created with.
            var e = new EventArgsWithReturnValue<string>();
            DisplayLanguageCalled?.Invoke(this, e);
            return e.Value;
        }

        internal object OnReportInfoCalled(string info)
        {
            // Same request and answer pattern as OnDisplayLanguageCalled, with the info key passed
            // in the args.
            var e = new EventArgsWithReturnValue<string, object>(info);
            ReportInfoCalled?.Invoke(this, e);
            return e.Value;
        }
        internal void OnColumnHiddenChange(RangeHiddenEventArgs rhea)
        {
            if (ColumnHiddenChange != null)
            {
                ColumnHiddenChange(this, rhea);
            }
        }

        internal void OnRowHiddenChange(RangeHiddenEventArgs rhea)
        {
            if (RowHiddenChange != null)
            {
                RowHiddenChange(this, rhea);
            }
        }

        internal void OnSheetVisibleChange(SheetVisibleEventArgs shea)
        {
            if (SheetVisibleChange != null)
            {
                SheetVisibleChange(this, shea);
            }
        }

        internal void OnDynamicPictureChange(string alttext, string url, bool resize, string function, string worksheet, int column, int row)
        {
            if (DynamicPictureChange != null)
            {
                DynamicPictureChange(this, new DynamicPictureChangeEventArgs(alttext, url, resize, function, worksheet, column, row));
            }
        }

        internal void OnChartPropertyChange(string sheetName, SetPropertyController.ChartPropertyChangeEventArgs e)
        {
            if (ChartPropertyChange != null)
            {
                ChartPropertyChange(this, new ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs>(sheetName, e));
            }
        }

        internal void OnChartAxisChange(string sheetName, SetPropertyController.ChartAxisChangeEventArgs e)
        {
            if (ChartAxisChange != null)
            {
                ChartAxisChange(this, new ChartChangeEventArgs<SetPropertyController.ChartAxisChangeEventArgs>(sheetName, e));
            }
        }

        internal void OnDimensionSlicerEnabledChange(SlicerEventArgs e)
        {
            if (DimensionSlicerEnabledChange != null)
            {
                DimensionSlicerEnabledChange(this, e);
            }
        }

        internal void OnShapePropertyChange(string sheetName, SetPropertyController.ChartPropertyChangeEventArgs e)
        {
            if (ShapePropertyChange != null)
            {
                ShapePropertyChange(this, new ChartChangeEventArgs<SetPropertyController.ChartPropertyChangeEventArgs>(sheetName, e));
            }
        }

        internal void OnPowerBIPropertyChange(SetPropertyController.ObjectPropertyChangeEventArgs<TalmeVio.Model.PowerBI.DisplayObject> e)
        {
            PowerBIPropertyChange?.Invoke(this, e);
        }

        internal void OnSmallMultiplePropertyChange(SetPropertyController.ObjectPropertyChangeEventArgs<SmallMultipleChart> e)
        {
            SmallMultiplePropertyChange?.Invoke(this, e);
        }

        /// <summary>
        /// Set or remove the FuncitonCalled event for each of the supplied functions. Strips the prefix _xll. from the supplied function names.
        /// </summary>
        /// <param name="Listen"></param>
        /// <param name="FunctionNames">The names of the functions (with or without the _xml. prefix).</param>
        public void SetFunctionListeners(bool Listen, params string[] FunctionNames)
        {
            // Builds every prefix-plus-name combination, case-insensitive in the current culture.
            // For example, "XL3Lookup" yields the bare name and "_xll.XL3Lookup". Instances
            // registered under the extra third prefix are not included, so their RaiseEvents flag
            // is left unchanged.
            var functionNames = new HashSet<string>(
                from func in FunctionNames
                from prefix in Prefixes
                select prefix + func,
                StringComparer.CurrentCultureIgnoreCase);

            foreach (var func in m_Functions)
            {
                if (functionNames.Contains(func.Name))
                {
                    func.RaiseEvents = Listen;
                }
            }
        }

        /// <summary>
        /// Set or remove the FunctionCalled event for the given function. Strips the prefix _xll. from the name supplied.
        /// </summary>
        /// <param name="FunctionName">The name of the function (with or without the _xll. prefix).</param>
        /// <param name="Listen"></param>
        public void SetFunctionListener(string FunctionName, bool Listen)
        {
            // Same matching as SetFunctionListeners, done with nested loops for one name. A name
            // that already carries "_xll." still matches through the null prefix.
            foreach (var func in m_Functions)
            {
                foreach (var prefix in Prefixes)
                {
                    if (String.Equals(func.Name, prefix + FunctionName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        func.RaiseEvents = Listen;
                    }
                }
            }
        }

        internal void SignalFunctionCalled(Function func, IArguments arguments)
        {
            // Passing null to a params parameter makes Parameters itself null, not an array
            // holding null, so handlers must allow a null array.
            SignalFunctionCalled(func, arguments, null);
        }

        internal void SignalFunctionCalled(Function func, IArguments arguments, params object[] Parameters)
        {
            // The sheet, column and row come from the calling cell's arguments.
            SignalFunctionCalled(func.Name, arguments.CurrentWorksheet.Name, arguments.CurrentColumn, arguments.CurrentRow, Parameters);
        }

        internal void SignalFunctionCalled(string func, string worksheet, int column, int row, params object[] Parameters)
        {
            OnFunctionCalled(func, worksheet, column, row, Parameters);
        }

        /// <summary>
        /// Raise the FunctionCalled event.
        /// </summary>
        /// <param name="functionname">The name of the function raising the event.</param>
        /// <param name="sheetname">The origin sheetname</param>
        /// <param name="col">The origin column</param>
        /// <param name="row">The origin row</param>
        /// <param name="Parameters"></param>
        protected void OnFunctionCalled(string functionname, string sheetname, int col, int row, object[] Parameters)
        {
            if (FunctionCalled != null)
            {
                FunctionCalled(this, new FunctionFiredEventArgs(functionname, sheetname, col, row, Parameters));
            }
        }

        internal void SignalQueryTableFunctionCalled(
            Function func,
            IArguments arguments,
            string queryTableSheetName,
            string queryTableName,
            string Sql,
            string Paramname,
            object Value,
            ref object ret)
        {
            // ret is passed in and may be replaced by the handlers.
            OnQueryTableFunctionCalled(
                func.Name,
                arguments.CurrentWorksheet.Name,
                arguments.CurrentColumn,
                arguments.CurrentRow,
                queryTableSheetName,
                queryTableName,
                Sql,
                Paramname,
                Value,
                ref ret);
        }

        /// <summary>
        /// Raise the QueryTableFunctionCalled event
        /// </summary>
        /// <param name="Value"></param>
        /// <param name="Paramname"></param>
        /// <param name="Sql"></param>
        /// <param name="functionname">The name of the function raising the event.</param>
        /// <param name="sheetname">The origin sheetname</param>
        /// <param name="col">The origin column</param>
        /// <param name="row">The origin row</param>
        /// <param name="queryTableSheetName">The name of the sheet the function applies to.</param>
        /// <param name="queryTableName">The name of the query table the function applies to.</param>
        /// <param name="ret">The value returned by the event handlers</param>
        protected void OnQueryTableFunctionCalled(string functionname, string sheetname, int col, int row, string queryTableSheetName, string queryTableName, string Sql, string Paramname, object Value, ref object ret)
        {
            if (QueryTableFunctionCalled != null)
            {
                QueryTableFunctionFiredEventArgs e = new QueryTableFunctionFiredEventArgs(functionname, sheetname, col, row, queryTableSheetName, queryTableName, Sql, Paramname, Value, ret);
                QueryTableFunctionCalled(this, e);
                // Handlers can change the function's return value through e.ReturnValue. With no
                // subscriber, ret keeps the caller's value.
                ret = e.ReturnValue;
            }
        }

        internal void SignalTableFunctionCalled(Function func, IArguments arguments, List<string> tableNames)
        {
            OnTableFunctionCalled(
                func.Name,
                arguments.CurrentWorksheet.Name,
                arguments.CurrentColumn,
                arguments.CurrentRow,
                tableNames);
        }

        /// <summary>
        /// Raise the TableFunctionCalled event
        /// </summary>
        /// <param name="functionname">The name of the function raising the event.</param>
        /// <param name="sheetname">The origin sheetname</param>
        /// <param name="col">The origin column</param>
        /// <param name="row">The origin row</param>
        /// <param name="tableNames">The tables with changes, or an empty collection if all tables have changes.</param>
        protected void OnTableFunctionCalled(
            string functionname,
            string sheetname,
            int col,
            int row,
            List<string> tableNames)
        {
            if (TableFunctionCalled != null)
            {
                TableFunctionFiredEventArgs args = new TableFunctionFiredEventArgs(functionname, sheetname, col, row, tableNames);
                TableFunctionCalled(this, args);
            }
        }

        internal void SignalMicroChartAdded(IWorksheet sheet, int col, int row, MicroChartsFunctionInfo functionInfo, IRange cell, int Dpi)
        {
            var te = new MicroChartAddedEventArgs(sheet.Name, col, row, functionInfo);
            // SizeF.Empty is passed when the caller gives no size; the overload below passes an
            // explicit size to MeasureMicroChart.
            te.MeasureMicroChart(cell, Dpi, SizeF.Empty);
            OnMicroChartAdded(te);
        }

        internal void SignalMicroChartAdded(IWorksheet sheet, int col, int row, MicroChartsFunctionInfo functionInfo, IRange cell, int Dpi, SizeF size)
        {
            var te = new MicroChartAddedEventArgs(sheet.Name, col, row, functionInfo);
            te.MeasureMicroChart(cell, Dpi, size);
            OnMicroChartAdded(te);
        }

        internal void SignalMicroChartAdded(
            MicroChartAddedEventArgs mce,
            IRange cell,
            int Dpi
            )
        {
            mce.MeasureMicroChart(cell, Dpi, SizeF.Empty);
            OnMicroChartAdded(mce);
        }

        protected void OnMicroChartAdded(MicroChartAddedEventArgs mce)
        {
            if (MicroChartAdded != null)
            {
                MicroChartAdded(this, mce);
            }
        }

        /// <summary>
        /// Lazily yields the conditions that apply to the cell. For OpenXML workbooks every
        /// applying condition is yielded in order, stopping after one marked StopIfTrue. For other
        /// file formats only the first applying condition is yielded. A cell with no conditions
        /// yields nothing.
        /// </summary>
        public IEnumerable<IFormatCondition> GetFormatConditions(IRange cell)
        {
            if (cell.FormatConditions.Count == 0)
            {
                yield break;
            }
            var ff = m_SsgWorkbook.SsgWorkbook.FileFormat;
            //Excel2007 files require any matching format conditions to be applied.
            //Earlier files required the first matching to be applied.
            if (ff == SpreadsheetGear.FileFormat.OpenXMLWorkbook || ff == SpreadsheetGear.FileFormat.OpenXMLWorkbookMacroEnabled)
            {
                foreach (var cond in GetFormatConditionsForCell(cell))
                {
                    yield return cond;

                    if (cond.StopIfTrue)
                    {
                        break;
                    }
                }
            }
            else
            {
                // FirstOrDefault stops the lazy inner sequence after the first match, so the later
                // conditions are never evaluated.
                var cond = GetFormatConditionsForCell(cell).FirstOrDefault();
                if (cond != null)
                {
                    yield return cond;
                }
            }
        }

        /// <summary>
        /// Tests each condition in index order and yields those that apply. Formula-like types are
        /// evaluated on the cell's worksheet; the others use the cached range statistics. Types not
        /// listed leave applies false.
        /// </summary>
        private IEnumerable<IFormatCondition> GetFormatConditionsForCell(IRange cell)
        {
            for (int i = 0; i < cell.FormatConditions.Count; i++)
            {
                var condition = cell.FormatConditions[i];
                bool applies = false;
                switch (condition.Type)
                {
                    case FormatConditionType.CellValue:
                    case FormatConditionType.Expression:
                    case FormatConditionType.TextString:
                        {
                            string formula = null;
                            switch (condition.Type)
                            {
                                case FormatConditionType.Expression:
                                    // Expression formulas have ROW()/COLUMN() replaced and the
                                    // leading "=" removed before evaluation.
                                    formula = FixConditionForFormula(cell, condition.Formula1);
                                    break;
                                case FormatConditionType.CellValue:
                                    // Builds a comparison against the cell's own address, such as
                                    // $B$2, so the engine reads the current cell value.
                                    formula = GenerateCondionFormula(cell, condition, cell.Address);
                                    break;
                                case FormatConditionType.TextString:
                                    //SpreadsheetGear doesnt return the Formula for a specific text format condition, so we have to pull it apart and make it ourselves
                                    formula = condition.Formula1;
                                    if (!formula.IsNullOrEmpty() && formula[0] == '=')
                                    {
                                        formula = formula.Substring(1);
                                    }
                                    break;
                            }

                            // A null or empty formula, for example from the None operator, means
                            // the condition does not apply.
                            if (!string.IsNullOrEmpty(formula))
                            {
                                var r = cell.Worksheet.EvaluateValue(formula);
                                applies = IsTrue(r);
                            }
                            break;
                        }
                    case FormatConditionType.TimePeriod:
                        // Time-period conditions compare the cell value with the date boundaries
                        // computed in Reset.
                        applies = _formatConditionEvauationInfo.IsTrue(cell.Value, condition.DateOperator);
                        break;

                    case FormatConditionType.Top10:
                        applies = _formatConditionEvauationInfo.IsTrue(cell.Value, condition.Top10, condition.AppliesTo);
                        break;

                    case FormatConditionType.AboveAverage:
                        applies = _formatConditionEvauationInfo.IsTrue(cell.Value, condition.AboveAverage, condition.AppliesTo);
                        break;

                    case FormatConditionType.ColorScale:
                    case FormatConditionType.DataBar:
                    case FormatConditionType.IconSet:
                        // Colour scales, data bars and icon sets apply only to numeric cells;
                        // their thresholds come from GetConditionValue.
                        applies = cell.ValueType == SpreadsheetGear.ValueType.Number;
                        break;

                    case FormatConditionType.BlanksCondition:
                        applies = _formatConditionEvauationInfo.IsBlank(cell.Value);
                        break;

                    case FormatConditionType.NoBlanksCondition:
                        applies = !_formatConditionEvauationInfo.IsBlank(cell.Value);
                        break;

                    case FormatConditionType.ErrorsCondition:
                        applies = _formatConditionEvauationInfo.IsError(cell.Value);
                        break;

                    case FormatConditionType.NoErrorsCondition:
                        applies = !_formatConditionEvauationInfo.IsError(cell.Value);
                        break;

                    case FormatConditionType.UniqueValues:
                        applies = _formatConditionEvauationInfo.IsTrue(cell.Value, condition.UniqueValues, condition.AppliesTo);
                        break;
                }
                if (applies)
                {
                    yield return condition;
                }
            }
        }

        /// <summary>
        /// Spreadsheet-style truthiness. true is true, any non-zero double is true, and a string is
        /// true if it parses as true either with bool.TryParse or through the workbook culture's
        /// constants. Everything else, including null and errors, is false.
        /// </summary>
        private bool IsTrue(object val)
        {
            if (val is bool)
            {
                if ((bool)val)
                {
                    return true;
                }
            }
            else if (val is double)
            {
                if ((double)val != 0)
                {
                    return true;
                }
            }
            else if (val is string)
            {
                bool r;
                if (bool.TryParse((string)val, out r) && r)
                {
                    return true;
                }
                if (TalmeVio.Web.ExcelConstants.TryParse((string)val, Workbook.CurrentCulture, out r) && r)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Evaluates both bounds and swaps them when the first is larger, so a Between condition
        /// written as 10 and 5 still tests min 5 and max 10. No swap happens unless both results
        /// are IComparable.
        /// </summary>
        private void SortConditions(IRange cell, IFormatCondition condition, out string formula1, out string formula2)
        {
            formula1 = FixConditionForFormula(cell, condition.Formula1);
            formula2 = FixConditionForFormula(cell, condition.Formula2);
            var r1 = cell.Worksheet.EvaluateValue(formula1) as IComparable;
            var r2 = cell.Worksheet.EvaluateValue(formula2) as IComparable;
            if (r1 != null && r2 != null && r1.CompareTo(r2) > 0)
            {
                string temp = formula1;
                formula1 = formula2;
                formula2 = temp;
            }
        }

        /// <summary>
        /// Turns a cell-value condition into formula text. For example, Between 5 and 10 on $B$2
        /// with separator "," gives "AND($B$2&gt;=5,$B$2&lt;=10)", and Greater 3 gives
        /// "($B$2&gt;3)". None returns null, and any other operator throws.
        /// </summary>
        private string GenerateCondionFormula(IRange cell, IFormatCondition condition, string CellValue)
        {
            switch (condition.Operator)
            {
                case FormatConditionOperator.Between:
                    {
                        string min, max;
                        SortConditions(cell, condition, out min, out max);
                        return "AND(" + CellValue + ">=" + min + m_Queries.SpreadsheetCommon.ListSeparator + CellValue + "<=" + max + ")";
                    }
                case FormatConditionOperator.NotBetween:
                    {
                        string min, max;
                        SortConditions(cell, condition, out min, out max);
                        return "OR(" + CellValue + "<" + min + m_Queries.SpreadsheetCommon.ListSeparator + CellValue + ">" + max + ")";
                    }
                case FormatConditionOperator.Equal:
                    return "(" + CellValue + "=" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.Greater:
                    return "(" + CellValue + ">" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.GreaterEqual:
                    return "(" + CellValue + ">=" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.Less:
                    return "(" + CellValue + "<" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.LessEqual:
                    return "(" + CellValue + "<=" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.NotEqual:
                    return "(" + CellValue + "<>" + FixConditionForFormula(cell, condition.Formula1) + ")";
                case FormatConditionOperator.None:
                    return null;
            }

            throw new NotImplementedException("SpreadsheetGear.FormatConditionOperator not known.");
        }

        /// <summary>
        /// Converts a format condition formula into an expression that can be evaluated for the cell.
        /// Formulas starting with = have ROW()/COLUMN() replaced by the cell position and the = removed.
        /// Numbers, booleans and references are returned unchanged; anything else is quoted as a string.
        /// </summary>
        /// <param name="cell">The parent cell of the Expression</param>
        /// <param name="CondtionFormula">The condition formula to convert.</param>
        /// <returns>The fixed expression text</returns>
        private string FixConditionForFormula(IRange cell, string CondtionFormula)
        {
            // Worked example: "=ROW()>2" for a cell on zero-based row 4 becomes "=5>2" and then
            // "5>2". A literal such as abc that is neither a matching number, a matching boolean
            // nor a range reference becomes "\"abc\"".
            string expression = null;
            if (string.IsNullOrEmpty(CondtionFormula))
            {
                return CondtionFormula;
            }
            if (CondtionFormula[0] == '=')
            {
                return ReplaceLocationAwareFormulae(cell, CondtionFormula).Substring(1);
            }
            else
            {
                expression = CondtionFormula;
            }

            double Tst;
            bool Tst2;
            var mytype = cell.ValueType;
            // A numeric literal stays unquoted only when the cell itself holds a number; otherwise
            // it falls through to the reference check and to quoting.
            if (mytype == SpreadsheetGear.ValueType.Number && double.TryParse(expression, out Tst))
            {
                return expression;
            }
            else if (mytype == SpreadsheetGear.ValueType.Logical && bool.TryParse(expression, out Tst2))
            {
                return expression;
            }
            // expression is a reference to a cell, return it
            else if (cell.Worksheet.EvaluateRange(expression) != null)
            {
                return expression;
            }
            return "\"" + expression + "\"";
        }

        private static string ReplaceLocationAwareFormulae(IRange cell, string formula)
        {
            // Matches ROW() or COLUMN() only when one delimiter character comes before it; a
            // formula starting with "=" therefore matches at the start. Names such as ROWS() or
            // calls with arguments do not match.
            const string twoPartsRe = @"[()+\-*\\/%\^=<>&:,;{} ](ROW|COLUMN)\(\)";

            return Regex.Replace(formula, twoPartsRe, m =>
            {
                // Keeps the delimiter and replaces the call with the cell's one-based row or
                // column. "COLUMN" does not contain "ROW", so the Contains test tells the two
                // apart.
                return m.Value[0] +
                    ((m.Value.Contains("ROW", StringComparison.OrdinalIgnoreCase) ? cell.Row : cell.Column) + 1)
                        .ToString(CultureInfo.InvariantCulture);
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Per-calculation cache of range statistics, cleared by Reset.
        /// </summary>
        private readonly FormatConditionEvauationInformation _formatConditionEvauationInfo;

        public double GetConditionValue(IRange appliesTo, IConditionValue condition)
        {
            // Both overloads forward to the cached helper, so repeated threshold requests for the
            // same range, type and value are computed once per calculation.
            return _formatConditionEvauationInfo.GetConditionValue(appliesTo, condition.Type, condition.Value);
        }

        public double GetConditionValue(IRange appliesTo, ConditionValueTypes type, object value)
        {
            return _formatConditionEvauationInfo.GetConditionValue(appliesTo, type, value);
        }

        public System.Drawing.Color GetNumberFormatColour(IRange cell)
        {
            return NumberFormatInfo.GetNumberFormatColour(cell);
        }

        public System.Drawing.Color GetNumberFormatColour(IRange cell, string numberFormat)
        {
            return NumberFormatInfo.GetNumberFormatColour(cell, numberFormat);
        }

        internal void EvaluateParamLink(IArguments arguments, IValue result)
        {
            // These calls evaluate the stored bare-name instance directly, bypassing the name
            // lookup in Evaluate.
            m_XL3Link.Evaluate(arguments, result);
        }

        internal void EvaluateWebReportLink(IArguments arguments, IValue result)
        {
            m_XL3WebReportLink.Evaluate(arguments, result);
        }

        internal void SetColumnVisible(IArguments arguments, IValue result)
        {
            m_XL3ColumnVisible.Evaluate(arguments, result);
        }

        internal void SetRowVisible(IArguments arguments, IValue result)
        {
            m_XL3RowVisible.Evaluate(arguments, result);
        }

        /// <summary>
        /// Caches per-range information used to evaluate conditional formats.
        /// </summary>
        private class FormatConditionEvauationInformation
        {
            /// <summary>
            /// The AGGREGATE options argument that skips error values, so one #N/A in a range does
            /// not turn every statistic into an error.
            /// </summary>
            private const int IgnoreErrorValues = 6;

            private readonly Workbook _wb;
            private readonly QueryEngine _queries;
            /// <summary>
            /// One entry per applied-to range address; all conditions on the same range share it.
            /// </summary>
            private Dictionary<string, RangeNumberInfo> _numInfo;
            /// <summary>
            /// Day boundaries stored as OLE Automation serial numbers, the same scale as numeric
            /// date cell values, so they compare directly with cell values.
            /// </summary>
            private double _today;
            private double _thisWeekStart;
            private double _lastMonthStart;
            private double _thisMonthStart;
            private double _nextMonthStart;
            private double _next2MonthStart;

            public FormatConditionEvauationInformation(Workbook wb, QueryEngine queries)
            {
                _wb = wb;
                _queries = queries;
            }

            public void Reset()
            {
                // Reset both empties the cache and recomputes the date boundaries. A calculation
                // that runs across midnight keeps the earlier day's boundaries until the next
                // Reset.
                _numInfo = new Dictionary<string, RangeNumberInfo>();
                DateTime today = DateTime.Today;
                _today = today.ToOADate();
                // Week boundaries use Sunday as the first day of the week.
                _thisWeekStart = today.StartOfWeek(DayOfWeek.Sunday).ToOADate();
                DateTime monthStart = new DateTime(today.Year, today.Month, 1);
                // Month boundaries are all derived from the first day of the current month, so
                // years roll over correctly through AddMonths.
                _lastMonthStart = monthStart.AddMonths(-1).ToOADate();
                _thisMonthStart = monthStart.ToOADate();
                _nextMonthStart = monthStart.AddMonths(1).ToOADate();
                _next2MonthStart = monthStart.AddMonths(2).ToOADate();
            }

            private static string GetRangeKey(IRange rng)
            {
                // Sheet-qualified so that the same address on different sheets gets separate
                // entries.
                return rng.Worksheet.Name + "!" + rng.Address;
            }

            private static string GetConditionValueKey(ConditionValueTypes type, object value)
            {
                // The numeric enum value and the raw value's text, for example "3:50". A null
                // value gives "3:", so the numeric value 50 and the text "50" share a key.
                return ((int)type).ToString(CultureInfo.InvariantCulture) + ":" + value?.ToString();
            }

            private RangeNumberInfo GetRangeNumberInfo(IRange appliesTo)
            {
                string key = GetRangeKey(appliesTo);
                RangeNumberInfo info;
                // Created on first use and cached; fields inside the entry are filled lazily by
                // each kind of condition.
                if (!_numInfo.TryGetValue(key, out info))
                {
                    info = new RangeNumberInfo();
                    _numInfo.Add(key, info);
                }
                return info;
            }

            /// <summary>
            /// Collects only numeric cell values, ignoring text, logicals and blanks, and sorts
            /// them ascending for the Top/Bottom tests.
            /// </summary>
            private List<double> GetSortedValues(IRange rng)
            {
                object[,] values = GetValues(rng);
                int rowStart = values.GetLowerBound(0);
                int rowEnd = values.GetUpperBound(0);
                int colStart = values.GetLowerBound(1);
                int colEnd = values.GetUpperBound(1);
                var sorted = new List<double>((rowEnd - rowStart + 1) * (colEnd - colStart + 1));
                for (int r = rowStart; r <= rowEnd; r++)
                {
                    for (int c = colStart; c <= colEnd; c++)
                    {
                        if (values[r, c] is double)
                        {
                            sorted.Add((double)values[r, c]);
                        }
                    }
                }
                sorted.Sort();
                return sorted;
            }

            private static object[,] GetValues(IRange rng)
            {
                object[,] values;
                // Intersecting with the used range means whole-column ranges only read populated
                // cells. A single-cell result comes back as a scalar, so it is wrapped in a 1×1
                // array.
                object value = rng.Intersect(rng.Worksheet.UsedRange).Value;
                if (value is object[,])
                {
                    values = (object[,])value;
                }
                else
                {
                    values = new object[1, 1];
                    values[0, 0] = value;
                }
                return values;
            }

            /// <summary>
            /// Accepts a numeric serial date, or text that parses with any date pattern of the
            /// workbook culture; anything else fails the condition. Each period is a half-open
            /// window of day serials.
            /// </summary>
            public bool IsTrue(object value, TimePeriods period)
            {
                double date = 0;
                bool isDate = false;
                if (value is double)
                {
                    date = (double)value;
                    isDate = true;
                }
                else if (value is string)
                {
                    string[] patterns = _wb.CurrentCulture.DateTimeFormat.GetAllDateTimePatterns();
                    DateTime parsed;
                    if (DateTime.TryParseExact((string)value, patterns, _wb.CurrentCulture, DateTimeStyles.None, out parsed))
                    {
                        date = parsed.ToOADate();
                        isDate = true;
                    }
                }

                if (!isDate)
                {
                    return false;
                }

                switch (period)
                {
                    case TimePeriods.Today:
                        // The window runs from the start of today to the start of tomorrow, so any
                        // time today qualifies.
                        return InPeriod(date, _today, _today + 1);
                    case TimePeriods.Tomorrow:
                        return InPeriod(date, _today + 1, _today + 2);
                    case TimePeriods.Yesterday:
                        return InPeriod(date, _today - 1, _today);
                    case TimePeriods.ThisWeek:
                        return InPeriod(date, _thisWeekStart, _thisWeekStart + 7);
                    case TimePeriods.NextWeek:
                        return InPeriod(date, _thisWeekStart + 7, _thisWeekStart + 14);
                    case TimePeriods.LastWeek:
                        return InPeriod(date, _thisWeekStart - 7, _thisWeekStart);
                    case TimePeriods.ThisMonth:
                        return InPeriod(date, _thisMonthStart, _nextMonthStart);
                    case TimePeriods.NextMonth:
                        return InPeriod(date, _nextMonthStart, _next2MonthStart);
                    case TimePeriods.LastMonth:
                        return InPeriod(date, _lastMonthStart, _thisMonthStart);
                    case TimePeriods.Last7Days:
                        // Six days back up to the end of today, which is seven calendar days
                        // including today.
                        return InPeriod(date, _today - 6, _today + 1);
                }

                return false;
            }

            private bool InPeriod(double val, double from, double to)
            {
                // Half-open range: the start is included and the end is excluded, so a value at
                // midnight belongs to the later day.
                return val >= from && val < to;
            }

            /// <summary>
            /// Builds and evaluates an AGGREGATE formula over the range, skipping errors. Example
            /// with separator ",": PERCENTILE.INC with 0.9 gives "AGGREGATE(16, 6,
            /// $A$1:$A$10,0.9)". The result is null when the formula does not produce a number.
            /// </summary>
            private double? GetRangeAggregate(IRange appliesTo, string function, params object[] args)
            {
                string separator = _queries.SpreadsheetCommon.ListSeparator.ToString();
                string extraArgs;
                if (args == null || args.Length == 0)
                {
                    extraArgs = null;
                }
                else
                {
                    // Extra arguments are formatted in the workbook culture, so decimals match the
                    // culture's list separator, such as 0,9 with ";".
                    extraArgs = separator + args.Select(a => a == null ? null : (a is IConvertible ? ((IConvertible)a).ToString(_wb.CurrentCulture) : a.ToString())).Join(separator);
                }

                int functionNumber;
                // The function_num codes of the AGGREGATE worksheet function; an unlisted name
                // throws.
                switch (function)
                {
                    case "AVERAGE": functionNumber = 1; break;
                    case "COUNT": functionNumber = 2; break;
                    case "COUNTA": functionNumber = 3; break;
                    case "MAX": functionNumber = 4; break;
                    case "MIN": functionNumber = 5; break;
                    case "PRODUCT": functionNumber = 6; break;
                    case "STDEV.S": functionNumber = 7; break;
                    case "STDEV.P": functionNumber = 8; break;
                    case "SUM": functionNumber = 9; break;
                    case "VAR.S": functionNumber = 10; break;
                    case "VAR.P": functionNumber = 11; break;
                    case "MEDIAN": functionNumber = 12; break;
                    case "MODE.SNGL": functionNumber = 13; break;
                    case "LARGE": functionNumber = 14; break;
                    case "SMALL": functionNumber = 15; break;
                    case "PERCENTILE.INC": functionNumber = 16; break;
                    case "QUARTILE.INC": functionNumber = 17; break;
                    case "PERCENTILE.EXC": functionNumber = 18; break;
                    case "QUARTILE.EXC": functionNumber = 19; break;
                    default:
                        throw new ArgumentOutOfRangeException("Unknown aggregate func: " + function);
                }

                string formula = "AGGREGATE(" + functionNumber.ToString(CultureInfo.InvariantCulture) + separator + " "
                    + IgnoreErrorValues.ToString(CultureInfo.InvariantCulture) + separator + " "
                    + appliesTo.GetAddress(true, true, SpreadsheetGear.ReferenceStyle.A1, false, null)
                    + extraArgs + ")";
                // An error or non-numeric result becomes null, so callers can tell "no value" from
                // zero.
                return appliesTo.Worksheet.EvaluateValue(formula) as double?;
            }

            /// <summary>
            /// Non-numeric values never qualify. The sorted values are computed once per range and
            /// reused for every cell.
            /// </summary>
            public bool IsTrue(object value, ITop10 top10, IRange appliesTo)
            {
                if (!(value is double))
                {
                    return false;
                }

                var info = GetRangeNumberInfo(appliesTo);
                if (info.SortedValues == null)
                {
                    info.SortedValues = GetSortedValues(appliesTo);
                }

                var sorted = info.SortedValues;
                int index;
                if (top10.Percent)
                {
                    // The percent rank becomes a count, truncated and at least 1. For example, 10%
                    // of 20 values gives 2, and 3% of 20 gives 0, raised to 1.
                    index = (int)((float)sorted.Count * (float)top10.Rank / 100f);
                    if (index == 0)
                    {
                        index = 1;
                    }
                }
                else
                {
                    index = top10.Rank;
                }

                if (top10.TopBottom == TopBottom.Top)
                {
                    // For Top the cut-off is the index-th largest value. With 20 values and a
                    // count of 2 the index becomes 18, so values ≥ sorted[18] (the two largest)
                    // qualify. A rank larger than the count gives a negative index, and then every
                    // number qualifies.
                    index = sorted.Count - index;
                    return index < 0 || index >= sorted.Count || (double)value >= sorted[index];
                }

                // For Bottom the cut-off is the index-th smallest value. Rank 3 gives index 2, so
                // values ≤ sorted[2] (the three smallest) qualify.
                index--;
                return index < 0 || index >= sorted.Count || (double)value <= sorted[index];
            }

            public bool IsTrue(object value, IAboveAverage average, IRange appliesTo)
            {
                if (!(value is double))
                {
                    return false;
                }

                var info = GetRangeNumberInfo(appliesTo);
                // The population standard deviation is computed only for the two std-dev modes,
                // and each statistic only once per range.
                bool needsStdDev = average.AboveBelow == AboveBelow.AboveStdDev || average.AboveBelow == AboveBelow.BelowStdDev;
                if (!info.Average.HasValue)
                {
                    info.Average = GetRangeAggregate(appliesTo, "AVERAGE");
                }
                if (!info.StdDev.HasValue && needsStdDev)
                {
                    info.StdDev = GetRangeAggregate(appliesTo, "STDEV.P");
                }
                // No average, because the range has no numbers or the formula failed, means the
                // condition never applies.
                if (!info.Average.HasValue)
                {
                    return false;
                }

                double val = (double)value;
                double avg = info.Average.Value;
                switch (average.AboveBelow)
                {
                    case AboveBelow.AboveAverage:
                        return val > avg;
                    case AboveBelow.EqualAboveAverage:
                        return val >= avg;
                    case AboveBelow.AboveStdDev:
                        // With an average of 10, a standard deviation of 2 and NumStdDev 1, only
                        // values above 12 qualify. If StdDev is null the lifted comparison is
                        // false.
                        return val > avg + info.StdDev * average.NumStdDev;
                    case AboveBelow.BelowAverage:
                        return val < avg;
                    case AboveBelow.EqualBelowAverage:
                        return val <= avg;
                    case AboveBelow.BelowStdDev:
                        return val < avg - info.StdDev * average.NumStdDev;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Null cells never qualify, and empty text counts as a duplicate. Duplicates are
            /// values seen more than once in the range, compared by object equality, so the number
            /// 2 and the text "2" are different. Example: 1, 2, 2, "a" gives the duplicate set {2}.
            /// </summary>
            public bool IsTrue(object value, IUniqueValues unique, IRange appliesTo)
            {
                if (value == null)
                {
                    return false;
                }
                if (value as string == "")
                {
                    return unique.DupeUnique == DupeUnique.Duplicate;
                }

                var info = GetRangeNumberInfo(appliesTo);
                if (info.DuplicateValues == null)
                {
                    object[,] values = GetValues(appliesTo);
                    // Built once per range from every non-null value, grouped by equality, keeping
                    // groups with more than one member.
                    info.DuplicateValues = new HashSet<object>(
                        values.Flatten()
                            .Where(v => v != null)
                            .GroupBy(v => v)
                            .Where(g => g.Count() > 1)
                            .Select(g => g.Key));
                }

                bool isDuplicate = info.DuplicateValues.Contains(value);
                // Any mode other than Duplicate is treated as Unique.
                if (unique.DupeUnique != DupeUnique.Duplicate)
                {
                    return !isDuplicate;
                }
                return isDuplicate;
            }

            internal bool IsBlank(object value)
            {
                // Null and empty text both count as blank.
                return value == null || value as string == "";
            }

            internal bool IsError(object value)
            {
                return value is ValueError;
            }

            /// <summary>
            /// Works out a colour-scale, data-bar or icon-set threshold for the range and caches it
            /// by type and raw value. Except for the lowest, highest and automatic types, the
            /// supplied value must be a number or a "=" formula that evaluates to a number.
            /// Otherwise NaN is returned and nothing is cached.
            /// </summary>
            internal double GetConditionValue(IRange appliesTo, ConditionValueTypes type, object value)
            {
                // Percent example: a minimum of 10, a maximum of 50 and a value of 25 give 10 +
                // (50 - 10) / 100 × 25 = 20. A missing MIN or MAX becomes 0 through
                // GetValueOrDefault.
                var info = GetRangeNumberInfo(appliesTo);
                if (info.ConditionValues == null)
                {
                    info.ConditionValues = new Dictionary<string, double>();
                }

                string key = GetConditionValueKey(type, value);
                double result;
                if (!info.ConditionValues.TryGetValue(key, out result))
                {
                    double? conditionValue = null;
                    if (value is double)
                    {
                        conditionValue = (double)value;
                    }
                    else
                    {
                        string text = value as string;
                        if (text != null && !text.IsNullOrEmpty() && text[0] == '=')
                        {
                            // ROW() and COLUMN() in a threshold formula take the position of the
                            // range's first cell.
                            text = ReplaceLocationAwareFormulae(appliesTo, text);
                            object evaluated = appliesTo.Worksheet.EvaluateValue(text.Substring(1));
                            if (evaluated is double)
                            {
                                conditionValue = (double)evaluated;
                            }
                        }
                    }

                    if (!conditionValue.HasValue
                        && type != ConditionValueTypes.LowestValue
                        && type != ConditionValueTypes.AutomaticMinimum
                        && type != ConditionValueTypes.HighestValue
                        && type != ConditionValueTypes.AutomaticMaximum)
                    {
                        // Returning here skips the cache, so an unusable value is re-examined on
                        // every call.
                        return double.NaN;
                    }

                    switch (type)
                    {
                        case ConditionValueTypes.None:
                            result = double.NaN;
                            break;
                        case ConditionValueTypes.Number:
                        case ConditionValueTypes.Formula:
                            result = conditionValue.Value;
                            break;
                        case ConditionValueTypes.LowestValue:
                        case ConditionValueTypes.AutomaticMinimum:
                            result = GetRangeAggregate(appliesTo, "MIN").GetValueOrDefault();
                            break;
                        case ConditionValueTypes.HighestValue:
                        case ConditionValueTypes.AutomaticMaximum:
                            result = GetRangeAggregate(appliesTo, "MAX").GetValueOrDefault();
                            break;
                        case ConditionValueTypes.Percent:
                            {
                                double min = GetRangeAggregate(appliesTo, "MIN").GetValueOrDefault();
                                double max = GetRangeAggregate(appliesTo, "MAX").GetValueOrDefault();
                                result = min + (max - min) / 100 * conditionValue.Value;
                                break;
                            }
                        case ConditionValueTypes.Percentile:
                            // A percentile is converted from 0–100 to the 0–1 fraction that
                            // PERCENTILE.INC expects, for example 90 becomes 0.9.
                            result = GetRangeAggregate(appliesTo, "PERCENTILE.INC", conditionValue.Value / 100).GetValueOrDefault();
                            break;
                    }

                    // Cached under the type:value key, so later cells in the same range reuse the
                    // threshold.
                    info.ConditionValues.Add(key, result);
                }

                return result;
            }

            /// <summary>
            /// Each member stays null until the first condition that needs it fills it.
            /// </summary>
            private class RangeNumberInfo
            {
                internal List<double> SortedValues;
                internal HashSet<object> DuplicateValues;
                internal double? Average;
                internal double? StdDev;
                internal Dictionary<string, double> ConditionValues;
            }
        }

        /// <summary>
        /// A cell and the format queued for it; NumberFormatCells applies it after the second pass.
        /// </summary>
        private struct NumberFormattedCell
        {
            private readonly IRange m_Cell;
            private readonly string m_NumberFormat;

            public NumberFormattedCell(IRange Cell, string NumberFormat)
            {
                m_Cell = Cell;
                m_NumberFormat = NumberFormat;
            }

            public IRange Cell => m_Cell;

            public string NumberFormat => m_NumberFormat;
        }

        /// <summary>
        /// Midnight times get the culture's short date pattern; any other time appends a space and
        /// the short time pattern. Cells is indexed row first, so Row and Col are swapped from the
        /// parameter order.
        /// </summary>
        internal void AddNumberFormatCell(IWorksheet sheet, int Col, int Row, DateTime dt)
        {
            string format;
            if (dt.Hour == 0 && dt.Minute == 0 && dt.Second == 0)
            {
                format = Workbook.CurrentCulture.DateTimeFormat.ShortDatePattern;
            }
            else
            {
                format = Workbook.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + Workbook.CurrentCulture.DateTimeFormat.ShortTimePattern;
            }
            m_NumberFormattedCells.Add(new NumberFormattedCell(sheet.Cells[Row, Col], format));
        }

        internal void AddNumberFormatCell(IWorksheet sheet, int Col, int Row, string formatString, bool onlyIfNotSet)
        {
            bool add;
            IRange rng = null;
            // The current format is checked now, when the request is queued, not when it is
            // applied; only an empty or "General" format is replaced.
            if (onlyIfNotSet)
            {
                rng = sheet.Cells[Row, Col];
                var currentFormat = rng.NumberFormat;
                add = string.IsNullOrEmpty(currentFormat) || currentFormat == "General";
            }
            else
            {
                add = true;
            }

            if (add)
            {
                if (rng == null)
                {
                    rng = sheet.Cells[Row, Col];
                }

                m_NumberFormattedCells.Add(new NumberFormattedCell(sheet.Cells[Row, Col], formatString));
            }
        }

        /// <summary>
        /// Runs after the second calculation. The bag has no defined order, so when one cell is
        /// queued twice, either format may end up applied.
        /// </summary>
        private void NumberFormatCells()
        {
            if (m_NumberFormattedCells.Count > 0)
            {
                foreach (var r in m_NumberFormattedCells)
                {
                    r.Cell.NumberFormat = r.NumberFormat;
                }
            }
        }

        /// <summary>
        /// Used by Packager only to guarantee same table and pie sizes
        /// </summary>
        /// <param name="FuncType"></param>
        /// <param name="ValueCount"></param>
        /// <param name="Length"></param>
        /// <param name="ScaleFactor"></param>
        /// <param name="fontSize"></param>
        /// <returns></returns>
        public static SizeF GetMicrochartSize(MicroChartsFunctionType FuncType, int ValueCount, float Length, float ScaleFactor, float fontSize)
        {
            // Static, so it needs no runtime instance; it forwards to the renderer's static
            // sizing.
            return MicroChartRenderer.GetMicrochartSize(FuncType, ValueCount, Length, ScaleFactor, fontSize);
        }

        /// <summary>
        /// Create and add a SparkLine object to the collection.
        /// </summary>
        /// <param name="Worksheet">The worksheet</param>
        /// <param name="arguments">The values in the series</param>
        /// <param name="ColourLine">The hex code for the colour of the line</param>
        /// <param name="ColourPoint">The hex code for the colour of the dot in each column</param>
        /// <param name="ColourPeriod">The hex code for the colour period</param>
        /// <param name="PeriodLength"></param>
        /// <param name="LineType"></param>
        /// <param name="ScaleFactor"></param>
        /// <param name="ColourOpen">The hex code for the colour open</param>
        /// <param name="ColourClose">The hex code for the colour close</param>
        /// <param name="ColourLow">The hex code for the colour low</param>
        /// <param name="ColourHigh">The hex code for the colour high</param>
        /// <param name="ColourNmlBand">The hex code for the colour of the normal band</param>
        /// <param name="UseStdDevForLower">Calculate the lower band from the series using the Standard deviation method (lower=avg(series)-StdDevFactor*stdev(series)</param>
        /// <param name="lowerBounds">single series only. Set the lower band from values</param>
        /// <param name="UseStdDevForUpper">Calculate the upper band from the series using the Standard deviation method (upper=avg(series)+StdDevFactor*stdev(series)</param>
        /// <param name="upperBounds">single series only. Set the upper band from values</param>
        /// <param name="StdDevFactor">Multiply the Standard Deviation by this scalar</param>
        /// <param name="ColourRefValue">The hex code for the colour of the refvalue</param>
        /// <param name="useAverageForReference">Calculate the refvalue from the series by averaging</param>
        /// <param name="RefVals">Refvalue values: 2D Array 2 cols of values per row/series. col 1:Name col 2:refval</param>
        /// <param name="UseMin">Force the chart to use minimum values for the axis</param>
        /// <param name="MinVal">The minimum value to use for the axis</param>
        /// <param name="UseMax">Force the chart to use maximum axis values for the axis</param>
        /// <param name="MaxVal">The maximum value to use for the axis</param>
        /// <param name="missingValueHandling">Select how the chart should manage missing values</param>
        /// <param name="ColourArea">The hex code for the colour of the area</param>
        /// <param name="ColourNegPoint">The hex code for the colour of the negative dot</param>
        /// <param name="bandingType">The type of band that is to be inlcuded on the inlinechart</param>
        /// <param name="bandingValues">The values to be rendered in the band</param>
        /// <param name="bandingColours">An array of colours or colour references for the band - max 4</param>
        /// <param name="percentiles">An array of percentiles for PercentileBand (values must be between 0-100)</param>
        public void AddSparkLine(IWorksheet Worksheet, MicroLineArguments arguments, int ColourLine, int ColourPoint, int ColourPeriod, int PeriodLength, int LineType, int ScaleFactor, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourNmlBand, bool UseStdDevForLower, double[][] lowerBounds, bool UseStdDevForUpper, double[][] upperBounds, double StdDevFactor, int ColourRefValue, bool useAverageForReference, double[][] RefVals, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, int ColourArea, MicroChartsFunctionSource source, int ColourNegPoint, InCellBandType bandingType, double?[][] bandingValues, int[] bandingColours, double[][] percentiles)
        {
            // Converts the integer line type and missing-value mode to renderer enums, and the
            // average flag to the reference-line type, before forwarding.
            m_CMicroLine.Renderer.AddSparkLine(Worksheet, arguments, ColourLine, ColourPoint, ColourPeriod, PeriodLength, (InCellLineType)LineType, ScaleFactor, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourNmlBand, UseStdDevForLower, lowerBounds, UseStdDevForUpper, upperBounds, StdDevFactor, ColourRefValue, useAverageForReference ? InCellRefLineType.Average : InCellRefLineType.Values, RefVals, UseMin, MinVal, UseMax, MaxVal, (InCellMissingValueType)missingValueHandling, ColourArea, source, ColourNegPoint, bandingType, bandingValues, bandingColours, percentiles);
        }

        /// <summary>
        /// Needed for 2 other new functions after load.
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="ColourBar"></param>
        /// <param name="ColourPoint"></param>
        /// <param name="length"></param>
        /// <param name="Width"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="ColourRef"></param>
        /// <param name="blnSquare"></param>
        /// <param name="dataLabelAlignment"></param>
        /// <param name="datalabelcolor"></param>
        /// <param name="numdecimalplaces"></param>
        /// <param name="oFontName"></param>
        /// <param name="fontsize"></param>
        /// <param name="inlineaxistype"></param>
        public void AddLolliplot(IWorksheet Worksheet, MicroLolliplotArguments arguments, int ColourBar, int ColourPop, int ColourNegBar, int ColourNegPop, float Width, double min, double max, int ColourRef, bool blnSquare, InCellBarLabelType dataLabelAlignment, int datalabelcolor,
                                 string formatstring, string oFontName, float fontsize, InCellInLineAxisType inlineaxistype, MicroChartsFunctionSource source)
        {
            // Goes to the shared renderer directly rather than through a stored function instance.
            m_MicroChartRenderer.AddSparkLolliplot(Worksheet, arguments, ColourBar, ColourPop, ColourNegBar, ColourNegPop, Width, min, max, ColourRef, blnSquare, dataLabelAlignment, datalabelcolor, formatstring, oFontName, fontsize, inlineaxistype);
        }

        public void AddSparkHorizon(IWorksheet Worksheet, MicroLineArguments arguments, int[] Colours, int[] ColourNegatives, int ScaleFactor, bool UseMin, double MinVal, bool UseMax, double MaxVal, int missingValueHandling, bool blnFlipped)
        {
            // Forwards unchanged to the shared renderer.
            m_MicroChartRenderer.AddSparkHorizon(Worksheet, arguments, Colours, ColourNegatives, ScaleFactor, UseMin, MinVal, UseMax, MaxVal, missingValueHandling, blnFlipped);
        }

        /// <summary>
        /// Create and add a SparkLine object to the collection.
        /// </summary>
        /// <param name="Worksheet">The worksheet. no ranges need to be defined</param>
        /// <param name="arguments">A single series of values for the chart</param>
        /// <param name="ColourBar"></param>
        /// <param name="ColourBarNegative"></param>
        /// <param name="ColourPeriod"></param>
        /// <param name="ColourPeriodNegative"></param>
        /// <param name="PeriodLength"></param>
        /// <param name="ColourOpen"></param>
        /// <param name="ColourClose"></param>
        /// <param name="ColourLow"></param>
        /// <param name="ColourHigh"></param>
        /// <param name="ColourRefValue"></param>
        /// <param name="useAverageForReference"></param>
        /// <param name="referenceValues"></param>
        /// <param name="UseMin"></param>
        /// <param name="MinVal"></param>
        /// <param name="UseMax"></param>
        /// <param name="MaxVal"></param>
        public void AddMicroColumn(IWorksheet Worksheet, MicroColumnArguments arguments, int ColourBar, int ColourBarNegative, int ColourPeriod, int ColourPeriodNegative, int PeriodLength, int ColourOpen, int ColourClose, int ColourLow, int ColourHigh, int ColourRefValue, bool useAverageForReference, double[] referenceValues, bool UseMin, double MinVal, bool UseMax, double MaxVal,
                                   MicroChartsFunctionSource source, int columWidth)
        {
            // Forwarded through the stored column-chart instance's renderer.
            m_CMicroColumns.Renderer.AddMicroColumns(Worksheet, arguments, ColourBar, ColourBarNegative, ColourPeriod, ColourPeriodNegative, PeriodLength, ColourOpen, ColourClose, ColourLow, ColourHigh, ColourRefValue, useAverageForReference, referenceValues, UseMin, MinVal,
                                    UseMax, MaxVal, source, columWidth);
        }

        /// <summary>
        /// Create and add a Microwinlose object to the collection.
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="arguments"></param>
        /// <param name="ColourWin"></param>
        /// <param name="ColourLose"></param>
        /// <param name="ColourDraw"></param>
        /// <param name="oSource"></param>
        public void AddMicroWinLoseChart(IWorksheet Worksheet, MicroWinLoseArguments arguments, int ColourWin, int ColourLose, int ColourDraw, MicroChartsFunctionSource source)
        {
            // Forwarded through the stored win/lose instance's renderer.
            m_CMicroWinLose.Renderer.AddMicroWinLose(Worksheet, arguments, ColourWin, ColourLose, ColourDraw, source);
        }

        /// <summary>
        /// Create and add a Microbar object to the collection.
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="Arguments"></param>
        /// <param name="LongestBarLength"></param>
        /// <param name="Colour1"></param>
        /// <param name="Colour2"></param>
        /// <param name="Colour3"></param>
        /// <param name="Colour4"></param>
        /// <param name="Colour5"></param>
        /// <param name="Colour6"></param>
        /// <param name="Colour7"></param>
        /// <param name="Colour8"></param>
        /// <param name="DataLabelAlign"></param>
        /// <param name="ColourDataLabel"></param>
        /// <param name="FormatString"></param>
        /// <param name="FontName"></param>
        /// <param name="FontSize"></param>
        /// <param name="IsStacked"></param>
        /// <param name="ShowZeroBars"></param>
        public void AddMicroBarChart(IWorksheet Worksheet, MicroBarArguments Arguments, long LongestBarLength, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5,
            int Colour6, int Colour7, int Colour8, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize,
            bool IsStacked, bool ShowZeroBars, double min, double max, InCellInLineAxisType inlineAxisType)
        {
            // Forwarded through the stored bar-chart instance's renderer with all arguments in the
            // same order.
            m_CMicroBar.Renderer.AddMicroBar(Worksheet, Arguments, LongestBarLength, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, DataLabelAlign, ColourDataLabel,
                                            FormatString, FontName, FontSize, IsStacked, ShowZeroBars, min, max, inlineAxisType);
        }

        /// <summary>
        /// Create and add a Microaxis object to the collection.
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="list"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="units"></param>
        /// <param name="LongestBarLength"></param>
        /// <param name="axisType"></param>
        /// <param name="blnAutoRoundMinMax"></param>
        /// <param name="blnHasUnits"></param>
        /// <param name="numberTickmarks"></param>
        /// <param name="numberFormatTickmarkLabel"></param>
        /// <param name="label"></param>
        public void AddMicroAxisChart(IWorksheet Worksheet, List<Point> list, ref double min, ref double max, double units, long LongestBarLength, int axisType, bool blnAutoRoundMinMax, bool blnHasUnits, int numberTickmarks, string numberFormatTickmarkLabel, string label)
        {
            // min and max are passed by ref, so any change the renderer makes to them reaches the
            // caller.
            m_CMicroBar.Renderer.AddMicroAxis(Worksheet, list, ref min, ref max, units, LongestBarLength, axisType, blnAutoRoundMinMax, blnHasUnits, numberTickmarks, numberFormatTickmarkLabel, label);
        }

        /// <summary>
        /// Add a microbullet to the worksheet at the supplied Col, Row
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="Arguments"></param>
        /// <param name="ColourPerformance"></param>
        /// <param name="Colour1"></param>
        /// <param name="Colour2"></param>
        /// <param name="Colour3"></param>
        /// <param name="Colour4"></param>
        /// <param name="Colour5"></param>
        /// <param name="bulletGraphType"></param>
        /// <param name="Width"></param>
        /// <param name="ColourReference"></param>
        /// <param name="referenceValue"></param>
        /// <param name="ColourProjection"></param>
        /// <param name="projectionValue"></param>
        /// <param name="ColourReference2"></param>
        /// <param name="reference2Value"></param>
        /// <param name="rangeOrder"></param>
        /// <param name="Length"></param>
        /// <param name="QualativeRanges"></param>
        public void AddMicroBulletChart(IWorksheet Worksheet, MicroBulletArguments Arguments, int ColourPerformance, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int bulletGraphType, float Width, int ColourReference, double referenceValue, int ColourProjection, double projectionValue, int ColourReference2, double reference2Value, double[] rangeOrder, double[] QualativeRanges)
        {
            // Forwarded through the stored bullet-graph instance's renderer.
            m_BulletGraph.Renderer.AddBulletGraph(Worksheet, Arguments, ColourPerformance, Colour1, Colour2, Colour3, Colour4, Colour5, bulletGraphType, Width, ColourReference, referenceValue, ColourProjection, projectionValue, ColourReference2, reference2Value, rangeOrder, QualativeRanges);
        }

        /// <summary>
        /// Add a microicon to the worksheet at the supplied Col,Row. Note the Microchart must be rendered to an image using the renderer supplied to get correct behaviour.
        /// </summary>
        /// <param name="Worksheet">Worksheet on which the microchart will render</param>
        /// <param name="Arguments"></param>
        /// <param name="iconSet"></param>
        /// <param name="operatorSet"></param>
        /// <param name="rangeCount"></param>
        /// <param name="Border1"></param>
        /// <param name="Border2"></param>
        /// <param name="Border3"></param>
        /// <param name="Border4"></param>
        /// <param name="Colour1"></param>
        /// <param name="Colour2"></param>
        /// <param name="Colour3"></param>
        /// <param name="Colour4"></param>
        /// <param name="Colour5"></param>
        /// <param name="RangeOrder"></param>
        /// <param name="label"></param>
        /// <param name="colourRangeCount"></param>
        /// <param name="colourOperatorSet"></param>
        /// <param name="colourBorder1"></param>
        /// <param name="colourBorder2"></param>
        /// <param name="colourBorder3"></param>
        /// <param name="colourBorder4"></param>
        /// <param name="colourRangeOrder"></param>
        public void AddMicroIconChart(IWorksheet Worksheet, MicroIconArguments Arguments, string iconSet, string operatorSet, int rangeCount, double Border1, double Border2, double Border3, double Border4, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int RangeOrder, string label, int colourRangeCount, string colourOperatorSet, double colourBorder1, double colourBorder2, double colourBorder3, double colourBorder4, int colourRangeOrder)
        {
            // Forwarded through the stored icon instance's renderer.
            m_CMicroIcon.Renderer.AddMicroIcon(Worksheet, Arguments, iconSet, operatorSet, rangeCount, Border1, Border2, Border3, Border4, Colour1, Colour2, Colour3, Colour4, Colour5, RangeOrder, label, colourRangeCount, colourOperatorSet, colourBorder1, colourBorder2, colourBorder3, colourBorder4, colourRangeOrder);
        }

        /// <summary>
        /// Add a Microchart to the worksheet at the Rng specified.
        /// <para>The InCellFormatter when rendered should be drawn at the supplied rng's unpadded bounding rectangle.</para>
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="Arguments"></param>
        /// <param name="Colour1"></param>
        /// <param name="Colour2"></param>
        /// <param name="Colour3"></param>
        /// <param name="Colour4"></param>
        /// <param name="Colour5"></param>
        /// <param name="Colour6"></param>
        /// <param name="Colour7"></param>
        /// <param name="Colour8"></param>
        public void AddMicroPie(IWorksheet Worksheet, MicroPieArguments Arguments, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8)
        {
            // Uses the stored pie instance's renderer, not the separately registered pie function.
            m_CMicroPie.Renderer.AddMicroPie(Worksheet, Arguments, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8);
        }

        /// <summary>
        /// Add a Microchart to the worksheet at the Rng specified.
        /// <para>The InCellFormatter when rendered should be drawn at the supplied rng's unpadded bounding rectangle.</para>
        /// </summary>
        /// <param name="Worksheet"></param>
        /// <param name="Arguments"></param>
        /// <param name="Length"></param>
        /// <param name="Colour1"></param>
        /// <param name="Colour2"></param>
        /// <param name="Colour3"></param>
        /// <param name="Colour4"></param>
        /// <param name="Colour5"></param>
        /// <param name="Colour6"></param>
        /// <param name="Colour7"></param>
        /// <param name="Colour8"></param>
        /// <param name="Percentiles"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="whiskerType"></param>
        /// <param name="dotType"></param>
        /// <param name="vals1"></param>
        /// <param name="colorVals1"></param>
        /// <param name="vals2"></param>
        /// <param name="colorVals2"></param>
        /// <param name="oVal1Type"></param>
        /// <param name="oVal2Type"></param>
        public void AddMicroBoxChart(IWorksheet Worksheet, MicroBoxArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double[][] Percentiles, double? min, double? max, InCellBoxValType whiskerType, InCellBoxValType dotType, double?[][] vals1, int colorVals1, double?[][] vals2, int colorVals2, InCellBoxMarkerType oVal1Type, InCellBoxMarkerType oVal2Type)
        {
            // The remaining Add* methods forward straight to the shared renderer.
            m_MicroChartRenderer.AddMicroBox(Worksheet, Arguments, Length, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, Percentiles, min, max, whiskerType, dotType, vals1, colorVals1, vals2, colorVals2, oVal1Type, oVal2Type);
        }

        public void AddSparkDotChart(IWorksheet Worksheet, MicroDotArguments Arguments, long Length, int plotType, int stackType, int stackValueType, double?[][] stackValues, int Colour1, int Colour2, int Colour3, int Colour4, int Colour5, int Colour6, int Colour7, int Colour8, double min, double max, double ymin, double ymax)
        {
            m_MicroChartRenderer.AddSparkDot(Worksheet, Arguments, Length, plotType, stackType, stackValueType, stackValues, Colour1, Colour2, Colour3, Colour4, Colour5, Colour6, Colour7, Colour8, min, max, ymin, ymax);
        }

        public void AddSparkCandle(IWorksheet Worksheet, SparkCandleArguments Arguments, long Length, int Colour1, int Colour2, int Colour3, double? min, double? max)
        {
            m_MicroChartRenderer.AddSparkCandle(Worksheet, Arguments, Length, Colour1, Colour2, Colour3, min, max);
        }

        public void AddHeatMapChart(IWorksheet Worksheet, MicroHeatmapArguments Arguments, string label)
        {
            m_MicroChartRenderer.AddHeatMap(Worksheet, Arguments, label);
        }

        public void AddMicroWaterfallChart(IWorksheet Worksheet, MicroWaterfallArguments Arguments, int length, int ColourPos, int ColourNeg, int ColourPosTotal, int ColourNegTotal, int DataLabelAlign, int ColourDataLabel, string FormatString, string FontName, float FontSize, double min, double max, int inlineAxisType)
        {
            // Converts the integer label alignment and axis type to renderer enums before
            // forwarding.
            m_MicroChartRenderer.AddSparkWaterfall(Worksheet, Arguments, length, ColourPos, ColourNeg, ColourPosTotal, ColourNegTotal, (InCellBarLabelType)DataLabelAlign, ColourDataLabel, FormatString, FontName, FontSize, min, max, (InCellInLineAxisType)inlineAxisType);
        }

        public void AddCompareChart(IWorksheet Worksheet, MicroCompareChartArguments Arguments, int ColourVal1, int ColourVal2, int ColourNegVal1, int ColourNegVal2, float Width, double min, double max)
        {
            m_MicroChartRenderer.AddSparkCompare(Worksheet, Arguments, ColourVal1, ColourVal2, ColourNegVal1, ColourNegVal2, Width, min, max);
        }
    }
}
