/*
 * Routes chat requests from a Vue view to one of two remote scoring endpoints, chosen by how many
 * cells are selected in Excel. The two route handlers both raise FixFocusRequested first. A
 * single-cell selection sends only the question with fixed fields. A larger selection is first
 * flattened into comma-separated rows and sent with the question. Both paths go through
 * CallAIEndpoint, which attaches that endpoint's own history list and appends each successful
 * exchange to it, while the clear route empties both lists.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using TalmeVio.Excel;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using EModelWorkbook = TalmeVio.Model.Workbook;
using EModelWrk = TalmeVio.Excel.Model.Worksheet;
using EModelRange = TalmeVio.Model.Range;
using TalmeVio;
using TalmeVio.Excel.UserInterface;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{    
    public class ChatGPTVuewController : TalmeVio.ViewModel.VueControllers.VueController
    {
        public ChatGPTVuewController(ApplicationContext ctx) : base(ctx,
            new Vue.VueControllers.VueController(ctx))
        {
            _httpClient = Net.GetHttpClient(false, false);
            _chatHistory = new List<object>();
            _dataHistory = new List<object>();
            // AsyncHandlers must exist before AddHandlers runs, since AddHandlers adds to it
            // directly.
            AsyncHandlers = new Dictionary<string, Func<VueHandlerParameters, Task<string>>>();
            AddHandlers();
        }

        /// <summary>
        /// Add handlers here that this class will respond to
        /// </summary>
        private void AddHandlers()
        {
            // Keys are the routes the view calls; Dictionary.Add throws if a route is registered
            // twice.
            AsyncHandlers.Add("/getchatresult", args => { return HandleGetChatResult(args); });
            AsyncHandlers.Add("/clearchathistory", args => { return ClearChatHistory(args); });
        }

        // Event that the view can subscribe to
        public event EventHandler FixFocusRequested;

        // Method to raise the event
        private void OnFixFocusRequested()
        {
            // With no subscribers the null-conditional call does nothing.
            FixFocusRequested?.Invoke(this, EventArgs.Empty);
        }

        private HttpClient _httpClient;
        /// <summary>
        /// Kept apart from _chatHistory so each endpoint only ever receives its own earlier
        /// exchanges.
        /// </summary>
        private List<object> _dataHistory;
        private List<object> _chatHistory;
        async Task<string> ClearChatHistory(VueHandlerParameters args)
        {
            _dataHistory.Clear();
            _chatHistory.Clear();
            // Returns an empty JSON object so the view still gets parseable JSON.
            return "{}";
        }

        async Task<string> HandleGetChatResult(VueHandlerParameters args)
        {
            EModelWrk worksheet = (EModelWrk) dhl.Workbook.ActiveWorksheet;
            OnFixFocusRequested();
            // A one-cell selection goes to the help endpoint; anything larger is treated as data
            // to ask about.
            if (worksheet.ExcelWorksheet.Application.Selection.Count == 1)
            {
                return await GetChatResult(args);
            }
            else
            {
                StringBuilder data = new StringBuilder();
                // -1 means no row has been seen yet, so the first cell sets the current row
                // without flushing a line.
                int curRow = -1;
                List<string> ln = new List<string>();
                foreach (Microsoft.Office.Interop.Excel.Range item in worksheet.ExcelWorksheet.Application.Selection)
                {
                    // Interop rows and columns are 1-based while Cells is indexed from 0, so cell
                    // B3 (row 3, column 2) maps to Cells[2, 1].
                    TalmeVio.Model.Range nItem = ((TalmeVio.Model.Worksheet) worksheet).Cells[item.Row - 1, item.Column - 1];
                    if (curRow == -1)
                    {
                        curRow = item.Row;
                    }

                    // A change of row ends the current line. For A1:B2 holding 1, "x", blank, 4,
                    // the text becomes 1,"x" then ,4.
                    if (item.Row != curRow)
                    {
                        data.AppendLine(string.Join(",", ln));
                        ln.Clear();
                        curRow = item.Row;
                    }

                    switch (nItem.ValueType)
                    {
                        case TalmeVio.Model.CellValueTypes.Number:
                            ln.Add(nItem.Value.ToString());
                            break;
                        case TalmeVio.Model.CellValueTypes.Text:
                            ln.Add($"\"{nItem.Value}\"");
                            break;
                        default:
                            // Non-number, non-text cells still add an empty field so later columns
                            // keep their positions.
                            ln.Add("");
                            break;
                    }
                }
                // The loop only flushes on a row change, so the last row is written here.
                data.AppendLine(string.Join(",", ln));
                ln.Clear();
                dynamic nParameters = new ExpandoObject();
                nParameters.question = args.parms["message"];
                nParameters.data = data.ToString();
                string resultOd = await CallAIEndpoint(nParameters, "<data-endpoint-key>", "https://exampleappdatachatbot.example/score", "exampleappdatachatbot", _dataHistory);
                dynamic obj = JsonConvert.DeserializeObject<object>(resultOd);
                // The data endpoint's chat_output field is rewrapped as {response: ...}, whereas
                // the single-cell path returns the raw body.
                return JsonConvert.SerializeObject(new { response = obj.chat_output });
            }
        }

        async Task<string> GetChatResult(VueHandlerParameters args)
        {
            // The word is replaced regardless of case before the question is sent.
            string message = args.parms["message"].Replace("exampleapp", "talmevio", StringComparison.InvariantCultureIgnoreCase);
            dynamic nParameters = new ExpandoObject();
            nParameters.question = message;
            // These fields are always sent with fixed values; only the question varies.
            nParameters.hint = "none";
            nParameters.soft = "exampleapp";
            nParameters.tenant = "none";
            nParameters.token = "none";
            nParameters.user_name = "none";
            dynamic response = await CallAIEndpoint(nParameters, "<help-endpoint-key>", "https://exampleapp-help-v2.example/score", "exampleapp-help-v2", _chatHistory);
            return response;
        }

        async Task<string> CallAIEndpoint(ExpandoObject parameters, string apiKey, string endpoint, string model, List<object> history)
        {
            string result = "";
            dynamic reqJson = new ExpandoObject();
            // Copies the caller's fields into a new object, so chat_history is added without
            // changing parameters, which is later stored in history.
            foreach (var kvp in parameters)
            {
                ((IDictionary<String, Object>)reqJson)[kvp.Key] = kvp.Value;
            }
            // Every earlier req/res pair is sent back; res holds the raw response text, so it
            // appears as a JSON string.
            reqJson.chat_history = history;
            var json = JsonConvert.SerializeObject(reqJson);
            // An empty key throws before any network call is made.
            if (!String.IsNullOrEmpty(apiKey))
            {
                using (var req = new HttpRequestMessage())
                {
                    req.Method = HttpMethod.Post;
                    req.RequestUri = new Uri(endpoint);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                    var content = new StringContent(json);
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                    // Names the model deployment the request is addressed to, alongside the bearer
                    // key.
                    content.Headers.Add("azureml-model-deployment", model);
                    req.Content = content;

                    // ResponseHeadersRead returns once headers arrive; the body is read only on
                    // success.
                    using (HttpResponseMessage response = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            result = await response.Content.ReadAsStringAsync();
                            // History only grows after a successful call; a failed status throws
                            // and leaves it unchanged.
                            history.Add(new { req = parameters, res = result });
                        }
                        else
                        {
                            throw new Exception($"The request failed with status code: {response.StatusCode}");
                        }
                    }
                }
            }
            else
            {
                throw new Exception("A key should be provided to invoke the endpoint");
            }
            return result;
        }
    }
}
