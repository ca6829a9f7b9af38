/*
 * Maps request paths to handlers that read and update a CubePickerViewModel and return JSON text,
 * with GetDbCubes as the one async handler. Connection details are turned into JSON by the
 * ConnectionVueController passed in. The handlers share the view model's state. GetDbCubes stores
 * the chosen server connection. SetSelectedCube stores a cube name. Measures, dimensions and view
 * layout are then read through a copy of that connection carrying that cube name. PickCube ends
 * the flow by setting the cube and calling AcceptEdit.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.ViewModel.Connections;
using TalmeVio.ViewModel.Interfaces;
using Newtonsoft.Json;

namespace TalmeVio.ViewModel.VueControllers
{
    public class CubePickerVueController : VueController
    {
        private ConnectionVueController _connCtrl;
        private bool _canPickViews;
        /// <summary>
        /// Fields are set before CreateHandlers runs, so every handler sees the connection
        /// controller and the view-picking flag.
        /// </summary>
        public CubePickerVueController(ApplicationContext ctx, CubePickerViewModel vm, IVueController ctrl, ConnectionVueController connCtrl, bool canPickViews) : base(ctx, ctrl)
        {
            ViewModel = vm;
            _connCtrl = connCtrl;
            _canPickViews = canPickViews;

            CreateHandlers();
        }

        public CubePickerViewModel ViewModel { get; private set; }

        void CreateHandlers()
        {
            // Existing dictionaries are kept and only created when null. Dictionary.Add throws if
            // a path is already registered.
            if (Handlers == null)
                Handlers = new Dictionary<string, Func<VueHandlerParameters, string>>();
            if (AsyncHandlers == null)
                AsyncHandlers = new Dictionary<String, Func<VueHandlerParameters, Task<string>>>();

            Handlers.Add("/getsettings", GetSettings);
            Handlers.Add("/setinworkbookonly", SetInWorkbookOnly);
            Handlers.Add("/getdatabaseconnections", GetDatabaseConnections);
            Handlers.Add("/getactiveconnections", GetActiveConnections);
            Handlers.Add("/setselectedcube", SetSelectedCube);
            Handlers.Add("/getmeasuresforselectedcube", GetMeasuresForSelectedCube);
            Handlers.Add("/getdimensionsforselectedcube", GetDimensionsForSelectedCube);
            Handlers.Add("/pickcube", PickCube);
            Handlers.Add("/getstrings", GetStrings);
            Handlers.Add("/getviewlayout", GetViewLayout);
            Handlers.Add("/setselectedview", SetSelectedView);

            AsyncHandlers.Add("/getdbcubes", GetDbCubes);
        }

        private string GetSettings(VueHandlerParameters parameters)
        {
            // The selected server connection must be non-null here. The cube part uses
            // null-conditionals, so a missing connection or cube serializes as null.
            return JsonConvert.SerializeObject(new {
                inWorkbookOnly = ViewModel.Context.Settings.CubePickerShowInWorkbookOnly,
                selectedConnId = ViewModel.SelectedServerDbConnection.Value.Id,
                selectedCube = ViewModel.SelectedConnection?.Cube?.Value,
            });
        }
        private string SetInWorkbookOnly(VueHandlerParameters parameters)
        {
            ViewModel.Context.Settings.CubePickerShowInWorkbookOnly = Convert.ToBoolean(parameters.parms["inWbOnly"]);
            return JsonConvert.SerializeObject("ok");
        }
        private string GetDatabaseConnections(VueHandlerParameters parameters)
        {
            // Each list item is copied into a new Connection, and only the copy has its cube
            // blanked and its XL3_CUBE_CAPTION property removed before conversion to JSON.
            return JsonConvert.SerializeObject(
                ViewModel.ServerDbConnections.Select(conn =>
                {
                    Connection c = new Connection();
                    c.CopyFrom(conn.Value);
                    c.Cube = new StringVariable();
                    c.Properties.Remove("XL3_CUBE_CAPTION");
                    return c;
                }).Select(conn => _connCtrl.GetConnectionInfoJson(conn)));
        }
        private string GetActiveConnections(VueHandlerParameters parameters)
        {
            return JsonConvert.SerializeObject(
                ViewModel.ActiveConnections.Select(conn => _connCtrl.GetConnectionInfoJson(conn.Value)));
        }
        private string GetStrings(VueHandlerParameters parameters)
        {
            // int.Parse throws on a non-numeric index, and the list indexer throws when the index
            // is out of range.
            int idx = int.Parse(parameters.parms["index"]);

            ListItemViewModel<Connection> newConn = ViewModel.ServerDbConnections[idx];
            var ct = new ConnectionTypeViewModel(dhl, newConn.Value.Type, newConn.Value.ResolverType);
            return JsonConvert.SerializeObject(new {
                ServerCaption = ct.ServerCaption,
                DatabaseCaption = ct.DatabasesCaption,
                CubeCaption = ct.CubesCaption,
                MeasureCaption = ct.MeasuresCaption,
                ResultCaption = ConnectionType.Dorrilia.Equals(ct.Type) ? "SelectModuleOrView" : "SelectCube",
            });
        }
        private async Task<string> GetDbCubes(VueHandlerParameters parameters)
        {
            int idx = int.Parse(parameters.parms["index"]);

            ListItemViewModel<Connection> newConn = ViewModel.ServerDbConnections[idx];
            // The selection is awaited before the engine calls so the view model holds the new
            // connection while cubes and metadata are loaded for it.
            await ViewModel.SetSelectedServerDbConnection(newConn);

            dhl.DataEngine.GetCubes(newConn.Value);

            var props = dhl.DataEngine.GetCatalogCubeMetadataProps(newConn.Value);
            // A missing key leaves the out value null, which IsNullOrEmpty treats the same as an
            // empty string, giving a null array below.
            props.TryGetValue("XL3_MODEL_FUNC_AREAS", out var funcAreaString);
            props.TryGetValue("XL3_MODEL_DIM_USE", out var dimUseString);
            props.TryGetValue("XL3_MODEL_MEAS_USE", out var measUseString);
            var funcAreas = funcAreaString.IsNullOrEmpty() ? null : JsonConvert.DeserializeObject<string[][]>(funcAreaString);
            var dimUse = dimUseString.IsNullOrEmpty() ? null : JsonConvert.DeserializeObject<string[][]>(dimUseString);
            var measUse = measUseString.IsNullOrEmpty() ? null : JsonConvert.DeserializeObject<string[][]>(measUseString);

            return JsonConvert.SerializeObject(
                new {
                    cubes = ViewModel.CubeConnection.Cubes.Select(cube =>
                    {
                        Connection c = new Connection();
                        c.CopyFrom(newConn.Value);
                        c.Cube = new StringVariable(cube.Name);
                        if (!_canPickViews)
                            return _connCtrl.GetCubeInfoJson(cube);
                        return _connCtrl.GetCubeInfoWithViewsJson(cube, c);
                    }), 
                    funcAreas = funcAreas,
                    dimUse = dimUse, 
                    measUse = measUse
                });
        }
        /// <summary>
        /// Returns a fresh copy of the selected server connection with the cube set to the selected
        /// cube name, so the engine is queried for that cube.
        /// </summary>
        private Connection GetSelectedConnection()
        {
            var result = new Connection();
            result.CopyFrom(ViewModel.SelectedServerDbConnection.Value);
            result.Cube = new StringVariable(ViewModel.SelectedCubeName);
            return result;
        }
        /// <summary>
        /// Copies a connection, points it at the given cube, and stores the cube's caption under
        /// XL3_CUBE_CAPTION.
        /// </summary>
        private static Connection GetConnection(Connection originalConnection, ConnectionCubeViewModel item)
        {
            var conn = new Connection();
            conn.CopyFrom(originalConnection);
            conn.Cube = new StringVariable(item.Name);
            conn.Properties["XL3_CUBE_CAPTION"] = item.Caption;
            return conn;
        }
        private string GetMeasuresForSelectedCube(VueHandlerParameters parameters)
        {
            var conn = GetSelectedConnection();
            return JsonConvert.SerializeObject(
                dhl.DataEngine.GetMeasures(conn).Select(m => m["MEASURE_CAPTION"]));
        }
        private string GetDimensionsForSelectedCube(VueHandlerParameters parameters)
        {
            var conn = GetSelectedConnection();
            return JsonConvert.SerializeObject(
                dhl.DataEngine.GetDimensions(conn).Select(m => m["DIMENSION_CAPTION"]));
        }
        private string GetViewLayout(VueHandlerParameters parameters)
        {
            var conn = GetSelectedConnection();

            // The request must carry both "name" and "linkToView", because SetSelectedView stores
            // them before the report is built from SelectedView.Name.
            SetSelectedView(parameters);
            Report report = dhl.DataEngine.BuildReport(conn, ViewModel.SelectedView.Name, false, false);
            // Each axis is reduced to its dimension captions, so the result has rows, cols and
            // filters arrays, with filters taken from the unused axis.
            dynamic result = new {
                rows = report.Axes[Axes.Rows].Dimensions.Select(d => d.Caption),
                cols = report.Axes[Axes.Columns].Dimensions.Select(d => d.Caption),
                filters = report.Axes[Axes.Unused].Dimensions.Select(d => d.Caption),
            };
            return JsonConvert.SerializeObject(result);
        }
        private string SetSelectedView(VueHandlerParameters parameters)
        {
            var name = parameters.parms["name"];
            // Convert.ToBoolean accepts "true" or "false" in any letter case and throws on other
            // text.
            var linkToView = Convert.ToBoolean(parameters.parms["linkToView"]);
            ViewModel.SelectedView = new CubePickerViewResult {
                Name = name,
                LinkToView = linkToView,
            };
            return JsonConvert.SerializeObject(null);
        }
        private string SetSelectedCube(VueHandlerParameters parameters)
        {
            // Only the name is stored here. Measure, dimension and layout requests use it later
            // through GetSelectedConnection.
            ViewModel.SelectedCubeName = parameters.parms["name"];
            return JsonConvert.SerializeObject(null);
        }
        private string PickCube(VueHandlerParameters parameters)
        {
            SetSelectedCube(parameters);
            // The cube name is stored before AcceptEdit so the edit is accepted with the picked
            // cube.
            ViewModel.AcceptEdit();
            return JsonConvert.SerializeObject(null);
        }
    }
}
