/*
 * Renders spreadsheet reports into files (Excel, CSV, text, PDF, PowerPoint, images) and returns
 * the bytes with a report name, an extension and email addresses; it can also read cell values
 * back out of a computed report. Most public methods go through TryOpenAndRenderReport, which
 * opens a request scope, loads the workbook and registers it in OpenWorkbooks under its Guid,
 * applies parameters and slicer selections, runs a render delegate, and then removes the workbook
 * again in a finally block. Methods that take a tab Guid go through RenderExistingReport instead,
 * which reuses a workbook already in OpenWorkbooks and leaves it registered. The delegates read
 * m_Workbook and m_Renderer, which the load step overwrites on every call, so calls on one
 * instance must not overlap. The extension-context members forward to the wrapped inner context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TalmeVio.Model;
using TalmeVio.Model.Scheduling;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Site.WebServices;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.MvcShim.Controller;
using System.Security.Principal;
using System.Globalization;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Data;
using TalmeVio.Web.Security;
using System.Web;
using System.Web.SessionState;
using System.Diagnostics.CodeAnalysis;
using TalmeVio.Web.Extensions;
using TalmeVio.Extensions;
using TalmeVio.Web.SpreadsheetFunctions;
using SpreadsheetGear;
using System.Drawing;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Site.Scheduler
{
    /// <summary>
    /// Runs report rendering for scheduled and on-demand output, and acts as the context object
    /// that renderers and dispatchers receive as "this".
    /// </summary>
    public class SchedulingRenderer : IExtensionContext, IContext, IDisposable
    {
        /// <summary>
        /// Optional factory for a per-request scope; when it is null, BeginRequest returns null,
        /// and a using block over null simply does nothing.
        /// </summary>
        private Func<IDisposable> _beginRequest;

        private IDisposable BeginRequest()
        {
            return _beginRequest?.Invoke();
        }

        /// <summary>
        /// Shared registry keyed by workbook Guid: LoadWorkbook adds entries,
        /// TryOpenAndRenderReport removes them afterwards, and RenderExistingReport only reads
        /// them.
        /// </summary>
        public DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks { get; private set; }

        /// <summary>
        /// Set by LoadWorkbook or RenderExistingReport and read by the render delegates, so each
        /// value belongs to whichever report was opened last.
        /// </summary>
        private MvcWorkbook m_Workbook;
        /// <summary>
        /// Holds the renderer for the current report; its Book must be set before OnRendererCreated
        /// or any render delegate runs.
        /// </summary>
        private IRenderer m_Renderer;

        /// <summary>
        /// Every IContext and IExtensionContext member below forwards to this object.
        /// </summary>
        private IExtensionContext _innerContext;

        /// <summary>
        /// Passed to LoadReport each time a workbook is loaded, so it must be set before the render
        /// call it should affect.
        /// </summary>
        public bool FromEmbeddedScheduler { get; set; }


        /// <summary>
        /// Only stores its arguments; no workbook is opened until a render or query method runs.
        /// </summary>
        public SchedulingRenderer(IExtensionContext context, CultureInfo culture, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, Func<IDisposable> beginRequest = null)
        {
            CurrentCulture = culture;
            _innerContext = context;
            _beginRequest = beginRequest;
            OpenWorkbooks = openWorkbooks;
            
        }

        /// <summary>
        /// Must run after m_Renderer.Book is assigned, because it reads IsMultisheetTemplate; for
        /// multisheet books it replaces the template generator with one built on this context.
        /// </summary>
        private void OnRendererCreated()
        {
            if (m_Renderer.Book.IsMultisheetTemplate)
            {
                m_Renderer.TemplateGenerator = new Web.Mvc.View.Templates.MultisheetTemplateGenerator(this);
            }
        }

        public string GetAppDir()
        {
            return Path.AppDir;
        }

        /// <summary>
        /// A null sheet renders the tab's active sheet; any other value asks for that named sheet,
        /// so "Summary" gives RenderAreaType.Sheet with "Summary".
        /// </summary>
        public RenderResult RenderOpenReportAsStaticExcel(Guid tabId, string sheet)
        {
            return RenderExistingReport(tabId, () =>
            {
                RenderAreaType rat = (sheet == null) ? RenderAreaType.ActiveSheet : RenderAreaType.Sheet;

                return RenderReportAsExcel_Impl(RangeRenderType.ExcelXLS, rat, sheet, null, null, false);
            });
        }


        /// <summary>
        /// Slicer selections are applied during workbook setup, before the static Excel render
        /// runs.
        /// </summary>
        public RenderResult RenderReportChangingSlicersAsStaticExcel(RenderParameters commonParams, AreaParameters areaParams, SlicerParameters slicerParams)
        {
            return RenderReportAsExcel_Impl(commonParams, areaParams, slicerParams, RangeRenderType.ExcelXLS, false);
        }

        /// <summary>
        /// Same sheet selection as the static version, but uses the cached live Excel render type.
        /// </summary>
        public RenderResult RenderOpenReportAsLiveExcel(Guid tabId, string sheet)
        {
            return RenderExistingReport(tabId, () =>
            {
                RenderAreaType rat = (sheet == null) ? RenderAreaType.ActiveSheet : RenderAreaType.Sheet;

                return RenderReportAsExcel_Impl(RangeRenderType.CachedExcelActive, rat, sheet, null, null, false);
            });
        }

        public RenderResult RenderReportAsLiveExcel(RenderParameters commonParams, AreaParameters areaParams)
        {
            return RenderReportAsExcel_Impl(commonParams, areaParams, null, RangeRenderType.CachedExcelActive, false);
        }

        /// <summary>
        /// Wraps the sheet name in a Sheet-type area, and the inner Excel render then picks ".csv"
        /// as the extension.
        /// </summary>
        public RenderResult RenderReportAsCsv(RenderParameters commonParams, string worksheetName)
        {
            return RenderReportAsExcel_Impl(commonParams, new AreaParameters((int)RenderAreaType.Sheet, worksheetName), null, RangeRenderType.CSV, false);
        }

        public RenderResult RenderReportAsText(RenderParameters commonParams, string worksheetName)
        {
            return RenderReportAsExcel_Impl(commonParams, new AreaParameters((int)RenderAreaType.Sheet, worksheetName), null, RangeRenderType.TEXT, false);
        }

        /// <summary>
        /// Loads the workbook without roles or a user id and reads counts from it; gridcount adds
        /// up the grids of every worksheet, so sheets with 2 and 3 grids give 5.
        /// </summary>
        public WorkbookAspectCollection GetAspects(string reportPath, string locale, out string reportName, out int conncount, out int gridcount, out bool isComplex)
        {
            LoadWorkbook(reportPath, locale);
            reportName = m_Workbook.Book.PublicationInfo.Name;
            conncount = m_Workbook.Book.Connections.Count;
            gridcount = m_Workbook.Book.Worksheets.Sum(sh => sh.Grids.Count);
            isComplex = m_Workbook.Book.IsComplexSendTo;
            return m_Workbook.Book.WorkbookAspects;
        }

        /// <summary>
        /// The format is lower-cased before matching, so "PDF" and "pdf" both select the PDF path;
        /// any other format throws before anything is sent to the file share.
        /// </summary>
        public bool RenderReportToFileshare(RenderParameters commonParams, AreaParameters areaParams, string format, string userID, out RenderResult renderResult, string overrideFilename = null)
        {
            
            renderResult = new RenderResult();
            switch (format.ToLower())
            {
                case "powerpoint":
                    renderResult = RenderReportAsPowerPoint(commonParams, areaParams, userID);
                    break;
                case "pdf":
                    // Renderer 0 is passed as the PDF renderer choice for the file-share path.
                    renderResult = RenderReportAsPdf(commonParams, areaParams, 0);
                    break;
                case "excel":
                    renderResult = RenderReportAsStaticExcel(commonParams, areaParams);
                    break;
                case "liveexcel":
                    renderResult = RenderReportAsLiveExcel(commonParams, areaParams);
                    break;
                default:

                    throw new NotImplementedException();

            }

            // The override replaces only the base name and the render's extension is still
            // appended, so an override of "Daily" with a ".pdf" result is sent as "Daily.pdf".
            SendFileToFileShare(renderResult.File, (overrideFilename ?? renderResult.ReportName) + renderResult.ReportExtension);
        
            // The method returns true whenever it returns at all; failures reach the caller as
            // exceptions.
            return true;
        }

     

        /// <summary>
        /// Only the "AzureBlob" share type is handled; every other setting throws
        /// NotImplementedException.
        /// </summary>
        public void SendFileToFileShare(byte[] file, string filename)
        {
            if (AppSettings.ScheduleFileShareType == "AzureBlob")
            {
                TalmeVio.Web.Mvc.Controller.AzureBlobController.SendFile(filename, file);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        public RenderResult RenderReportChangingSlicersAsLiveExcel(RenderParameters commonParams, AreaParameters areaParams, SlicerParameters slicerParams)
        {
            return RenderReportAsExcel_Impl(commonParams, areaParams, slicerParams, RangeRenderType.CachedExcelActive, false);
        }

        /// <summary>
        /// Opens the report with the renderer event helper attached and runs the inner Excel
        /// render; if workbook setup reports failure, TryOpenAndRenderReport leaves result at its
        /// default, so the caller gets null.
        /// </summary>
        private RenderResult RenderReportAsExcel_Impl(RenderParameters renderParams,AreaParameters areaParams,SlicerParameters slicerParams,RangeRenderType renderType, bool convertFormulasToValues = false)
        {
            TryOpenAndRenderReport(renderParams, areaParams, slicerParams, useRendererEventHelper: true, userID: null, render: () =>
            {
                
                return RenderReportAsExcel_Impl(renderType,
                (RenderAreaType)areaParams.AreaToRenderType,
                areaParams.AreaToRender,
                renderParams.MustBeTrueParamName,
                renderParams.EmailAddressesParamName,
                convertFormulasToValues);
               
            }, out var result);
            return result;
        }

        /// <summary>
        /// Comma delimiter with a ".csv" extension for each text output the text renderer produces.
        /// </summary>
        public IEnumerable<RenderResult> RenderReportAsCommaSeparatedValues(RenderParameters commonParams)
        {
            return RenderReportAsTexts(commonParams, ",", ".csv");
        }

        /// <summary>
        /// Tab delimiter with a ".txt" extension.
        /// </summary>
        public IEnumerable<RenderResult> RenderReportAsTabSeparatedValues(RenderParameters commonParams)
        {
            return RenderReportAsTexts(commonParams, "\t", ".txt");
        }

        /// <summary>
        /// Opens the whole report with no area and no slicers and hands the opened workbook's Guid
        /// to the text renderer, which looks it up in OpenWorkbooks.
        /// </summary>
        public IEnumerable<RenderResult> RenderReportAsTexts(RenderParameters commonParams, string delimiter, string fileExtension)
        {
            TryOpenAndRenderReport(commonParams, AreaParameters.Empty, SlicerParameters.None(), useRendererEventHelper: true, userID: null, render: () =>
            {
                var textRenderer = new TextRenderer(this);
                return textRenderer.RenderText(OpenWorkbooks, m_Renderer.Book.Guid,
                    delimiter, fileExtension,
                    commonParams.MustBeTrueParamName, commonParams.EmailAddressesParamName);
            }, out var result);
            return result;
        }

        /// <summary>
        /// Uses the embedded-image parameters and no slicer selections.
        /// </summary>
        public RenderResult RenderReportAsEmbeddedImage(RenderParameters commonParams, string userID)
        {
            return RenderReportAsImage(commonParams, ImageParameters.ForEmbeddedImage(), SlicerParameters.None());
        }

        /// <summary>
        /// Multisheet areas go to the multisheet dispatcher; every other area type renders the
        /// whole report with the single-report PowerPoint renderer.
        /// </summary>
        public RenderResult RenderReportAsPowerPoint(RenderParameters commonParams, AreaParameters areaParams, string userID)
        {
            if ((RenderAreaType)areaParams.AreaToRenderType == RenderAreaType.Multisheet)
            {
                return RenderReportAsMultisheetFile(commonParams, areaParams, userID, false, ReportRenderType.PowerPoint, false);
            }
            else
            {
                return RenderReportAsPowerPoint(commonParams, userID);
            }
        }
        /// <summary>
        /// The render delegate can return only the file bytes, so the report name and addresses are
        /// handed out through captured locals; if setup fails the delegate never runs, and the
        /// result holds a null file and a null name.
        /// </summary>
        public RenderResult RenderReportAsPowerPoint(RenderParameters commonParams, string userID)
        {
            string tempReportName = null;
            string[] emailAddresses = null;
            TryOpenAndRenderReport(commonParams, AreaParameters.Empty, SlicerParameters.None(), useRendererEventHelper: false, userID: userID, render: () =>
            {
                var ppr = new PowerPointRenderer(this);
                ppr.RenderPowerPoint(OpenWorkbooks, m_Renderer.Book.Guid,
                    commonParams.MustBeTrueParamName, commonParams.EmailAddressesParamName, out var toAddresses);
                emailAddresses = toAddresses;
                tempReportName = ppr.Name;
                return ppr.GetFile();
            }, out var file);
            return new RenderResult(file, tempReportName, ".pptx", emailAddresses);
        }

        /// <summary>
        /// Chooses the extension from the render type: CSV and TEXT get fixed extensions, and every
        /// other type takes the extension of the workbook's own file format.
        /// </summary>
        private RenderResult RenderReportAsExcel_Impl(RangeRenderType renderType,
            RenderAreaType areaToRenderType,
            string areaToRender,
            string mustBeTrueParamName,
            string emailAddressesParamName,
            bool convertFormulasToValues)
        {
            var r = new RenderResult();
            switch (renderType)
            {
                case RangeRenderType.CSV:
                    r.ReportExtension = ".csv";
                    break;
                case RangeRenderType.TEXT:
                    r.ReportExtension = ".txt";
                    break;
                default:
                    r.ReportExtension = m_Renderer.Book.Workbook.FileFormat.GetFileExtension();
                    break;
            }

            // Use the active sheet if there is one and that is what the scheduling report
            // was designed to render
            string addressesValue = null;
            // Both strings are filled by ConditionallyGetExcelXls through its out parameters.
            string actualReportName = null;
            // The named sheet is activated only when the book is set to render a sheet and the
            // request also asks for a non-empty sheet; a name that matches no worksheet leaves the
            // active sheet as it was.
            if (m_Renderer.Book.RenderAreaType == WebBook.RenderAreaTypes.Sheet && areaToRenderType == RenderAreaType.Sheet && !areaToRender.IsNullOrEmpty())
            {
                Worksheet ws = m_Renderer.Book.Worksheets[areaToRender];
                if (ws != null)
                {
                    m_Renderer.Book.ActiveWorksheet = ws;
                    // Marks PrintActiveSheetOnly as allowed once the requested sheet has been made
                    // active.
                    m_Renderer.Book.Permissions.IsAllowed[BookPermissions.PrintActiveSheetOnly] = PermissionAllowed.Allowed;
                }
            }
            r.File = m_Renderer.ConditionallyGetExcelXls(renderType, null,
                mustBeTrueParamName, emailAddressesParamName, convertFormulasToValues, out addressesValue, out actualReportName);
            // Falls back to the publication name, and to "My Report" only when that is null; an
            // empty publication name is kept as it is, because ?? does not test for empty strings.
            if (actualReportName.IsNullOrEmpty())
            {
                actualReportName = m_Renderer.Book.PublicationInfo.Name ?? "My Report";
            }
            r.ReportName = actualReportName;
            // The raw address value from the render is split into an array by the shared parser.
            r.EmailAddresses = ParseEmailAddresses(addressesValue);
            return r;
        }

        /// <summary>
        /// tempReportName is assigned inside the delegate; C# evaluates arguments left to right, so
        /// RenderExistingReport has run and set the name before the RenderResult constructor reads
        /// it.
        /// </summary>
        public RenderResult RenderOpenReportAsPdf(Guid tabId, string sheet)
        {
            string tempReportName = null;
            return new RenderResult(RenderExistingReport(tabId, () =>
            {
                var renderAreaType = (sheet == null) ? RenderAreaType.ActiveSheet : RenderAreaType.Sheet;
                var renderer = PdfRenderer.PdfRenderers.SpreadsheetGear;
                // The "fastpdf" app setting switches to the FastPdf engine; every other value
                // keeps SpreadsheetGear.
                if (AppSettings.PdfRenderer == "fastpdf")
                {
                    renderer = PdfRenderer.PdfRenderers.FastPdf;
                }
                string[] toEmailAddresses = null;
                // Null parameter names are passed here, so the existing-tab PDF path supplies no
                // must-be-true or email-address parameter names.
                return PdfRenderer.ConditionallyRenderPdf(this, ApplicationUrl, OpenWorkbooks, DateTime.Now,
                    renderAreaType, sheet, this.m_Renderer.Book.Guid, renderer,
                    null, null, out toEmailAddresses, out tempReportName);
            }), tempReportName, ".pdf");
        }

        /// <summary>
        /// Goes through the scheduler entry point with a null user id, so multisheet areas are
        /// still routed to the multisheet dispatcher.
        /// </summary>
        public RenderResult RenderReportAsPdf(RenderParameters commonParams, AreaParameters areaParams, int pdfRenderer)
        {
            return RenderReportAsPdfForScheduler(commonParams, areaParams, null, pdfRenderer);
         }

        /// <summary>
        /// The integer renderer choice is cast straight to the PdfRenderers enum; if setup fails,
        /// result stays null.
        /// </summary>
        private RenderResult RenderReportAsPdfForScheduler_Impl(RenderParameters commonParams, AreaParameters areaParams, string userID, int pdfRenderer)
        {
            TryOpenAndRenderReport(commonParams, areaParams, SlicerParameters.None(), useRendererEventHelper: false, userID: userID, render: () =>
            {
                string[] emailAddresses = null;
                string reportName = null;
                return new RenderResult(PdfRenderer.ConditionallyRenderPdf(this, ApplicationUrl, OpenWorkbooks, DateTime.Now,
                    (RenderAreaType)areaParams.AreaToRenderType, areaParams.AreaToRender, m_Renderer.Book.Guid,
                    (PdfRenderer.PdfRenderers)pdfRenderer,
                    commonParams.MustBeTrueParamName, commonParams.EmailAddressesParamName, out emailAddresses, out reportName), reportName, ".pdf", emailAddresses);
            }, out var result);
            return result;
        }



        /// <summary>
        /// Returns false both when setup fails and when the renderer's parameter check fails; the
        /// out values are filled whenever setup succeeded, so a report that is not allowed to run
        /// still reports its name and addresses.
        /// </summary>
        public bool CheckReportParameters(RenderParameters commonParams, out string reportName, out string[] emailAddresses)
        {
            bool result = false;
            string tempReportName = reportName = null;
            string[] tempEmailAddresses = emailAddresses = null;
            // The delegate's bool result becomes the method's result through the out argument,
            // while the if tests only whether setup succeeded.
            if (TryOpenAndRenderReport(commonParams, AreaParameters.Empty, SlicerParameters.None(), useRendererEventHelper: false, userID: null, render: () =>
            {
                tempReportName = m_Renderer.Book.PublicationInfo.Name;
                string toAddresses;
                bool allowedToRun = m_Renderer.CheckReportParameters((string)commonParams.MustBeTrueParamName, (string)commonParams.EmailAddressesParamName, out toAddresses);
                tempEmailAddresses = ParseEmailAddresses(toAddresses);
                return allowedToRun;
            }, out result))
            {
                reportName = tempReportName;
                emailAddresses = tempEmailAddresses;
            }
            return result;
        }

        /// <summary>
        /// Setup failure is not signalled here: OpenAndRenderReport drops the success flag and the
        /// caller receives null.
        /// </summary>
        public Dictionary<string, object[]> RunReportReturningWebParameters(RenderParameters commonParams)
        {
            // Need to do this in order to pick up the values of the cell parameters
            return OpenAndRenderReport(commonParams, AreaParameters.Empty, SlicerParameters.None(), useRendererEventHelper: true, userID: null, render: () =>
            {
                // Prepares the report before reading so that computed parameter cells hold current
                // values.
                m_Renderer.PrepareReport(true);
                Dictionary<string, string> rangesToReturn = new Dictionary<string, string>();
                // Only cell parameters whose range is valid are read, keyed by parameter name; if
                // two parameters share a name, the later address wins.
                foreach (TalmeVio.Web.Mvc.Model.CellParameter cp in m_Renderer.Book.Parameters.OfType<TalmeVio.Web.Mvc.Model.CellParameter>().Where(p => p.RangeIsOK))
                {
                    rangesToReturn[cp.Name] = cp.Address;
                }
                return GetRangeValues(rangesToReturn);
            });
        }

        /// <summary>
        /// Each requested address is also its own key, so duplicate addresses collapse into one
        /// entry; a null array throws inside the delegate, and the finally block still unregisters
        /// the workbook.
        /// </summary>
        public Dictionary<string, object[]> RunReportReturningRangeValues(RenderParameters commonParams, string[] rangesToReturn)
        {
            return OpenAndRenderReport(commonParams, AreaParameters.Empty, SlicerParameters.None(), useRendererEventHelper: true, userID: null, render: () =>
            {
                m_Renderer.PrepareReport(true);
                Dictionary<string, string> ranges = new Dictionary<string, string>();
                foreach (string r in rangesToReturn)
                {
                    {
                        ranges[r] = r;
                    }
                }
                return GetRangeValues(ranges);
            });
        }

        /// <summary>
        /// The bitmap is disposed once its bytes are taken, and its name comes from the publication
        /// info rather than from the render's out value.
        /// </summary>
        public RenderResult RenderReportAsImage(RenderParameters commonParams, ImageParameters imageParams, SlicerParameters slicerParams)
        {
            TryOpenAndRenderReport(commonParams, AreaParameters.Empty, slicerParams, useRendererEventHelper: true, userID: null, render: () =>
            {
                string addressesValue;
                string actualReportName;
                using (Bitmap b = m_Renderer.ConditionallyGetExcelImage(RangeRenderType.ExcelXLS, GetRange(imageParams.Sheet, imageParams.Range), null,
                        commonParams.MustBeTrueParamName, commonParams.EmailAddressesParamName,
                        out addressesValue, out actualReportName))
                {
                    return new RenderResult(
                        b.GetBytes(imageParams.ImageFormat),
                        m_Renderer.Book.PublicationInfo.Name,
                        ".png",
                        ParseEmailAddresses(addressesValue));
                }
            }, out var result);
            return result;
        }

        /// <summary>
        /// Renders the image from an already open tab through GetExcelImage, with no parameter
        /// condition check and no email addresses.
        /// </summary>
        public byte[] RenderOpenReportAsImage(Guid tabId, ImageParameters imageParams)
        {
            return RenderExistingReport(tabId, () =>
            {
                using (Bitmap b = m_Renderer.GetExcelImage(RangeRenderType.ExcelXLS, GetRange(imageParams.Sheet, imageParams.Range)))
                {
                    return b.GetBytes(imageParams.ImageFormat);
                }
            });
        }

        /// <summary>
        /// An empty sheet name means the active worksheet; three reserved tokens are turned into
        /// real addresses, and every other range string is used as written.
        /// </summary>
        private Range GetRange(string sheet, string range)
        {
            Worksheet ws = string.IsNullOrEmpty(sheet)
                ? m_Renderer.Book.ActiveWorksheet
                : m_Renderer.Book.Worksheets[sheet];
            if (range == "XL3_PRINT_RANGE")
            {
                // The print area is read from the underlying workbook's page setup, found by the
                // resolved worksheet's name.
                range = m_Renderer.Book.Workbook.Worksheets[ws.Name].PageSetup.PrintArea;
            }
            else if (range == "XL3_USED_RANGE")
            {
                range = ws.UsedRange.GetAddress(true, true);
            }
            else if (range == "XL3_EMBEDED_IMAGE_RANGE")
            {
                // Uses the book's scheduling image range, moving to its worksheet, when one is
                // set; otherwise falls back to the used range of the sheet chosen above.
                if (m_Renderer.Book.SchedulingImageRange != null)
                {
                    ws = m_Renderer.Book.Worksheets[m_Renderer.Book.SchedulingImageRange.Worksheet.Name];
                    range = m_Renderer.Book.SchedulingImageRange.GetAddress(true, true);
                }
                else
                {
                    range = ws.UsedRange.GetAddress(true, true);
                }
            }

            return ws.Cells[range];
        }

        /// <summary>
        /// By default the scheduler does not set up the events for the workbook.
        /// 
        /// It doesn't need or want them, especially the BeforeSelect event, which can call an OnClientClick event to add 
        /// drill-through, which isn't we want in xls etc.
        /// 
        /// However, it is desirable to be able to turn the events and hence the OnClientClick for drill-down and drill-though on
        /// when rendering a static chart as an image.
        /// </summary>
        private T RenderExistingReport<T>(Guid tabId, Func<T> render)
        {
            using (BeginRequest())
            {
                // The tab's workbook is looked up in OpenWorkbooks and not removed afterwards,
                // because it stays owned by the open tab.
                m_Workbook = OpenWorkbooks[tabId];
                // A fresh renderer is pointed at the existing book instead of loading the report
                // again.
                m_Renderer = new WebRenderer(this);
                m_Renderer.Book = m_Workbook.Book;

                OnRendererCreated();
                return render();
            }

        }

        /// <summary>
        /// The outer-wrapper for rendering a report
        /// </summary>
        private T OpenAndRenderReport<T>(RenderParameters renderParams, AreaParameters areaParams, SlicerParameters slicerParams, bool useRendererEventHelper, string userID, Func<T> render)
        {
            // Drops the success flag, so a failed setup returns default(T), which is null for
            // reference types.
            TryOpenAndRenderReport(renderParams, areaParams, slicerParams, useRendererEventHelper, userID, render, out var result);
            return result;
        }

        /// <summary>
        /// Returns false without calling render when SetupWorkbook fails; otherwise it returns true
        /// with the delegate's value, and exceptions from setup or render pass straight through.
        /// </summary>
        private bool TryOpenAndRenderReport<T>(RenderParameters renderParams, AreaParameters areaParams, SlicerParameters slicerParams, bool useRendererEventHelper, string userID, Func<T> render, out T result)
        {
            using (BeginRequest())
            {

                try
                {
                    if (!SetupWorkbook(renderParams.ReportPath, renderParams.Locale, renderParams.RoleNames, userID, null, renderParams.ParameterNames, renderParams.ParameterValues, slicerParams?.SlicerGuids, slicerParams?.SlicerSelections))
                    {
                        result = default(T);
                        return false;
                    }

                    // The event helper is attached only on request, and a using block over null is
                    // allowed, so when the flag is off no helper is created or disposed.
                    using (useRendererEventHelper ? RendererEventHelper.AttachRendererEventHelper(m_Workbook, m_Renderer, this) : null)
                    {
                        result = render();
                        return true;
                    }
                }
                finally
                {
                    // Runs on success, on failure and on exceptions, so a report opened for this
                    // call is never left registered after it returns.
                    if (m_Renderer != null && m_Renderer.Book != null)
                    {
                        OpenWorkbooks.Remove(m_Renderer.Book.Guid);
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates each address against the active worksheet; addresses that evaluate to null are
        /// left out of the result, and single values are wrapped in a one-element array.
        /// </summary>
        private Dictionary<string, object[]> GetRangeValues(Dictionary<string, string> rangesToReturn)
        {
            Dictionary<string, object[]> result = new Dictionary<string, object[]>();
            foreach (KeyValuePair<string, string> kvp in rangesToReturn)
            {
                Range r = m_Renderer.Book.ActiveWorksheet.EvaluateRange(kvp.Value);
                if (r != null)
                {
                    if (r.Value is object[,] v)
                    {
                        int rows = v.GetLength(0);
                        int cols = v.GetLength(1);
                        object[] a = new object[rows * cols];
                        for (int row = 0; row < rows; row++)
                        {
                            for (int col = 0; col < cols; col++)
                            {
                                // Flattens the 2-D value array column by column: with 2 rows and 3
                                // columns, v[1,2] goes to index 1 + 2*2 = 5, giving the order
                                // (0,0),(1,0),(0,1),(1,1),(0,2),(1,2).
                                a[row + col * rows] = v[row, col];
                            }
                        }
                        result[kvp.Key] = a;
                    }
                    else
                    {
                        result[kvp.Key] = new object[] { r.Value };
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Set once by the constructor from the caller's culture.
        /// </summary>
        public CultureInfo CurrentCulture { get; private set; }

        /// <summary>
        /// Releases nothing: workbooks are unregistered by TryOpenAndRenderReport, and the
        /// open-workbook registry belongs to the caller.
        /// </summary>
        public void Dispose()
        {

        }

        #region IExtensionContext

        /// <summary>
        /// Each member casts the inner context to IContext and returns its value, so these reflect
        /// the caller's current request, session and user.
        /// </summary>
        public DataEngine DataEngine => ((IContext)_innerContext).DataEngine;
        public HttpRequest Request => ((IContext)_innerContext).Request;
        public HttpResponse Response => ((IContext)_innerContext).Response;
        public HttpServerUtility Server => ((IContext)_innerContext).Server;
        public HttpSessionState Session => ((IContext)_innerContext).Session;
        public HttpApplicationState Application => ((IContext)_innerContext).Application;
        public bool IsPostBack => ((IContext)_innerContext).IsPostBack;
        public IPrincipal User => ((IContext)_innerContext).User;
        public UserData UserData => ((IContext)_innerContext).UserData;
        public List<UserPassword> UserPasswords => ((IContext)_innerContext).UserPasswords;
        public List<UserPassword> DBUserPasswords => ((IContext)_innerContext).DBUserPasswords;
        public List<UserPassword> SqlUserPasswords => ((IContext)_innerContext).SqlUserPasswords;
        public WebAuthenticationCache WebAuthTokens => ((IContext)_innerContext).WebAuthTokens;
        public string ApplicationUrl => ((IContext)_innerContext).ApplicationUrl;

        public bool IsAllowed(string feature)
        {
            return _innerContext.IsAllowed(feature);
        }


        public string GenerateReportUrl(string path, int dpi, Dictionary<string, string> parameters)
        {
            return _innerContext.GenerateReportUrl(path, dpi, parameters);
        }

        public void CreateExtensions(WebBook book)
        {
            _innerContext.CreateExtensions(book);
        }

        #endregion

        /// <summary>
        /// Runs in a fixed order: load and register the workbook, update passwords, apply parameter
        /// values, then apply slicer selections; the guid argument is not passed on, since
        /// LoadWorkbook receives null.
        /// </summary>
        private bool SetupWorkbook(string reportPath, string locale, string[] roleNames, string userid, Guid? guid,
            string[] parameterNames, object[][] parameterValues,
            Guid[] slicerGuids, string[][] slicerSelections)
        {
            if (!LoadWorkbook(reportPath, locale, roleNames, userid, null)) { return false; }
            m_Renderer.UpdatePasswords();
            WcfWorkbookService.ApplyParameters(this, m_Workbook, parameterNames, parameterValues, false);
            WcfWorkbookService.ApplySlicerSelections(m_Workbook, m_Renderer, slicerGuids, slicerSelections);
            return true;

        }

        /// <summary>
        /// Throws when scheduling is not licensed, before any renderer is created.
        /// </summary>
        private bool LoadWorkbook(string Path, string locale, string[] roleNames = null, string userid = null, Guid? guid = null)
        {
            if (!LicenseCheck.HasScheduling)
            {
                throw new Exception("Invalid License");
            }
            m_Renderer = new WebRenderer(this);
            m_Renderer.LoadReport(Path, this, FromEmbeddedScheduler);
            OnRendererCreated();
            // Roles and user id are applied only when present; a null or empty role array and a
            // null or empty user id leave the connection properties untouched.
            bool doRoles = (roleNames != null) && (roleNames.Length > 0);
            bool doUserid = !string.IsNullOrEmpty(userid);
            if (doRoles || doUserid)
            {
                foreach (var p in m_Renderer.Book.Connections)
                {
                    if (doRoles)
                    {
                        // Roles are joined with commas, so ["Sales","Admin"] becomes
                        // "Sales,Admin", written to every book connection and to the connection of
                        // every report object.
                        p.Properties["Roles"] = String.Join(",", roleNames);
                    }
                    if (doUserid)
                    {
                        p.Properties["EffectiveUserName"] = userid;
                    }
                }
                foreach (var p in m_Renderer.Book.ReportObjects)
                {
                    if (doRoles)
                    {
                        p.Connection.Properties["Roles"] = String.Join(",", roleNames);
                    }
                    if (doUserid)
                    {
                        p.Connection.Properties["EffectiveUserName"] = userid;
                    }
                }
            }

            // Override the workbook Guid if supplied to us
            if (guid.HasValue)
            {
                // The Guid override must happen before registration, because the workbook is added
                // to OpenWorkbooks under the book's Guid.
                m_Renderer.Book.Guid = guid.Value;
            }

            var wbController = new WebBookController(m_Renderer.Book);
            m_Workbook = new MvcWorkbook(wbController);
            // This registration is what TryOpenAndRenderReport later removes by the same Guid.
            OpenWorkbooks.Add(m_Renderer.Book.Guid, m_Workbook);
            return true;
        }
        /// <summary>
        /// Delegates to the shared parser so every render path splits addresses the same way.
        /// </summary>
        private String[] ParseEmailAddresses(string emailAddressesValue)
        {
            return FileRendererBase.ParseEmailAddresses(emailAddressesValue);
        }

        /// <summary>
        /// File types other than Pdf, Excel and PowerPoint leave the file and extension null; no
        /// email addresses are gathered on this path, and the name stays "" if setup fails.
        /// </summary>
        public RenderResult RenderReportAsMultisheetFile(RenderParameters commonParams, AreaParameters areaParams, 
            string userID, bool isOffline, ReportRenderType fileType, bool convertFormulasToValues)
        {
            MvcWorkbook wb;
            string[] emailAddresses = null;
            string tempReportName = "";

            string fileExtension = null;
            TryOpenAndRenderReport(commonParams, areaParams, SlicerParameters.None(), useRendererEventHelper: false, userID: userID, render: () =>
            {
                // Bundles this context, the registry, the opened workbook and renderer, the data
                // engine, user data and the request's parameters for the multisheet dispatcher;
                // the server event is passed as an empty string.
                DispatcherParams dispatcherParams = new DispatcherParams(this,
                    OpenWorkbooks, m_Workbook, m_Renderer,
                    DataEngine, "", UserData, commonParams.ParameterNames, commonParams.ParameterValues, convertFormulasToValues);

                byte[] result = null;
                switch (fileType)
                {
                    case ReportRenderType.Pdf:
                        result = Dispatcher.GetMultisheetPdf(dispatcherParams, out tempReportName, out wb);
                        fileExtension = ".pdf";
                        break;
                    case ReportRenderType.Excel:
                        result = Dispatcher.GetMultisheetExcel(dispatcherParams, out tempReportName, out wb);
                        fileExtension = ".xlsx";
                        break;
                    case ReportRenderType.PowerPoint:
                        result = Dispatcher.GetMultisheetPowerPoint(dispatcherParams, out tempReportName, out wb);
                        fileExtension = ".pptx";
                        break;
                }
                return result;
            }, out var file);

            return new RenderResult(file, tempReportName, fileExtension, emailAddresses);
        }

        public RenderResult RenderReportAsStaticExcel(RenderParameters commonParams, AreaParameters areaParams)
        {
            if ((RenderAreaType)areaParams.AreaToRenderType == RenderAreaType.Multisheet )
            {
                return RenderReportAsMultisheetFile(commonParams, areaParams, null, false, TalmeVio.Model.Scheduling.ReportRenderType.Excel, false);
            }
            else
            {
                return RenderReportAsExcel_Impl(commonParams, areaParams, null, RangeRenderType.ExcelXLS, false);
            }
        }

        /// <summary>
        /// Same routing as RenderReportAsStaticExcel, but lets the caller choose whether formulas
        /// are converted to values in either branch.
        /// </summary>
        public RenderResult RenderReportAsStaticExcelForScheduler(RenderParameters commonParams, AreaParameters areaParams, bool convertFormulasToValues)
        {
            if ((RenderAreaType)areaParams.AreaToRenderType == RenderAreaType.Multisheet)
            {
                return RenderReportAsMultisheetFile(commonParams, areaParams, null, false, TalmeVio.Model.Scheduling.ReportRenderType.Excel, convertFormulasToValues);
            }
            else
            {
                return RenderReportAsExcel_Impl(commonParams, areaParams, null, RangeRenderType.ExcelXLS, convertFormulasToValues);
            }
        }

        /// <summary>
        /// Multisheet areas ignore the pdfRenderer choice and go to the dispatcher; other areas use
        /// it, and it defaults to SpreadsheetGear.
        /// </summary>
        public RenderResult RenderReportAsPdfForScheduler(RenderParameters commonParams, AreaParameters areaParams, string userID, int pdfRenderer = (int)PdfRenderer.PdfRenderers.SpreadsheetGear)
        {
            if ((RenderAreaType)areaParams.AreaToRenderType == RenderAreaType.Multisheet)
            {
                return RenderReportAsMultisheetFile(commonParams, areaParams, userID, false, TalmeVio.Model.Scheduling.ReportRenderType.Pdf, false);
            }
            else
            {
                return RenderReportAsPdfForScheduler_Impl(commonParams, areaParams, userID, pdfRenderer);
            }
        }

        #region RenderResult class
        /// <summary>
        /// Plain data holder returned by the render methods; the parameterless constructor leaves
        /// every field null for the caller to fill in.
        /// </summary>
        public class RenderResult
        {
            public byte[] File { get; set; }
            public string ReportName { get; set; }
            public string ReportExtension { get; set; }
            public string[] EmailAddresses { get; set; }

            public RenderResult()
            {
            }

            public RenderResult(byte[] file, string reportName, string reportExtension, string[] emailAddresses = null)
            {
                File = file;
                ReportName = reportName;
                ReportExtension = reportExtension;
                EmailAddresses = emailAddresses;
            }
        }
        #endregion

        #region DispatcherParams class
        /// <summary>
        /// Lets the multisheet dispatcher look up request parameters and the formula conversion
        /// flag by name.
        /// </summary>
        private class DispatcherParams : DispatcherParametersBase
        {
            private Dictionary<string, object[]> _parameters;
            private bool _convertFormulasToValues;

            public DispatcherParams(IExtensionContext ExtensionContext,
                   DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks,
                   MvcWorkbook Report, IRenderer Renderer,
                   DataEngine DataEngine, string ServerEvent, UserData UserData,
                   string[] parameterNames, object[][] parameterValues, bool ConvertFormulasToValues)
                : base(ExtensionContext, OpenWorkbooks, Report, Renderer, DataEngine, ServerEvent, UserData)
            {
                _convertFormulasToValues = ConvertFormulasToValues;
                _parameters = new Dictionary<string, object[]>();
                // Names and values are paired by index: names without a matching value are skipped
                // and extra values are ignored; a repeated name makes Dictionary.Add throw
                // ArgumentException.
                for (int i = 0; i < parameterNames.Length; i++)
                {
                    if (parameterValues.Length > i)
                    {
                        _parameters.Add(parameterNames[i], parameterValues[i]);
                    }
                }
            }
            /// <summary>
            /// Returns the first value of a matching parameter as a string, or null when that
            /// parameter has no values.
            /// </summary>
            protected override string FindString(string Name)
            {
                object[] values;
                if (_parameters.TryGetValue(Name, out values))
                {
                    return values?.FirstOrDefault()?.ToString();
                }
                // Checked only after the parameters, so a request parameter with this name takes
                // precedence; bool.ToString gives "True" or "False".
                if (Name == "_ConvertFormulasToValues")
                {
                    return _convertFormulasToValues.ToString();
                }
                return null;
            }
        }
        #endregion
    }
}
