/*
 * Drives a form that adds a new member under a chosen parent in a hierarchy of a Dorrilia
 * connection, answering named requests with JSON strings. The constructor builds connection and
 * hierarchy child controllers and selects the first Dorrilia connection. The client then sets a
 * connection and a hierarchy, which fills the shared level list. Next it asks for the creation
 * parameters of a parent, sends the new member, and closes the form. The parameter and create
 * requests run on the thread pool and read the connection and level list set by earlier calls, so
 * the hierarchy must be set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.Data.PivotDefinition;
using Member = TalmeVio.Data.PivotDefinition.Member;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class DorriliaAddListItemVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        private HierarchyPickerVueController _hierPicker;
        private HierarchyVueController _hierarchyCtrl;
        private ConnectionVueController _connCtrl;
        private Connection _conn;
        /// <summary>
        /// Levels of the current hierarchy, each a row keyed by schema column; filled by
        /// SetHierarchy and indexed by level number in GetCreateMemberParameters.
        /// </summary>
        private List<Dictionary<string, string>> _levels;

        private CreateMemberParameters _params;

        public DorriliaAddListItemVueController(ApplicationContext ctx) : base(ctx, new VueController(ctx))
        {
            // Only Dorrilia connections are offered for picking; the relational list is left empty.
            var list = new ConnectionCollection();
            foreach (var c in ctx.Workbook.Connections.Where(c => c.Type == TalmeVio.Data.ConnectionType.Dorrilia))
            {
                list.Add(c);
            }

            _connCtrl = new ConnectionVueController(ctx);
            _connCtrl.ConnectionCollection.SetConnections(list, new RelationalConnectionCollection());
            _hierarchyCtrl = new HierarchyVueController(ctx, null, _connCtrl);
            _hierPicker = new HierarchyPickerVueController(ctx, _ctrl, null);

            Controllers.AddRange(new TalmeVio.ViewModel.VueControllers.VueController[]
            {
                _connCtrl,
                _hierarchyCtrl,
                _hierPicker
            });

            // Assigning through the property also passes the connection to both hierarchy
            // controllers. With no Dorrilia connection in the workbook it assigns null.
            Connection = dhl.Workbook.Connections.FirstOrDefault(c => c.Type == TalmeVio.Data.ConnectionType.Dorrilia);

            Handlers.Add("/setconnection", (args) => SetConnection(args.parms));
            Handlers.Add("/sethierarchy", (args) => SetHierarchy(args.parms));
            Handlers.Add("/closeform", (args) => Close(args.parms));
            AsyncHandlers.Add("/getcreatememberparameters", (args) => GetCreateMemberParametersAsync(args.parms));
            AsyncHandlers.Add("/createmember", (args) => CreateMemberAsync(args.parms, args.incomingJson));
        }

        
        public Connection Connection
        {
            get { return _conn; }
            // Every assignment, including null, goes on to both hierarchy controllers so they stay
            // on the same connection as this form.
            set
            {
                _conn = value;
                _hierarchyCtrl.SetConnection(_conn);
                _hierPicker.SetConnection(_conn);
            }
        }

        public HierarchyViewModel Hierarchy
        {
            get { return _hierarchyCtrl.Hierarchy; }
            set { _hierarchyCtrl.SetHierarchy(value); }
        }


        /// <summary>
        /// A missing "connId" key and an id that matches no workbook connection both end in the
        /// same exception; a non-numeric id makes int.Parse throw first.
        /// </summary>
        private string SetConnection(Dictionary<string, string> query)
        {
            if (query.ContainsKey("connId"))
            {
                var id = int.Parse(query["connId"]);
                var conn = dhl.Workbook.Connections.FirstOrDefault(c => c.Id == id);
                if (conn != null)
                {
                    Connection = conn;
                    return JsonConvert.SerializeObject("Connection set to " + id);
                }
            }

            throw new Exception("Could not find connection");
        }

        private string SetHierarchy(Dictionary<string, string> query)
        {
            if (query.ContainsKey("hierarchy"))
            {
                var uid = query["hierarchy"];
                var hier = new HierarchyViewModel();
                hier.Connection = _conn;
                hier.Hierarchy = dhl.DataEngine.InitDimension(_conn, uid);
                Hierarchy = hier;

                // Replaces the level list for the new hierarchy, so later parameter requests use
                // this hierarchy's levels.
                _levels = dhl.DataEngine.GetHierLevelsOrdered(_conn, Hierarchy.Hierarchy.UniqueName);

                // Returns the next-to-last level, e.g. index 2 of four levels. With fewer than two
                // levels the index is out of range and the exception propagates.
                return JsonConvert.SerializeObject(_levels[_levels.Count - 2]["LEVEL_UNIQUE_NAME"]);
            }

            throw new Exception("Hierarchy not found");
        }

        private async Task<string> GetCreateMemberParametersAsync(Dictionary<string, string> query)
        {
            // Task.Run keeps the data engine calls off the caller's thread, and
            // ConfigureAwait(false) lets the result resume on any thread.
            return await Task.Run(() => GetCreateMemberParameters(query)).ConfigureAwait(false);
        }

        private string GetCreateMemberParameters(Dictionary<string, string> query)
        {
            var memberU = query["parent"];

            // The new member goes one level below its parent, so a parent whose LEVEL_NUMBER is
            // "1" gives 2 and selects _levels[2]. This relies on SetHierarchy having filled
            // _levels with list positions matching level numbers. A parent on the last level gives
            // an index past the end.
            var level = int.Parse(dhl.DataEngine.GetMemberProp(_conn, memberU, "LEVEL_NUMBER")) + 1;
            var levelU = _levels[level]["LEVEL_UNIQUE_NAME"];

            var centralParams = dhl.DataEngine.GetCreateMemberParameters(_conn, levelU);
            var attrs = centralParams.Attributes.Select(a => new
            {
                name = a.Name,
                caption = a.Caption,
                optional = a.Optional,
                type = a.Type.ToString(),
                hierarchyUniqueName = a.HierarchyUniqueName,
                levelUniqueName = a.LevelUniqueName,
                connection = a.Connection == null ? null : (object)_connCtrl.GetConnectionInfoJson(a.Connection, null)
            });

            var output = new
            {
                hasCaption = centralParams.HasCaption,
                attributes = attrs
            };

            return JsonConvert.SerializeObject(output);
        }

        private async Task<string> CreateMemberAsync(Dictionary<string, string> query, string json)
        {
            return await Task.Run(() => CreateMember(query, json)).ConfigureAwait(false);
        }

        private string CreateMember(Dictionary<string, string> query, string json)
        {
            var wb = dhl.Workbook;

            var parent = query["parent"];

            var newCaption = query["caption"];

            var member = new Member();
            member.Caption = newCaption;
            member.Attributes = new Dictionary<string, object>();

            // The body is read as a JSON object whose properties are the attribute values.
            dynamic dyn = JsonConvert.DeserializeObject(json);
            foreach (var item in dyn)
            {
                // Object values with a uniqueName, such as {"uniqueName":"[Color].[Red]"}, keep
                // only that string. Other non-null values are stored as parsed, and nulls add no
                // attribute.
                if (HasProperty(item.value, "uniqueName"))
                {
                    member.Attributes[(string)item.name] = (string)item.value.uniqueName;
                }
                else if (item.value != null)
                {
                    member.Attributes[(string)item.name] = item.value;
                }
            }

            // The member is created under the parent unique name taken from the query, not from
            // the JSON body.
            dhl.DataEngine.CreateMember(_conn, member, parent, null);

            return JsonConvert.SerializeObject(String.Format("Created member '{0}'", newCaption));
        }



        public event EventHandler<TalmeVio.EventArgs<bool>> CloseForm;

        private string Close(Dictionary<string, string> query)
        {
            // Only "true" or "false" (any letter case) parse; any other text throws before the
            // event is raised.
            var ok = bool.Parse(query["result"]);

            // The null-conditional call lets the form close without error when nothing subscribes
            // to CloseForm.
            CloseForm?.Invoke(this, new TalmeVio.EventArgs<bool>(ok));

            return JsonConvert.SerializeObject("ok");
        }

    }
}
