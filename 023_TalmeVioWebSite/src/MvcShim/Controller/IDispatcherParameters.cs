/*
 * Declares read-only request data for dispatching a server event, plus a source of workbook
 * rendering parts. IDispatcherParameters bundles the event name, data engine, controller,
 * renderer, HTTP context, open workbooks, credential lists and authentication cache. It adds many
 * get-only values for the event's target and options, such as grid positions, member lists, and
 * chart, map, print and publish settings. SetDesignVariables is its only member that takes input.
 * IWorkbookPartSource, in a separate namespace, exposes a page control with script and CSS
 * serialisers and a spreadsheet view state.
 */
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.Model;
using System;
using System.Web;
using TalmeVio.Web.Site;
using TalmeVio.Collections;
using System.Web.UI;
using TalmeVio.Web.Security;
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Web.Site.Data;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
    public interface IDispatcherParameters
    {
        string ServerEvent { get; }

        DataEngine DataEngine { get; }

        IWebBookController Controller { get; }

        IRenderer Renderer { get; }

        HttpContext Context { get; }

        /// <summary>
        /// Open workbooks are typed as DisposableObjectDictionary here, not as the IDictionary that
        /// IReportContainer exposes.
        /// </summary>
        DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks { get; }

        IExtensionContext ExtensionContext { get; }

        /// <summary>
        /// Fully qualified because System.Collections.Generic, also imported, declares an
        /// IReadOnlyDictionary of its own.
        /// </summary>
        TalmeVio.Collections.IReadOnlyDictionary<string, string> AllValues { get; }

        /// <summary>
        /// Two separate password lists of the same type as the Passwords parameter that Deserialise
        /// takes.
        /// </summary>
        List<UserPassword> UserPasswords { get; }

        List<UserPassword> DBUserPasswords { get; }

        WebAuthenticationCache WebAuthTokens { get; }

        UserData UserData { get; }

        Guid TabID { get; }

        Guid Guid { get; }

        string Name { get; }

        string Action { get; }

        bool IsDefault { get; }

        string ViewportSheet { get; }

        string Actions { get; }

        int X { get; }

        bool isFooter { get; }

        int Y { get; }

        int Axis { get; }

        int Dimension { get; }

        int Member { get; }

        string DimensionName { get; }

        string UniqueName { get; }

        int[] XList { get; }

        int[] YList { get; }

        int[] AxisList { get; }

        int[] DimensionList { get; }

        int[] MemberList { get; }

        string[] MemberUniqueNames { get; }

        string GuidString { get; }

        string MemberUniqueNamesString { get; }

        int SelectionType { get; }

        int Offset { get; }

        string phPosDim { get; }

        string phTitle { get; }

        string phFormatString { get; }

        string phAddMem { get; }

        string phGridCells { get; }

        string phFormula { get; }

        int phIndex { get; }

        string phBeforeAfter { get; }

        string phPinMem { get; }

        string Items { get; }

        string Comment { get; }

        int Count { get; }

        double Value { get; }

        double[] Values { get; }

        string TopBottom { get; }

        int AxisFrom { get; }

        int AxisTo { get; }

        int IndexFrom { get; }

        int IndexTo { get; }

        string DragAction { get; }

        string FormControls { get; }

        string EditedCells { get; }

        string GridWrites { get; }

        string GridOptions { get; }

        string HighlightsDefs { get; }

        string ConditionsDefs { get; }

        string CalculationDefs { get; }

        string DimensionDefs { get; }

        int SheetIndex { get; }

        int ID { get; }

        string ChartProps { get; }

        string ChartArea { get; }

        string ChartType { get; }

        string LegendType { get; }

        string MapProps { get; }

        string MapName { get; }

        string Mode { get; }

        string Formula { get; }

        string MemberProps { get; }

        string NamePasswords { get; }

        string PubName { get; }

        string PubDesc { get; }

        string PubPath { get; }

        string SaveMode { get; }

        string PrintArea { get; }

        bool OfflinePdf { get; }

        bool Recalc { get; }

        string PrintType { get; }

        string PrintImgQuality { get; }

        bool ConvertFormulasToValues { get; }

        string MultisheetMembers { get; }

        string Json { get; }

        void SetDesignVariables(bool ForTransfer, Guid TabGuid, Guid GridGuid, string Mode, string DesignMode, string DesignFile);
    }
}

namespace TalmeVio.Web.Site.UserControl
{
    /// <summary>
    /// Each member has only a getter, so a source is read through this interface but never
    /// reconfigured.
    /// </summary>
    public interface IWorkbookPartSource
    {
        Control ctrl { get; }

        ScriptSerialiser script { get; }

        CssSerialiser styles { get; }

        SpreadsheetViewState ssView { get; }

    }
}
