/*
 * Serves requests from a Vue front end that list, add, edit and delete the workbook's cell
 * parameters, and that clear parameter values. The constructor maps each route path in Handlers to
 * a method and adds a connection controller and a hierarchy picker as child controllers. Saving
 * and updating both first copy the request JSON into the shared cellParameterVModel through
 * SetDefinition, then pass its fields to a WorkbookController. The view model therefore keeps
 * whatever the previous request put in it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ViewModels.Options;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.ViewModel.VueControllers.SetFunctions;
using static TalmeVio.ViewModel.VueControllers.VueController;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
  public class CellParameterVueController : TalmeVio.ViewModel.VueControllers.VueController
  {
    private SetFunctionVueController _setFunctionCtrl;
    public InsertFormulaViewModel ViewModel;
    private HierarchyPickerVueController _hierPicker;
    private ConnectionVueController _connCtrl;
    private Connection _conn;
    /// <summary>
    /// The setter also passes the connection to the hierarchy picker, so _hierPicker must exist
    /// before the first assignment.
    /// </summary>
    public Connection Connection
    {
      get { return _conn; }
      set
      {
        _conn = value;
        _hierPicker.SetConnection(_conn);
      }
    }
    private List<Dictionary<string, string>> _levels;
    private WorkbookController _wbCtrl;
    public CellParameterViewModel cellParameterVModel { get; set; }

    public CellParameterVueController(ApplicationContext ctx, TalmeVio.ViewModel.Interfaces.IVueController ctrl
      , HierarchyVueController hierCtrl, HierarchyPickerVueController hierPickerCtrl
      , ConnectionCollection connections
      , CellParameterViewModel cellParameterViewModel
      ) : base(ctx, ctrl)
    {
      _connCtrl = new ConnectionVueController(ctx);
      _connCtrl.ConnectionCollection.SetConnections(connections, new RelationalConnectionCollection());

      // The picker starts with no connection and gets the workbook's first connection from the
      // setter two statements later. If the workbook has no connections, it stays null.
      _hierPicker = new HierarchyPickerVueController(ctx, _ctrl, (Connection)null);
      Controllers.AddRange(new TalmeVio.ViewModel.VueControllers.VueController[] {
        _connCtrl, _hierPicker
      });
      Connection = dhl.Workbook.Connections.FirstOrDefault();
      cellParameterVModel = cellParameterViewModel;

      Handlers.Add("/setconnection", args => SetConnection(args.parms));
      Handlers.Add("/getcellparameters", args => GetCellParameters());
      Handlers.Add("/savenewparameter", args => SaveNewParameter(args.incomingJson));
      // These two routes get the full handler arguments because updating reads a query value as
      // well as the body.
      Handlers.Add("/updateparameter", UpdateParameter);
      Handlers.Add("/deleteparameters", DeleteParameters);
      Handlers.Add("/clearvalues", args => ClearValues());
      _wbCtrl = new WorkbookController(dhl.Workbook);
    }

    /// <summary>
    /// Returns a JSON array with one object for each CellParameter. Other parameter types are
    /// skipped.
    /// </summary>
    private string GetCellParameters()
    {
      Workbook workbook = dhl.Workbook;
      var pList = new List<object>();
      foreach (var p in workbook.Parameters)
      {
        if (p is CellParameter)
        {
          var cellParam = (CellParameter)p;
          pList.Add(new
          {
            name = cellParam.Name,
            range = cellParam.Range.IsValid ? GetRangeVariableJson(new StringRangeVariable(cellParam.Range), false) : null,
            isnamedrange = (workbook.Names[cellParam.Name] != null),
            hierarchyuniquename = cellParam.HierarchyUniqueName,
            connectionid = cellParam.ConnectionId > 0 ? new int?(cellParam.ConnectionId) : null
          });
        }
      }
      return JsonConvert.SerializeObject(pList);
    }

    private string SaveNewParameter(string json)
    {
      SetDefinition(json);
      //Now add a parameter
      _wbCtrl.AddCellParameter(
      cellParameterVModel.Range,
      cellParameterVModel.Name,
      cellParameterVModel.IsNamedRange,
      cellParameterVModel.HierarchyUniqueName,
      cellParameterVModel.ConnectionId);

      return JsonConvert.SerializeObject($"Add new parameter {cellParameterVModel.Name}");
    }

    /// <summary>
    /// Fills the shared view model from the posted JSON. The Range is replaced only when
    /// payload.range exists and has a "range" property. Otherwise the Range set by an earlier
    /// request stays in place.
    /// </summary>
    private void SetDefinition(string json)
    {
      dynamic payload = JsonConvert.DeserializeObject(json);
      cellParameterVModel.Name = payload.name;
      if (payload.range != null && HasProperty(payload.range, "range"))
      {
        string sheetName = (string)payload.range.range.worksheet;
        string address = (string)payload.range.range.address;
        cellParameterVModel.Range = GetRange(null, sheetName, address);
      }
      cellParameterVModel.IsNamedRange = payload.isnamedrange;
      cellParameterVModel.HierarchyUniqueName = payload.hierarchyuniquename;
      cellParameterVModel.ConnectionId = Convert.ToInt32(payload.connectionid.Value);
    }

    /// <summary>
    /// Looks up the connection by the connId query value. A missing key or an id that matches no
    /// connection ends in the exception below. A non-numeric value makes int.Parse throw.
    /// </summary>
    private string SetConnection(Dictionary<string, string> query)
    {
      if (query.ContainsKey("connId"))
      {
        int connId = int.Parse(query["connId"]);
        Connection value = dhl.Workbook.Connections.FirstOrDefault(c => c.Id == connId);
        if (value != null)
        {
          Connection = value;
          return JsonConvert.SerializeObject($"Connection set to {connId}");
        }
      }
      throw new Exception("Could not find connection");
    }

    private string UpdateParameter(VueHandlerParameters args)
    {
      // The original name is read before SetDefinition, which may overwrite Name with the new
      // name.
      var oldName = args.parms["originalname"];
      SetDefinition(args.incomingJson);
      _wbCtrl.UpdateCellParameter(oldName,
      cellParameterVModel.Range,
      cellParameterVModel.Name,
      cellParameterVModel.IsNamedRange,
      cellParameterVModel.HierarchyUniqueName,
      cellParameterVModel.ConnectionId);

      return JsonConvert.SerializeObject($"Edited parameter {oldName}");
    }

    private string DeleteParameters(VueHandlerParameters args)
    {
      // The body is a JSON array of parameter names, each deleted in array order.
      string[] toDelete = JsonConvert.DeserializeObject<string[]>(args.incomingJson);
      foreach (var z in toDelete)
      {
        _wbCtrl.DeleteCellParameter(z);
      }
      return JsonConvert.SerializeObject("Deleted parameters");
    }

    /// <summary>
    /// Sets Value to null on every workbook parameter, not only on cell parameters.
    /// </summary>
    private string ClearValues()
    {
      foreach (var parameter in dhl.Workbook.Parameters)
      {
        parameter.Value = null;
      }
      return JsonConvert.SerializeObject("Cleared values");
    }
  }
}
