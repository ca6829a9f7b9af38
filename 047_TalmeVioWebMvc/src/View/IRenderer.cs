/*
 * Declares the renderer contract for a WebBook. IRendererWS covers creating blank books, loading
 * reports, mapping connections, updating passwords and tokens, preparing sheets, and exporting
 * Excel bytes or bitmaps, some of them conditional on report parameters. It also raises events for
 * parameter application, ready connections, messages, combo and slicer changes, and connections
 * that need credentials. IRenderer extends it with chart and map property updates and a dashboard
 * sheet check.
 */
using GemBox.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI.DataVisualization.Charting;
using TalmeVio.Data;
using TalmeVio.Identity;
using TalmeVio.Model;
using TalmeVio.Model.ExternalSource;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using static TalmeVio.Web.Mvc.Model.WebRepeater;
using DimensionSlicer = TalmeVio.Web.Mvc.Model.DimensionSlicer;
using Grid = TalmeVio.Model.Grid;

namespace TalmeVio.Web.Mvc.View
{
    /// <summary>
    /// The three credential delegates each receive the connection needing credentials, typed as
    /// TalmeVio.Data.Connection, QueryTableConnection or RelationalConnection.
    /// </summary>
    public delegate void ConnectionReqiresUserIDAndPasswordEventHandler(TalmeVio.Data.Connection conn);
    public delegate void DBConnectionReqiresUserIDAndPasswordEventHandler(QueryTableConnection conn);
    public delegate void SqlConnectionReqiresUserIDAndPasswordEventHandler(TalmeVio.Data.RelationalConnection conn);

    public delegate void ChangeComboSelectionHandler(WebComboBox combo, string Value);
    public delegate void ChangeDimensionSlicerHandler(DimensionSlicer slicer);

    public interface IRendererWS
    {
        RangeRenderType RenderType
        {
            get;
            set;
        }

        DataEngine DataEngine
        {
            get;
        }

        void CreateBlankSpreadsheet(Model.IExtensionContext ExtensionContext);
        Model.Analytics.Book CreateBlankAnalyticsbook(Model.IExtensionContext ExtensionContext);

        /// <summary>
        /// LoadReport returns object rather than a book type. fromEmeddedScheduler defaults to
        /// false.
        /// </summary>
        object LoadReport(string FileName, Model.IExtensionContext ExtensionContext, bool fromEmeddedScheduler = false);
        void GeneratePreviewImage(string FileName, Model.IExtensionContext ExtensionContext);
        void MapConnections();
        void UnMapConnections();
        void UpdatePasswords();
        /// <summary>
        /// The second overload lets callers choose whether missing-password events are raised and
        /// whether every grid is rebuilt.
        /// </summary>
        void UpdatePasswords(bool RaiseMissingPasswordEvents, bool RebuildAllGrids);
        void UpdateConnectionToken(int connId, string authCode);
        void UpdateAuthRequestToken(string authJson, string authCode);
        void UpdateExternalSourceAuth(ExternalSource src, string code);
        void PrepareReport(bool PrepareAllSheets);
        void PrepareReport(HashSet<string> sheetNames);
        byte[] GetExcelXls(RangeRenderType renderType, IEnumerable<string> sheetNames);
        /// <summary>
        /// Both conditional exports take the name of a parameter that must be true and the name of
        /// one holding email addresses. They return the addresses and report name through out
        /// parameters, and CheckReportParameters uses the same two names to return a bool.
        /// </summary>
        byte[] ConditionallyGetExcelXls(RangeRenderType renderType, IEnumerable<string> sheetNames, string mustBeTrueParamName, string emailAddressesParamName, bool convertFormulasToValues, out string emailAddressesValue, out string reportName);
        Bitmap GetExcelImage(RangeRenderType renderType, TalmeVio.Model.Range rng);
        Bitmap ConditionallyGetExcelImage(RangeRenderType renderType, TalmeVio.Model.Range rng, IEnumerable<string> sheetNames, string mustBeTrueParamName, string emailAddressesParamName, out string emailAddressesValue, out string reportName);
        bool CheckReportParameters(string mustBeTrueParamName, string emailAddressesParamName, out string emailAddressesValue);

        WebBook Book
        {
            get;
            set;
        }

        List<Grid> GridsOnOtherSheetsToScript
        {
            get;
            set;
        }


        event EventHandler ApplyParameters;
        event EventHandler ConnectionsReady;
        event EventHandler<UIMessage> Message;
        event ConnectionReqiresUserIDAndPasswordEventHandler ConnectionReqiresUserIDAndPassword;
        event DBConnectionReqiresUserIDAndPasswordEventHandler DBConnectionReqiresUserIDAndPassword;
        event SqlConnectionReqiresUserIDAndPasswordEventHandler SqlConnectionReqiresUserIDAndPassword;

        /// <summary>
        /// The event argument is a named tuple of the connection, typed as object, and its
        /// AuthenticationRequest.
        /// </summary>
        event EventHandler<EventArgs<(object Connection, AuthenticationRequest tokenRequest)>> AuthenticationRequestReqired;

        TalmeVio.Web.Mvc.View.Templates.ITemplateGenerator TemplateGenerator { get; set; }
        event ChangeComboSelectionHandler ChangeComboSelection;
        event ChangeDimensionSlicerHandler ChangeDimensionSlicer;
    }

    /// <summary>
    /// Allows conditional rendering support using DOM, depending on (server side) webserver context.
    /// </summary>
    public interface IRenderer : IRendererWS
    {
        /// <summary>
        ///  A method to replace the json in non-bfc extended charts with new json.
        /// </summary>
        void UpdateChartProps(string ChartProps);
        /// <summary>
        /// UpdateMapProps takes its properties as a single string, in the same way as
        /// UpdateChartProps.
        /// </summary>
        void UpdateMapProps(string MapProps);
        /// <summary>
        /// Used to restore.de-animate non-altered layouts on dashboard item sheets.
        /// </summary>
        void CheckDashboardSheet(Worksheet activeWorksheet);
    }
}
