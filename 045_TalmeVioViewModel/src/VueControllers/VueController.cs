/*
 * Routes named requests from a web front end to handler functions and returns each result as a
 * JSON string. A controller looks in its own synchronous handlers, then its asynchronous ones, and
 * then asks its child controllers in list order, taking the first non-empty answer. Dialog names
 * are resolved the same way through a separate dialog table. The built-in handlers read and write
 * user settings, cancel the running query and report the current culture, and static helpers shape
 * range variables into anonymous objects for serialization.
 */
using System.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using TalmeVio.Model;
using TalmeVio.ViewModel.Interfaces;

namespace TalmeVio.ViewModel.VueControllers
{
    public abstract partial class VueController
    {
        /// <summary>
        /// Holds the same context as Context; the handlers below reach settings, the logger and the
        /// data engine through it.
        /// </summary>
        protected ApplicationContext dhl;
        protected IVueController _ctrl;

        public ApplicationContext Context { get; private set; }

        public VueController(ApplicationContext ctx, IVueController ctrl)
        {
            // Both fields point at one context, so reading through either gives the same settings
            // and logger.
            Context=dhl=ctx;
            _ctrl = ctrl;
            // Child controllers start empty; any added later are searched in list order once this
            // controller's own tables have no match.
            Controllers=new List<VueController>();
            // Keys are matched exactly and case-sensitively by the default Dictionary comparer, so
            // "/GetCulture" finds no handler here.
            Handlers=new Dictionary<string, Func<VueHandlerParameters, string>>()
            {
                { "/getusersettings", args => GetUserSettings(args.parms) },
                { "/setusersettings", args => SetUserSettings(args.parms) },
                { "/getsetting",  args => GetSetting(args.parms) },
                { "/setsetting",  args => SetSetting(args.parms) },
                { "/checkrange",  args => CheckRange(args.parms, args.incomingJson) },
                { "/getfonts",  args => GetFonts() },
                { "/cancelquery", args => CancelQuery() },
                { "/showhelppage", args => ShowHelp(args.parms) },
                { "/getculture", args => GetCulture() }
            };
            // Left empty so derived controllers can add their own async routes; these are only
            // tried when no synchronous handler has the key.
            AsyncHandlers=new Dictionary<string, Func<VueHandlerParameters, Task<string>>>();
            Dialogs=new Dictionary<string, Func<VueHandlerParameters, string>>();
        }

        public Dictionary<string, Func<VueHandlerParameters, string>> Handlers { get; protected set; }
        public Dictionary<string, Func<VueHandlerParameters, Task<string>>> AsyncHandlers { get; protected set; }
        public Dictionary<string, Func<VueHandlerParameters, string>> Dialogs { get; protected set; }

        public List<VueController> Controllers { get; private set; }

        /// <summary>
        /// Hook for derived controllers, called after the request is logged and just before a
        /// matched handler runs. It is not called at this level when the request is passed to a
        /// child.
        /// </summary>
        protected virtual void OnBeforeHandler(string request, VueHandlerParameters args)
        {
        }


        public async Task<string> HandleRequest(string request, Dictionary<string, string> parms, string incomingJson)
        {
            string result=await HandleRequestCore(request, parms, incomingJson);
            // Only the outermost call reports an empty result as unhandled, because children are
            // reached through HandleRequestCore rather than this method.
            if (result=="") dhl.Logger.Error("HandleRequest {request} not handled, returned with result {result}", request, result);
            return result;
        }

        /// <summary>
        /// Returns "" when neither this controller nor any child claims the request.
        /// </summary>
        private async Task<string> HandleRequestCore(string request, Dictionary<string, string> parms, string incomingJson)
        {
            try
            {
                string result = "";
                VueHandlerParameters args = new VueHandlerParameters() { parms = parms, incomingJson = incomingJson };
                if (Handlers != null && Handlers.TryGetValue(request, out Func<VueHandlerParameters, string> handler))
                {
                    LogRequest(request, parms, incomingJson);
                    OnBeforeHandler(request, args);
                    result=handler(args);
                }
                else if (AsyncHandlers != null && AsyncHandlers.TryGetValue(request, out Func<VueHandlerParameters, Task<string>> asyncHandler))
                {
                    LogRequest(request, parms, incomingJson);
                    OnBeforeHandler(request, args);
                    result = await asyncHandler(args);
                }
                else
                {
                    foreach (VueController ctrl in Controllers)
                    {
                        if (ctrl == null) continue;
                        result=await ctrl.HandleRequestCore(request, parms, incomingJson);
                        // The first child returning a non-empty string wins; later children are
                        // not asked. An empty result makes the loop move on to the next child.
                        if (!string.IsNullOrEmpty(result)) break;
                    }
                }
                dhl.Logger.Verbose("HandleRequest {request} returned with result {result}", request, result);
                return result;
            }
            catch (Exception ex)
            {
                // An exception thrown in a child is logged at that child and again at every parent
                // level as it is rethrown upward.
                dhl.Logger.Error(ex, "Error in HandleRequest");
                throw;
            }
        }

        private void LogRequest(string request, Dictionary<string, string> parms, string incomingJson)
        {
            dhl.Logger.Verbose("HandleRequest {request} with parms = {parms} and incomingJson = {incomingJson}",
                                request,
                                parms==null?"null":string.Join(",", parms),
                                incomingJson);
        }

