/*
 * Answers AJAX calls from the web client. Page_Load reads the "Mode" query-string value and sends
 * the call to one private handler. Most handlers read their input from the query string, the
 * posted form or the raw body. They look up state in the page's OpenWorkbooks collection (keyed by
 * tab GUID) or in Session, then build a JSON reply by hand: literal braces and commas are written
 * around calls to the WriteJson overloads. WriteRepositoryXml is the one mode that writes XML
 * instead. Several handlers work in pairs through Session: UploadFile and DeleteUploadedFiles, and
 * CheckCubeLogin and CubeLogin through stored passwords.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Globalization;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using SpreadsheetGear;
using FileFormat = TalmeVio.Model.PublishedFiles.FileFormat;
using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Menus;
using TalmeVio.Model.PublishedFiles;
using TalmeVio.View;
using TalmeVio.View.CubeComments;
using TalmeVio.Web;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Globalization;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.CubeComments;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Repository;
using TalmeVio.Web.Security;
using X = TalmeVio.Web.Repository.Folder;
using F = TalmeVio.Web.Repository.File;
using System.Xml.Serialization;
using TalmeVio.Repository;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Controller;
using TalmeVio.Identity;
using Path = System.IO.Path;
using ConnectionType = TalmeVio.Data.ConnectionType;
using NumberFormatConvertor = TalmeVio.Web.Globalization.NumberFormatConvertor;
using ValidationType = SpreadsheetGear.ValidationType;
using ConnectionController = TalmeVio.Web.Mvc.Controller.ConnectionController;
using CubeCommentAttachment = TalmeVio.Model.CubeComments.CubeCommentAttachment;

namespace SolreNix.WebForm
{
    public class AjaxCallback : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // An expiry far in the past plus no-cache stops the browser reusing an earlier
                // reply to the same URL. Every mode starts out as JSON, and only
                // WriteRepositoryXml switches to text/xml.
                Response.Expires = -10000;
                Response.CacheControl = "no-cache";
                Response.ContentType = "application/json";

                // Modes are matched exactly and case-sensitively. A missing or unknown Mode
                // matches no case, so the reply carries the headers above and an empty body. Only
                // the two ad hoc catalog modes check the "adhoc" permission at this point.
                switch (Request.QueryString["Mode"])
                {
                    case "fetchdatabases":
                        if (!Permissions.IsAllowed("adhoc")) throw new UnauthorizedAccessException("You do not have access to Adhoc reporting.");
                        FetchDatabases();
                        break;
                    case "fetchcubes":
                        if (!Permissions.IsAllowed("adhoc")) throw new UnauthorizedAccessException("You do not have access to Adhoc reporting.");
                        FetchCubes();
                        break;
                    case "searchrepository":
                        SearchRepository();
                        break;
                    case "formulamemberinfo":
                        GetFormulaMemberInfo();
                        break;
                    case "keepalive":
                        // Under app-service hosting without JWT login, the keepalive is turned
                        // into a redirect to the platform's refresh endpoint. Otherwise an empty
                        // JSON object is enough to touch the session.
                        if (AppSettings.IsAppService && !AppSettings.AppServiceAllowJwtLogin)
                            Response.Redirect("/.auth/refresh");
                        else
                            Response.Write("{}");
                        break;
                    case "closeworkbook":
                        CloseWorkbook();
                        break;
                    case "numberformat":
                        NumberFormat();
                        break;
                    case "validateformatedit":
                        ValidateEdit();
                        break;
                    case "formatnumber":
                        FormatNumber();
                        break;
                    case "cancelquery":
                        CancelQuery();
                        break;
                    case "impersonatefromjwt":
                        ImpersonateFromJwt();
                        break;
                    case "logonimpersonate":
                        LogonImpersonate();
                        break;
                    case "repositoryxml":
                        WriteRepositoryXml();
                        break;
                    case "flexmenu":
                        GetFlexMemberMenu();
                        break;
                    case "sessionid":
                        GetSessionID();
                        break;
                    case "checkcubelogin":
                        CheckCubeLogin();
                        break;
                    case "cubelogin":
                        CubeLogin();
                        break;
                    case "getcommentattachments":
                        GetCubeCommentAttachments();
                        break;
                    case "cubecommentattachment":
                        WriteCubeCommentAttachment();
                        break;
                    case "uploadfile":
                        UploadFile();
                        break;
                    case "deleteuploadedfiles":
                        DeleteUploadedFiles();
                        break;
                    case "initavailablecommenttags":
                        InitAvailableCommentTags();
                        break;
                    case "getavailablecommenttags":
                        GetAvailableCommentTags();
                        break;
                    case "getgridtuple":
                        GetGridTuple();
                        break;
                    case "fetchingtoken":
                        FetchingToken();
                        break;
                    case "setuserconnectionmap":
                        SetUserConnectionMap();
                        break;
                    case "clearauth":
                        ClearAuth();
                        break;
                    case "dataentrychecksoftvalidation":
                        DataEntryCheckSoftValidation();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged here, and the bare throw then rethrows it with its stack
                // trace intact. The failure therefore reaches the ASP.NET pipeline instead of
                // being turned into a JSON error body.
                _logger.Error(ex, "Exception in AjaxCallback");
                throw;
            }
        }

        /// <summary>
        /// Builds a Repository over the tab's workbook, loads one cube comment by id and writes its
        /// attachments as a JSON array of {id, name} objects. For example, attachments 3 "a.pdf"
        /// and 5 "b.png" give [{"id":3,"name":...},{"id":5,"name":...}]. A malformed tabid or
        /// commentID throws from the Guid constructor or int.Parse before anything is written.
        /// </summary>
        private void GetCubeCommentAttachments()
        {
            var id = new Guid(Request.QueryString["tabid"]);
            var commentid = int.Parse(Request.QueryString["commentID"]);
            var book = OpenWorkbooks[id].Book;
            var repository = new Repository(book);
            var comment = repository.GetCubeComment(commentid);
            var seperator = "";

            // The separator starts empty and becomes a comma after the first object, so no comma
            // leads or trails the list. A comment with no attachments writes [].
            Response.Write("[");
            foreach (var a in comment.Attachments)
            {
                Response.Write(seperator + "{");
                WriteJson("id", a.AttachmentID);
                Response.Write(",");
                WriteJson("name", a.Name);
                Response.Write("}");
                seperator = ",";
            }
            Response.Write("]");
        }

        /// <summary>
        /// Ids come from the posted form, but the vue switch is read from the query string. The
        /// attachment's metadata is looked up first: First throws InvalidOperationException when
        /// the id is not in the comment's attachment list, and it does so before any bytes are
        /// fetched.
        /// </summary>
        private void WriteCubeCommentAttachment()
        {
            var id = new Guid(Request.Form["tabid"]);
            var commentid = int.Parse(Request.Form["commentid"]);
            var attachmentid = int.Parse(Request.Form["attachmentid"]);
            var book = OpenWorkbooks[id].Book;
            var repository = new Repository(book);
            var comment = repository.GetCubeComment(commentid);
            CubeCommentAttachment commentAttachment = comment.Attachments.First(a => a.AttachmentID == attachmentid);
            byte[] data = repository.GetCubeCommentAttachment(commentid, attachmentid);
            // The MIME type is chosen from the attachment name's extension alone.
            var contenttype = TalmeVio.MimeTypes.GetMimeType(Path.GetExtension(commentAttachment.Name), false);

            // Only the exact value "Y" selects the Vue download response. That path receives the
            // name split into base name and extension, while the other path receives the content
            // type and the full name.
            var vue = (Request.QueryString["vue"] == "Y");
            if (vue)
                TalmeVio.Web.Site.MvcShim.Controller.Dispatcher.WriteVueDownloadResponse(Response, Path.GetFileNameWithoutExtension(commentAttachment.Name), Path.GetExtension(commentAttachment.Name), data);
            else
                TalmeVio.Web.Response.WriteAttachment(Response, contenttype, commentAttachment.Name, data);
        }

        /// <summary>
        /// Reads only the first posted file and buffers all of it in memory. It keeps the name and
        /// bytes in Session under a fresh GUID string and returns that key to the client.
        /// DeleteUploadedFiles later removes entries by the same key.
        /// </summary>
        private void UploadFile()
        {
            var file = this.Context.Request.Files[0];
            var id = Guid.NewGuid().ToString();
            byte[] result = null;
            using (var reader = new BinaryReader(file.InputStream))
            {
                // ReadBytes asks for ContentLength bytes and returns fewer if the stream ends
                // early, so Content holds whatever was actually read.
                result = reader.ReadBytes(file.ContentLength);
            }
            Session[id] = new Attachment { Name = file.FileName, Content = result };

            Response.Write("{");
            WriteJson("name", file.FileName);
            Response.Write(",");
            WriteJson("uploadguid", id);    // this is just a random string.
            Response.Write("}");
        }

        /// <summary>
        /// Expects a comma-separated list of the keys handed out by UploadFile, for example "k1,k2"
        /// removes two Session entries. Session.Remove ignores keys it does not hold, so unknown or
        /// repeated keys cause no error. An empty or missing list returns without writing a body.
        /// </summary>
        private void DeleteUploadedFiles()
        {
            var guids = Request.Form["guids"];
            if (guids.IsNullOrEmpty())
                return;

            foreach (var guid in guids.Split(','))
            {
                Session.Remove(guid);
            }
        }

        /// <summary>
        /// The connstr value must start with the "XL3PublishedConnection:" prefix. The prefix is
        /// cut off by its length and the rest is opened as a published connection file. A value
        /// shorter than the prefix makes Substring throw.
        /// </summary>
        private void CheckCubeLogin()
        {
            var connurl = Request.QueryString["connstr"];
            var conn = Connect.OpenConnectionFromFile(connurl.Substring("XL3PublishedConnection:".Length), ApplicationUrl);
            Response.Write("{");
            // RequiresPassword is nullable, and reading .Value throws when the opened connection
            // left it unset.
            WriteJson("requireslogin", conn.RequiresPassword.Value);
            Response.Write(",");
            string username = null;
            string password = null;
            if (conn.RequiresPassword.Value)
            {
                UserPassword.GetStoredPassword(UserPasswords, conn, out username, out password);
            }
            // Reports a stored login only when both the stored user name and the stored password
            // are non-empty. A connection that needs no password keeps both as null, which gives
            // false.
            WriteJson("hasstoredlogin", !username.IsNullOrEmpty() && !password.IsNullOrEmpty());
            Response.Write("}");
        }

        /// <summary>
        /// Saves the posted credentials in UserPasswords for the connection named by connstr, so a
        /// later CheckCubeLogin for the same connection reports a stored login. The reply is always
        /// {"result":true} once the save completes without throwing.
        /// </summary>
        private void CubeLogin()
        {
            var connurl = Request.QueryString["connstr"];
            var username = Request.Form["username"];
            var password = Request.Form["password"];
            var conn = Connect.OpenConnectionFromFile(connurl.Substring("XL3PublishedConnection:".Length), ApplicationUrl);
            UserPassword.SetStoredPassword(UserPasswords, conn, username, password);
            Response.Write("{");
            WriteJson("result", true);
            Response.Write("}");
        }


        private void GetSessionID()
        {
            Response.Write("{");
            WriteJson("SessionID", Session.SessionID);
            Response.Write("}");
        }

        private void ImpersonateFromJwt()
        {
            // This check sits outside the try below, so a disabled setting sends
            // NotImplementedException up to Page_Load, where it is logged and rethrown. It does
            // not become a JSON error.
            if (!AppSettings.AllowJSImpersonateFromJwt)
                throw new NotImplementedException();

            try
            {
                var token = Request.Form["token"];
                // The token validator both checks the posted token and updates the login state
                // from it. Any failure in that step is caught below.
                var login = ServiceProvider.Current.GetInstance<JwtTokenValidator>().CheckAndUpdateToken(token);
                // Missing user or group values are sent as the literal string "null", not as JSON
                // null, so the client always receives strings.
                var tmpresponse = new { message = "SUCCESS", user = login.UserName ?? "null", groups = login.MemberOf ?? "null" };

                Response.Write(JsonConvert.SerializeObject(tmpresponse));
            }
            catch (Exception e)
            {
                // The exception text reaches the client only when ShowErrorMessages is on.
                // Otherwise a fixed message is sent.
                var message = AppSettings.ShowErrorMessages ? e.Message : "An error occured";
                Response.Write("{");
                WriteJson("error", message);
                Response.Write("}");
            }
        }

        /// <summary>
        /// Copies the three posted fields into Session for later use. A field that is missing from
        /// the form is stored as null. The reply only confirms that the values were stored and
        /// checks nothing about them.
        /// </summary>
        private void LogonImpersonate()
        {
            Session["ImpersonateUserName"] = Request.Form["Username"];
            Session["ImpersonateDomain"] = Request.Form["Domain"];
            Session["ImpersonatePassword"] = Request.Form["Password"];

            Response.Write("{");
            WriteJson("status", "LOGONINFOSTORED");
            Response.Write("}");
        }

        /// <summary>
        /// Asks the data engine to cancel and replies CANCELLED without waiting for, or checking,
        /// the outcome.
        /// </summary>
        private void CancelQuery()
        {
            DataEngine.Cancel();
            Response.Write("{");
            WriteJson("status", "CANCELLED");
            Response.Write("}");
        }

        private void CloseWorkbook()
        {
            string all = Request.QueryString["ALL"];
            string guid = Request.QueryString["GUID"];
            string guids = Request.QueryString["GUIDS"];

            // ALL is compared case-insensitively, so "all" and "All" also close everything. A
            // single GUID takes priority over the GUIDS list. For example, GUID=x with GUIDS="a,b"
            // closes only x.
            var closeAll = string.Equals(all, "ALL", StringComparison.InvariantCultureIgnoreCase);
            Guid[] toClose = null;

            if (!guid.IsNullOrEmpty())
                toClose = new Guid[] { new Guid(guid) };
            else if (!guids.IsNullOrEmpty())
                toClose = guids.Split(',').Select(s => new Guid(s)).ToArray();

            CloseWorkbook(this, closeAll, toClose);
        }

        /// <summary>
        /// Closing everything clears both the workbook and the analytics-book collections.
        /// Otherwise each GUID is removed from both collections, so the caller does not need to
        /// know which kind of book a tab holds. When all is false and guids is null, nothing
        /// happens.
        /// </summary>
        internal static void CloseWorkbook(Page page, bool all, Guid[] guids)
        {
            if (all)
            {
                // Closes all open workbooks
                page.OpenWorkbooks.Clear();
                page.OpenAnalyticsbooks.Clear();
            }
            else if (guids != null)
            {
                foreach (var guid in guids)
                {
                    page.OpenWorkbooks.Remove(guid);
                    page.OpenAnalyticsbooks.Remove(guid);
                }
            }
        }

        private void UpdateConnectionForAuthProivder(Connection conn)
        {
            // Passes the single connection as an array together with an empty
            // relational-connection array, so the auth-provider update touches only this
            // connection.
            WebRendererWS.UpdateConnectionsForAuthProvider(this.Context.Session, new Connection[] { conn }, new RelationalConnection[] { });
        }

        /// <summary>
        /// The connection is built from a numeric type and a server, with no database or cube. A
        /// failure while listing catalogs is swallowed, so the client receives "databases": []
        /// instead of an error. Each returned row is expected to carry a CATALOG_NAME entry.
        /// </summary>
        private void FetchDatabases()
        {
            int conntype = Convert.ToInt32(Request.QueryString["conntype"]);
            string server = Request.QueryString["server"];

            Connection conn = new Connection((ConnectionType)conntype, server, null, null);
            UpdateConnectionForAuthProivder(conn);

            List<Dictionary<string, string>> res;
            try
            {
                res = DataEngine.GetCatalogs(conn, null);
            }
            catch
            {
                res = new List<Dictionary<string, string>>();
            }

            string[] dbs = new string[res.Count];
            for (int i = 0; i < res.Count; i++)
            {
                dbs[i] = res[i]["CATALOG_NAME"];
            }
            // Array.Sort on strings uses the current culture's comparison, so the list order can
            // differ between cultures.
            Array.Sort(dbs);

            Response.Write("{");
            WriteJson("databases", dbs);
            Response.Write("}");
        }

        /// <summary>
        /// Builds the connection inside the try, so errors in construction, in the auth-provider
        /// update and in the cube query all end in an empty "cubes" list. Each row must carry
        /// CUBE_NAME.
        /// </summary>
        private void FetchCubes()
        {
            ConnectionType type = (ConnectionType)Convert.ToInt32(Request.QueryString["conntype"]);
            string server = Request.QueryString["server"];
            string database = Request.QueryString["database"];

            List<Dictionary<string, string>> res;
            try
            {
                Connection conn = new Connection(type, server, database, null);
                UpdateConnectionForAuthProivder(conn);
                res = DataEngine.GetCubes(conn);
            }
            catch
            {
                res = new List<Dictionary<string, string>>();
            }

            string[] cubes = new string[res.Count];
            for (int i = 0; i < res.Count; i++)
            {
                cubes[i] = res[i]["CUBE_NAME"];
            }
            Array.Sort(cubes);

            Response.Write("{");
            WriteJson("cubes", cubes);
            Response.Write("}");
        }

        /// <summary>
        /// x is the column and y the row, so the cell is read as Cells[y, x]. The argument sniffer
        /// evaluates the member formula in that cell. Of its outputs, only the connection index and
        /// the hierarchy name are used, together with the controller's drill check.
        /// </summary>
        private void GetFormulaMemberInfo()
        {
            Guid tabID = new Guid(Request.QueryString["tabid"]);
            int x = Convert.ToInt32(Request.QueryString["x"]);
            int y = Convert.ToInt32(Request.QueryString["y"]);
            var book = this.OpenWorkbooks[tabID];
            var webbook = book.Book;

            TalmeVio.Model.Range activeCell = webbook.ActiveWorksheet.Cells[y, x];
            TalmeVio.Controller.FormulaController controller = book.Controller.FormulaController;
            TalmeVio.Model.Workbook.ArgumentSnifferInfo.FormulaSniffingTypes type;
            int index;
            string hierName;
            string[] members;
            int? srtCol, srtRow;
            webbook.ArgumentSniffer.EvaluateXL3MemberFormula(activeCell, out type, out index, out hierName, out members, out srtCol,
                out srtRow);
            bool drillable = controller.CanDrillFormulaMember(activeCell);

            Response.Write("{");
            WriteJson("connection", index);
            Response.Write(",");
            // The hierarchy name is normalised against the connection at the sniffed index before
            // it is sent.
            WriteJson("hierarchy", this.DataEngine.FixHierarchyName(webbook.Connections[index], hierName));
            Response.Write(",");
            WriteJson("drillable", drillable);
            Response.Write("}");
        }

        /// <summary>
        /// Builds the expand-to and drill-to menus for the cell. Each one counts only when it is
        /// non-null and has children. For example, when only drilling is possible the reply is
        /// {"canexpand":false,"candrill":true,"menu":{"items":[drill menu]}}.
        /// </summary>
        private void GetFlexMemberMenu()
        {
            Guid tabID = new Guid(Request.QueryString["tabid"]);
            int x = Convert.ToInt32(Request.QueryString["x"]);
            int y = Convert.ToInt32(Request.QueryString["y"]);
            TalmeVio.Model.Range activeCell = this.OpenWorkbooks[tabID].Book.ActiveWorksheet.Cells[y, x];
            MenuBuilder mb = new MenuBuilder(this.DataEngine, this.LangID);
            MenuItem expandToMenu = mb.GetFlexMemberExpandToMenu(activeCell);
            MenuItem drillToMenu = mb.GetFullFlexMemberDrillToMenu(activeCell);

            bool canExpandTo = expandToMenu != null && expandToMenu.ChildItems.Count > 0;
            bool canDrill = drillToMenu != null && drillToMenu.ChildItems.Count > 0;

            Response.Write("{");
            WriteJson("canexpand", canExpandTo);
            Response.Write(",");
            WriteJson("candrill", canDrill);

            if (canExpandTo || canDrill)
            {
                // An unnamed root item holds the available menus, so WriteMenu emits them as the
                // top-level items.
                MenuItem flexitem = new MenuItem();
                if (canExpandTo)
                    flexitem.ChildItems.Add(expandToMenu);
                if (canDrill)
                    flexitem.ChildItems.Add(drillToMenu);

                Response.Write(",\"menu\":");
                WriteMenu(flexitem, null);
            }

            Response.Write("}");
        }

        /// <summary>
        /// Writes a menu as {"items":[...]} and recurses into submenus. The "action" of each leaf
        /// is the comma-joined path of keys from the top. For example, a parent keyed "Drill" with
        /// a child keyed "Year" gives action "Drill,Year". The JSON key spelled "seperator" is what
        /// the client receives for separator items.
        /// </summary>
        private void WriteMenu(MenuItem menu, string actionbase)
        {
            Response.Write("{\"items\":[");
            string seperator = "";
            foreach (MenuItem item in menu.ChildItems)
            {
                Response.Write(seperator + "{");
                if (item.IsSeparator)
                {
                    WriteJson("seperator", true);
                }
                else
                {
                    WriteJson("text", item.Caption);

                    if (!string.IsNullOrEmpty(item.Key))
                    {
                        Response.Write(",\"attrs\":{");
                        WriteJson("key", item.Key);
                        Response.Write("}");
                    }

                    // "enabled" is written only when it is false, so the client must treat a
                    // missing flag as enabled.
                    if (!item.Enabled)
                    {
                        Response.Write(",");
                        WriteJson("enabled", item.Enabled);
                    }

                    // At the top level actionbase is null, and C# string concatenation treats null
                    // as empty, so the action is just the item's key.
                    string action = (actionbase != null ? actionbase + "," : null) + item.Key;
                    if (item.ChildItems.Count > 0)
                    {
                        Response.Write(",");
                        WriteJson("parent", true);
                        Response.Write(",");
                        Response.Write("\"children\":");
                        WriteMenu(item, action);
                    }
                    else
                    {
                        Response.Write(",");
                        WriteJson("action", action);
                    }
                }

                Response.Write("}");
                seperator = ",";
            }
            Response.Write("]}");
        }

        /// <summary>
        /// An empty search skips the repository query and gives an empty files array. Only paths
        /// that FileFormat.IsReport accepts are listed. Each one is loaded so its name and
        /// description can be taken for the current culture.
        /// </summary>
        private void SearchRepository()
        {
            var search = Request.QueryString["search"];
            var repository = new Repository();
            List<string> paths;
            if (string.IsNullOrEmpty(search))
            {
                paths = null;
            }
            else
            {
                paths = repository.SearchRepository(search);
            }

            // The opening and closing of the object are written unconditionally, so every outcome
            // is a valid {"files":[...]} object.
            Response.Write("{ \"files\" : [ ");
            if (paths != null && paths.Count > 0)
            {
                string seperator = "";
                foreach (var path in paths)
                {
                    if (FileFormat.IsReport(path))
                    {
                        TalmeVio.Web.Repository.File file = repository.LoadReport(path);
                        Response.Write(seperator + " { ");
                        var display = repository.GetReportPathForSearchResults(file.Path);
                        WriteJson("name", file.GetName(CurrentCulture));
                        Response.Write(",");
                        WriteJson("desc", file.GetDescription(CurrentCulture));
                        Response.Write(",");
                        WriteJson("path", display);
                        Response.Write(",");
                        // The raw path is also sent URL-encoded, ready for the client to place in
                        // a query string. The display path is used only for showing.
                        WriteJson("encodedpath", HttpUtility.UrlEncode(file.Path));
                        Response.Write(",");
                        WriteJson("publishedby", file.PublishedBy);
                        Response.Write(",");
                        // The publish date is formatted with the current culture's short date and
                        // short time patterns, joined by a space.
                        WriteJson("datepublished", file.DatePublished.ToString(CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CurrentCulture.DateTimeFormat.ShortTimePattern, CurrentCulture));
                        Response.Write("}");
                        seperator = ",";
                    }
                }
            }
            Response.Write(" ] }");
        }

        /// <summary>
        /// Fills a cell in a fresh workbook created for the current culture each time and reads
        /// back its formatted text. The sample is tried as a number, then as a date, using the
        /// current thread culture, and is otherwise stored as text. For example, "12abc" fails both
        /// parses and is formatted as a string.
        /// </summary>
        private void NumberFormat()
        {
            string sample = Request.QueryString["sample"];
            string format = Request.QueryString["numberformat"];

            IRange r = Factory.GetWorkbook(CurrentCulture).Worksheets[0].Cells[0, 0];
            double num;
            if (double.TryParse(sample, out num))
                r.Value = num;
            else
            {
                DateTime dt;
                if (DateTime.TryParse(sample, out dt))
                    r.Value = dt;
                else
                    r.Value = sample;
            }
            // The client's format string is converted to the current culture before it is applied,
            // and Text then reflects that converted format.
            r.NumberFormat = NumberFormatConvertor.Convert(format, CurrentCulture);

            Response.Write("{");
            WriteJson("FormattedValue", r.Text);
            Response.Write("}");
        }


        /// <summary>
        /// Returns a string representation of the validation formula that is being used. 
        /// If the formula is referencing a range of cells consisting of allowable values, this function will join them
        /// into a string seperated by commas.
        /// </summary>
        /// <param name="formula"></param>
        /// <param name="sheet"></param>
        /// <returns></returns>
        private string ValidationFormulaToString(string formula, SpreadsheetGear.IWorksheet sheet)
        {
            // Only formulas that start with "=" are evaluated. A formula that resolves to a range
            // gives the text of every cell, comma-joined: A1:A3 holding Red, Green and Blue
            // becomes "Red,Green,Blue". A formula that gives no range gives its evaluated value as
            // a string. Anything without "=" is returned unchanged as a literal.
            if (formula.StartsWith("="))
            {
                var trimmedFormula = formula.TrimStart('=');
                var formulaRange = sheet.EvaluateRange(trimmedFormula);
                // formulaRange can be NULL - it cannt evaluate the formula. This can happen if the validation relies on something like a CUBE formula embedded in it.
                // e.g. using say =EAST.Sales.Geography_Geography.[comments] will produce a validation on all CELLS EQ all commment descriptions. Which is probably not wanted,
                // there are lots of white where no members of the Geography_Geography dimiesnion exist. However no validation will be failed yet because there is no way of performing
                // it on the Server.
                if (formulaRange != null)
                {
                    var values = new List<string>();
                    foreach (SpreadsheetGear.IRange c in formulaRange.Cells)
                    {
                        values.Add(c.Text);
                    }

                    return values.Join(",");
                }
                else
                {
                    return sheet.EvaluateValue(trimmedFormula).ToString();
                }
            }
            else
                return formula;
        }

        /// <summary>
        /// Checks a proposed edit against the original cell's Excel validation and also returns the
        /// value as that cell would format it. The check runs only when the book's
        /// UseExcelValidation permission is Allowed. Otherwise isValid stays true and only
        /// formatting is done.
        /// </summary>
        private void ValidateEdit()
        {
            // First check if this edit value is valid in the current spreadsheet. Return to user if we are saying that they can edit or not.
            Guid tabID;
            IWorksheet s;
            var value = Request.QueryString["Value"];
            var originalRange = GetEditedRange(out tabID, out s);

            bool isValid = true;
            var allowWorkbookValidation = this.OpenWorkbooks[tabID].Book.Permissions.IsAllowed[BookPermissions.UseExcelValidation] == PermissionAllowed.Allowed;

            // The trial cell is cell A1 of the shared UtilityBook, which FormatNumber also uses.
            // The format is copied before the value so that the trial cell's Text shows the value
            // as the original cell would.
            var protoRange = UtilityBook.Worksheets[0].Cells[0, 0];
            protoRange.NumberFormat = originalRange.NumberFormat;
            protoRange.Value = value;

            if (allowWorkbookValidation)
            {
                // The shared trial cell may still hold validation from an earlier call, so it is
                // removed before a new rule is copied on.
                if (protoRange.HasValidation)
                    protoRange.Validation.Delete();
                if (originalRange.HasValidation)
                {
                    // A custom rule's formula can refer to the cell itself. The proposed value is
                    // therefore written into the real cell, the formula is evaluated, and the old
                    // value is restored in finally, so the sheet is unchanged even if evaluation
                    // throws.
                    if (originalRange.Validation.Type == ValidationType.Custom)
                    {
                        var currentValue = originalRange.Value;
                        try
                        {
                            originalRange.Value = value;
                            var valueString = ValidationFormulaToString(originalRange.Validation.Formula1, s);
                            bool valid;
                            // Only a result that parses as "True" or "False" decides validity. An
                            // empty or non-boolean result leaves the edit treated as valid.
                            if (!valueString.IsNullOrEmpty() && bool.TryParse(valueString, out valid))
                            {
                                isValid = valid;
                            }
                        }
                        finally
                        {
                            originalRange.Value = currentValue;
                        }
                    }
                    else
                    {
                        // For list, range and similar rules, both formulas are resolved to literal
                        // text, so the rule can be rebuilt on the trial cell, which lives in
                        // another workbook. Validation.Value then tells whether the trial value
                        // passes, and the rule is deleted again.
                        var f1 = ValidationFormulaToString(originalRange.Validation.Formula1, s);
                        var f2 = ValidationFormulaToString(originalRange.Validation.Formula2, s);
                        protoRange.Validation.Add(originalRange.Validation.Type, originalRange.Validation.AlertStyle, originalRange.Validation.Operator, f1, f2);
                        isValid = protoRange.Validation.Value;
                        protoRange.Validation.Delete();
                    }
                }
            }

            object updateResult = null;

            // Explicity convert to whatever this is anyway - can be an array too. JSON serializer doesnt do this by default.
            if (protoRange.NumberFormat.Contains('%') && !protoRange.NumberFormat.Contains("\\%") && protoRange.ValueType == SpreadsheetGear.ValueType.Number)
                protoRange.Value = updateResult = ((double)protoRange.Value) / 100;

            Response.ContentType = "application/json";
            Response.Write("{");
            // When the edit fails, the reply adds the rule's message and title, falling back to
            // the defaults passed through GetString. "invalidcancel" is true only for the Stop
            // alert style, which rejects the entry instead of warning.
            if (!isValid)
            {
                WriteJson("invalidmessage", MessageOrDefault(originalRange.Validation.ErrorMessage, "Invalid Value"));
                Response.Write(",");
                WriteJson("invalidtitle", MessageOrDefault(originalRange.Validation.ErrorTitle, "Error"));
                Response.Write(",");
                WriteJson("invalidcancel", originalRange.Validation.AlertStyle == ValidationAlertStyle.Stop);
                Response.Write(",");
            }

            WriteJson("isvalid", isValid);
            Response.Write(",");
            WriteJson("formattedvalue", protoRange.Text);
            if (updateResult != null)
            {
                Response.Write(",");
                // The updated value is sent as a string in the current culture, so 0.25 appears as
                // "0,25" under a comma-decimal culture.
                WriteJson("updatedvalue", ((double)updateResult).ToString(this.CurrentCulture));
            }
            Response.Write("}");
        }

        private string MessageOrDefault(string message, string defaultMessage)
        {
            // A null or empty message falls back to the default text passed through GetString.
            return !message.IsNullOrEmpty() ? message : GetString(defaultMessage);
        }

        /// <summary>
        /// Same trial-cell approach as ValidateEdit, without any validation step: only the original
        /// cell's format is applied and the formatted text is returned.
        /// </summary>
        private void FormatNumber()
        {
            Guid tabID;
            IWorksheet s;
            var value = Request.QueryString["Value"];
            var originalRange = GetEditedRange(out tabID, out s);
            var protoRange = UtilityBook.Worksheets[0].Cells[0, 0];
            protoRange.NumberFormat = originalRange.NumberFormat;
            protoRange.Value = value;

            Response.ContentType = "application/json";
            Response.Write("{");

            WriteJson("formattedvalue", protoRange.Text);

            Response.Write("}");
        }

        /// <summary>
        /// Finds the cell being edited. When a Grid id is given, Row and Col are relative to that
        /// grid's data origin and are shifted by it. For example, origin X=2, Y=5 with Row=1, Col=0
        /// gives Cells[6, 2] on the grid's sheet. Without a grid, the named sheet is used, or the
        /// active sheet when no name is given.
        /// </summary>
        private IRange GetEditedRange(out Guid TabID, out IWorksheet sheet)
        {
            TabID = new Guid(Request.QueryString["TabID"]);
            var row = Convert.ToInt32(Request.QueryString["Row"]);
            var col = Convert.ToInt32(Request.QueryString["Col"]);
            var sheetname = Request.QueryString["Sheet"];
            var grid = Request.QueryString["Grid"];
            var book = OpenWorkbooks[TabID].Book;
            if (!string.IsNullOrEmpty(grid))
            {
                var g = book.GetGrid(new Guid(grid));
                sheet = ((WebSheet)(object)g.Location.Worksheet).Worksheet;
                var origin = g.GetDataOrigin();
                col += origin.X;
                row += origin.Y;
            }
            else
            {
                sheet = (string.IsNullOrEmpty(sheetname)) ? book.Workbook.ActiveWorksheet : book.Workbook.Worksheets[sheetname];
            }
            return sheet.Cells[row, col];
        }

        private void InitAvailableCommentTags()
        {
            // The property is read and its value discarded, so any work happens in the
            // AvailableCommentTags getter, ahead of the later searches.
            var dummy = AvailableCommentTags;
        }

        private void GetAvailableCommentTags()
        {
            string search = Request.QueryString["search"];
            // Each tag pairs Item1, sent as "email", with Item2, sent as "name". Only the first
            // six matches for the search text are returned.
            var candidates = AvailableCommentTags
                .Where(t => CubeCommentExtensions.Matches(t.Item1, t.Item2, search))
                .Take(6);
            Response.ContentType = "application/json";

            Response.Write("[");
            var seperator = "";
            foreach (var candidate in candidates)
            {
                Response.Write(seperator + "{");
                WriteJson("email", candidate.Item1);
                Response.Write(",");
                WriteJson("name", candidate.Item2);
                Response.Write("}");
                seperator = ",";
            }
            Response.Write("]");
        }

        private void WriteRepositoryXml()
        {
            // Clients without the iApp licence receive a lone empty invalidLicence element and
            // nothing else.
            Response.ContentType = "text/xml";

            if (!LicenseCheck.HasiApp)
            {
                using (var writer = XmlWriter.Create(Response.OutputStream))
                {
                    writer.WriteStartElement("invalidLicence");
                    writer.WriteEndElement();
                }
                return;
            }

            var filter = new[] { "*." + FileFormat.GetFileExtension(FileFormats.Analyticsbook), "*." + FileFormat.GetFileExtension(FileFormats.Workbook), "*." + FileFormat.GetFileExtension(FileFormats.Analyticsbook) };
            var repository = new Repository();
            var layout = repository.GetRepositoryLayout(filter, true, false);
            RepositoryUserSettings settings = repository.GetUserSettings();

            // Server feature check - clients do not fault inside unknown Xml (attributes or elements)
            var clientSupportsFeatures = false;
            var app = Request.QueryString["app"];
            var version = Request.QueryString["version"];
            switch (app)
            {
                case "ios":
                    clientSupportsFeatures = new Version(version) >= new Version(7, 5);	// 1st trail of Analytics.
                    break;
                case "android":
                    clientSupportsFeatures = Int32.Parse(version) >= 3;	            // 1st alpha of Analytics.
                    break;
            }
            using (var writer = XmlWriter.Create(Response.OutputStream))
            {
                if (clientSupportsFeatures)
                {
                    writer.WriteStartElement("serverinfo");
                    writer.WriteAttributeString("version", TalmeVio.Web.Core.AppSettings.Version.ToString());
                    writer.WriteStartElement("features");
                    writer.WriteAttributeString("analytics", "1");
                    writer.WriteEndElement();
                }

                // When the features were sent, the folder tree is nested inside the still-open
                // serverinfo element, after the features element.
                WriteFolder(writer, layout, settings.StartupReport);

                // This closes serverinfo and runs under the same condition that opened it, so the
                // elements stay balanced.
                if (clientSupportsFeatures)
                    writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Recursive. Within each folder element, all child folders are written before that
        /// folder's reports.
        /// </summary>
        private void WriteFolder(XmlWriter writer, X folder, string startupreport)
        {
            writer.WriteStartElement("folder");
            writer.WriteAttributeString("name", folder.Name);
            writer.WriteAttributeString("path", folder.Path);

            foreach (var subfolder in folder.SubFolders)
            {
                WriteFolder(writer, subfolder, startupreport);
            }
            foreach (var report in folder.Reports)
            {
                WriteReport(writer, report, startupreport);
            }

            writer.WriteEndElement();
        }

        private void WriteReport(XmlWriter writer, F rep, string startupreport)
        {
            writer.WriteStartElement("file");
            writer.WriteAttributeString("name", rep.Name);
            writer.WriteAttributeString("desc", rep.Description);
            writer.WriteAttributeString("path", rep.Path);
            // The publish date uses a fixed custom pattern, not the user's culture patterns, so
            // clients can parse it.
            writer.WriteAttributeString("pubdate", rep.DatePublished.ToString("yyyy-MM-dd HH:mm:ss"));
            writer.WriteAttributeString("pubby", rep.PublishedBy);
            // The startup report is matched case-insensitively by lower-casing both paths, and
            // only the match gets isstartup="true".
            if (startupreport != null && rep.Path.ToLower() == startupreport.ToLower())
            {
                writer.WriteAttributeString("isstartup", "true");
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Locates the grid in the tab's workbook and, for each entry that MembersOnAxis returns
        /// for the axis, takes the member at Index. The reply array therefore has one element per
        /// entry. Part "Caption" returns captions, and any other value returns unique names.
        /// </summary>
        private void GetGridTuple()
        {
            var tabid = new Guid(Request.QueryString["TabID"]);
            var gridid = new Guid(Request.QueryString["GridID"]);
            TalmeVio.Data.ReportDefinition.Axes axis = TalmeVio.Data.ReportDefinition.Axis.AxisFromInt(Convert.ToInt32(Request.QueryString["Axis"]));
            int idx = Convert.ToInt32(Request.QueryString["Index"]);
            string responsePart = Request.QueryString["Part"];


            // Find the Workbook on the SERVER (still from Session - but thats ok).
            var book = OpenWorkbooks[tabid].Book;
            TalmeVio.Model.Grid grid = book.FindGrid(gridid);

            var members = grid.MembersOnAxis(axis);
            var toret = members.Select(hierMems => responsePart == "Caption" ? hierMems[idx].Caption : hierMems[idx].UniqueName);

            Response.Write("{");
            WriteJson("tuple", toret.ToArray());
            Response.Write("}");
        }

        private void FetchingToken()
        {
            string applies = Request.Form["tokenAppliesTo"];
            // The posted value is stored in Session, where other code can read it. A missing field
            // stores null.
            Session["TokenAppliesTo"] = applies;

            Response.Write("{");
            WriteJson("status", "ok");
            Response.Write("}");
        }

        private void SetUserConnectionMap()
        {
            try
            {
                // The request body is read as the raw input stream and parsed into a per-user
                // connection map, which is then kept in Session.
                ConnectionMapper map = new ConnectionController().CreateUserConnectionMap(HttpContext.Current.Request.InputStream);
                Session["ConnectionMapper"] = map;

                Response.Write("{");
                WriteJson("status", "ok");
                Response.Write("}");
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error in SetUserConnectionMap");
                // On failure the status is set to 500, and a JSON body still carries the exception
                // message for the client.
                Response.StatusCode = 500;
                Response.Write("{");
                WriteJson("status", "error");
                Response.Write(",");
                WriteJson("message", e.Message);
                Response.Write("}");
            }
        }

        private void ClearAuth()
        {
            // Only the 401 status is set. No body follows beyond what Page_Load has already
            // prepared.
            Response.StatusCode = 401;
        }

        private void DataEntryCheckSoftValidation()
        {
            var tabid = new Guid(Request.QueryString["tabid"]);
            var book = OpenWorkbooks[tabid].Book;
            var controller = new WorkbookDataEntryController(book);
            var messages = new List<string>();
            // IsWorkbookValid returns a nullable result and fills the message list. Only a null
            // result adds softValidationFailed with the messages, so both true and false produce
            // {}.
            var valid = controller.IsWorkbookValid(messages);
            Response.Write("{");
            if (!valid.HasValue)
            {
                WriteJson("softValidationFailed", true);
                Response.Write(",");
                WriteJson("messages", messages.ToArray());
            }
            Response.Write("}");
        }

        #region helpers
        private void WriteJson(string Property, bool Value)
        {
            // bool.ToString gives "True" or "False", so the value is lower-cased to match JSON's
            // true and false.
            Response.Write("\"" + Property + "\":" + Value.ToString(System.Globalization.CultureInfo.InvariantCulture).ToLower());
        }

        private void WriteJson(string Property, int Value)
        {
            // The invariant culture keeps the digits free of any culture-specific formatting.
            // Property names are written unescaped in every overload, so they must be plain
            // identifiers.
            Response.Write("\"" + Property + "\":" + Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void WriteJson(string Property, double Value)
        {
            // The invariant culture makes the decimal point always ".", for example 0.5 rather
            // than "0,5", which keeps the output valid JSON.
            Response.Write("\"" + Property + "\":" + Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void WriteJson(string Property, string Value)
        {
            // The value goes through EscapeString(true) before it is written after the property
            // name.
            Response.Write("\"" + Property + "\":" + Value.EscapeString(true));
        }

        /// <summary>
        /// Writes a JSON array using the same empty-then-comma separator pattern. An empty array
        /// gives "name": [], and each element is passed through EscapeString(true).
        /// </summary>
        private void WriteJson(string Property, string[] Values)
        {
            Response.Write("\"" + Property + "\": [");
            string seperator = "";
            foreach (string value in Values)
            {
                Response.Write(seperator + value.EscapeString(true));
                seperator = ",";
            }
            Response.Write("]");
        }
        #endregion
    }
}
