/*
 * Serves JSON to a client front end. Page_Load copies the query string, reads the request body and
 * routes the call: /resources is redirected, dialogs and general methods go to the session-cached
 * WebVueController, and the createworkbook method goes to CreateNewBook. Any exception becomes a
 * JSON object with an error field. The controller is created once per session and re-pointed at
 * the current page and HttpContext on each request. New workbooks are registered in OpenWorkbooks
 * so later controller calls can find them by Guid.
 */
using System;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using TalmeVio;
using TalmeVio.Web.Site.ViewModel;
using System.Collections.Generic;
using TalmeVio.Web.Site.WebControls;
using System.IO;
using TalmeVio.Web.Core;
using TalmeVio.Resources;
using System.Threading.Tasks;
using TalmeVio.Model;
using TalmeVio.Web.Site;
using TalmeVio.Web.Site.MvcShim.Controller;

namespace SolreNix.WebForm
{
    public class ReactResponse : Page
    {
        /// <summary>
        /// Stored in session state, so the same controller instance and its state persist across
        /// requests from one session.
        /// </summary>
        public WebVueController VueController
        {
            get => Session["VueController"] as WebVueController;
            set => Session["VueController"] = value;
        }

        protected async void Page_Load(object sender, EventArgs e)
        {
            try
            {
                TalmeVio.ViewModel.ApplicationContext.IsWeb = true;
                Response.Expires = -10000;
                Response.CacheControl = "no-cache";
                Response.ContentType = "application/json";

                var result = "";
                // The comparer is case-insensitive, so handlers can look up keys such as wbtype
                // whatever casing the client used.
                var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (Request?.QueryString != null)
                {
                    foreach (string s in Request.QueryString.AllKeys)
                    {
                        query.Add(s, Request.QueryString[s]);
                    }
                }

                string incomingJson = GetRequestJson(Request.InputStream);

                try
                {
                    //load up static resources

                    if (Request.Path.EndsWith("/resources"))
                    {
                        Response.Redirect(GetResourceIncludePath(), true);
                        return;
                    }


                    // The method is lower-cased and prefixed with a slash, e.g.
                    // method=CreateWorkbook gives /createworkbook; a missing method gives just /.
                    var methodName = "/" + Request.QueryString["method"]?.ToLowerInvariant();

                    //controller is cached here
                    if (VueController == null)
                    {
                        VueController = new WebVueController(ServiceProvider.Current.GetInstance<TalmeVio.ViewModel.ApplicationContext>(), this, Context, OpenWorkbooks, query);
                    }
                    else
                    {
                        // A cached controller still holds the previous request's page and context,
                        // so both are replaced before it is used.
                        VueController.Context = this;
                        VueController.Httpcontext = Context;
                    }

                    if (Request.Path.EndsWith("/dialog"))
                    {
                        result = VueController.ShowDialog(Request.QueryString["method"]?.ToLowerInvariant(), query, incomingJson);
                    }
                    else if (methodName == "/createworkbook")
                    {
                        result = await CreateNewBook(query, incomingJson);
                    }
                    else
                    {
                        result = await VueController.HandleRequest(methodName, query, incomingJson);
                    }
                }
                catch (System.Threading.ThreadAbortException ex)
                {
                    _logger.Information(ex, "Unhandled exception in ReactResponse.Page_Load handling incomingJson");
                    result = JsonConvert.SerializeObject(CreateError(ex));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Unhandled exception in ReactResponse.Page_Load handling incomingJson");
                    result = JsonConvert.SerializeObject(CreateError(ex));
                }

                Response.Write(result);
                Response.Flush();
                // Suppressing further content and completing the request keeps the page's own
                // rendering from being appended to the JSON already written.
                Response.SuppressContent = true;
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Unhandled exception in ReactResponse.Page_Load");
                Response.Write(JsonConvert.SerializeObject(CreateError(ex)));
            }
        }


        /// <summary>
        /// Exposes the exception message only when ShowErrorMessages is set; otherwise it returns a
        /// localized generic message.
        /// </summary>
        static object CreateError(Exception ex)
        {
            return new { error = AppSettings.ShowErrorMessages ? ex.Message : TextResources.GetString("AnErrorOccured") };
        }

        /// <summary>
        /// Reads the whole body as text, and an empty body gives an empty string. Disposing the
        /// reader also closes the request input stream.
        /// </summary>
        private string GetRequestJson(System.IO.Stream stream)
        {
            var sessionData = "";
            using (var responseCharacterStreamReader = new System.IO.StreamReader(stream))
            {
                sessionData = responseCharacterStreamReader.ReadToEnd();
            }
            return sessionData;
        }

        private async Task<string> CreateNewBook(Dictionary<string, string> query, string connjson)
        {
            //new workbook - also create connection
            var newConn = await VueController.GetConnection(query, connjson);

            //create new workbook, grid and connection
            Grid newGrid = null;
            var type = query["wbtype"].ToLowerInvariant();
            int dpi = 96;
            var wb = WorkbookCreator.CreateNewBookWithGrid(this, dpi, DataEngine, newConn);
            newGrid = wb.ActiveWorksheet.Grids.FirstOrDefault();


            // Registers the connection with the new workbook before the workbook is wrapped for
            // the web controllers.
            new TalmeVio.Controller.WorkbookController(wb, DataEngine).ConnectionAdded(newConn);
            var newMvcWb = new TalmeVio.Web.Site.MvcWorkbook(new TalmeVio.Web.Mvc.Controller.WebBookController(wb));

            OpenWorkbooks.Add(wb.Guid, newMvcWb);


            // gridId is null when the active worksheet has no grid.
            var data = new
            {
                wbId = wb.Guid.ToString(),
                gridId = newGrid?.Guid.ToString()
            };
            var j = JsonConvert.SerializeObject(data);
            return j;
        }

    }
}