        /// <summary>
        /// Unlike requests, dialogs are searched with no logging, no hook and no exception
        /// handling.
        /// </summary>
        public string ShowDialog(string dialog, Dictionary<string, string> parms, string incomingJson)
        {
            VueHandlerParameters args = new VueHandlerParameters() { parms = parms, incomingJson = incomingJson };
            string s = "";
            if (Dialogs != null && Dialogs.ContainsKey(dialog))
            {
                s=Dialogs[dialog](args);
            }
            else
            {
                foreach (VueController vc in Controllers)
                {
                    s = vc.ShowDialog(dialog, parms, incomingJson);
                    if (!string.IsNullOrEmpty(s)) break;
                }
            }
            return s;
        }



        private string GetCulture()
        {
            // Returns the culture name as a quoted JSON string, for example "\"en-US\"".
            return JsonConvert.SerializeObject(CultureInfo.CurrentCulture.ToString());
        }

        protected string CancelQuery()
        {
            dhl.DataEngine.Cancel();
            return JsonConvert.SerializeObject("ok");
        }

        protected virtual string GetSetting(Dictionary<string, string> query)
        {
            object ret;
            // The indexer throws KeyNotFoundException when the query has no "setting" entry.
            switch (query["setting"])
            {
                case nameof(IUserSettings.TaskPaneAutoApply): ret = dhl.Settings.TaskPaneAutoApply; break;
                case nameof(PrimaryColourH): ret = PrimaryColourH; break;
                case nameof(PrimaryColourS): ret = PrimaryColourS; break;
                case nameof(PrimaryColourL): ret = PrimaryColourL; break;
                case nameof(IUserSettings.MemberTreeDropdownWidth): ret = dhl.Settings.MemberTreeDropdownWidth; break;
                case nameof(IUserSettings.ShowHierarchyAfterMove): ret = dhl.Settings.ShowHierarchyAfterMove; break;
                // An unknown setting name is answered with JSON false rather than an error.
                default: ret = false; break;
            }
            return JsonConvert.SerializeObject(ret);
        }

        protected virtual string SetSetting(Dictionary<string, string> query)
        {
            // Only these two settings can be written; any other name is ignored, yet the caller
            // still receives "ok".
            switch (query["setting"])
            {
                // bool.Parse accepts "true" or "false" in any casing and throws on anything else.
                case nameof(IUserSettings.TaskPaneAutoApply): dhl.Settings.TaskPaneAutoApply = bool.Parse(query["value"]); break;
                // short.Parse throws on values outside -32768 to 32767, so "40000" fails with an
                // OverflowException.
                case nameof(IUserSettings.MemberTreeDropdownWidth): dhl.Settings.MemberTreeDropdownWidth = short.Parse(query["value"]); break;
            }
            return JsonConvert.SerializeObject("ok");
        }


        /// <summary>
        /// Gets the Settings user wants on application startup
        /// </summary>
        private string GetUserSettings(Dictionary<string, string> query)
        {
            // Serializes as {"ShowLevelsInMemberTree":true} or false.
            var retval = new {
                ShowLevelsInMemberTree = dhl.Settings.ShowLevelsInMemberTree
            };
            return JsonConvert.SerializeObject(retval);
        }

        /// <summary>
        /// Sets the Settings user wants on application startup
        /// </summary>
        private string SetUserSettings(Dictionary<string, string> query)
        {
            // A missing key throws, while an empty value leaves the setting unchanged.
            if (!String.IsNullOrEmpty(query["ShowLevelsInMemberTree"]))
            {
                // Any value other than "true", ignoring case, turns the option off; "yes" gives
                // false.
                dhl.Settings.ShowLevelsInMemberTree = String.Equals(query["ShowLevelsInMemberTree"], "true", StringComparison.OrdinalIgnoreCase);
            }
            return JsonConvert.SerializeObject(new { result = "ok" });
        }

        public static object GetRangeVariableJson(IVariable val, bool showRangeName = true, bool isNumeric = false)
        {
            // A null val returns null. A non-range variable returns a null address and sheet with
            // its boxed value. A range returns its address or name with a null Value. isNumeric is
            // taken as given: a number variable's boxed value is already sent as a number.
            RangeVariable range = val as RangeVariable;
            if (val == null) return null;
            // With showRangeName true a named range sends its name and falls back to the address;
            // with false the address is always sent.
            string name = showRangeName ? (range?.RangeName ?? range?.Address) : range?.Address;
            return new { Range = new { Address = name, WorksheetName = range?.WorksheetName }, Value = range == null ? val.BoxedValue : null };
        }
        protected object GetRangeVariableJson(RangeViewModel range)
        {
            // String variables send StringValue and all others send Value.
            return GetRangeVariableJson(range, range.IsStringVariable);
        }

        protected object GetRangeVariableJson(RangeViewModel range, bool getStringValue)
        {
           // A null Range yields null Address and WorksheetName but still sends the value.
           return new { Range = new { Address = range.Range?.GetAddress(), WorksheetName = range.Range?.Worksheet.Name }, Value = (getStringValue ? range.StringValue : range.Value) };
        }

        protected object GetRangeVariableJsonForFormula(RangeViewModel range)
        {
            // Same shape as the overload above, with the address taken from GetAddressForFormula
            // so it can be placed into a formula.
            return new { Range = new { Address = range.Range?.GetAddressForFormula(true, true, true), WorksheetName = range.Range?.Worksheet.Name }, Value = (range.IsStringVariable ? range.StringValue : range.Value) };
        }
       
    }
}
