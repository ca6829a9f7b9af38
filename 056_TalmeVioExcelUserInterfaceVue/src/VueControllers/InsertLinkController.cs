/*
 * Connects a Vue link-insertion form to an InsertLinkViewModel by registering route handlers that
 * the front end calls. "/getlinkdef" serializes the view model's target, friendly name, link type
 * choices and target/value pairs to JSON. "/setlinkdef" parses the JSON sent back, writes it into
 * the view model and rebuilds the pair list. "/getexecutescriptparameters" opens a script picker
 * and returns the chosen connection, script name and script parameters. The ExecuteScript link
 * type is offered only when at least one workbook connection supports executable scripts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using TalmeVio.Model.SpreadsheetFunctions;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
  public class InsertLinkController : TalmeVio.ViewModel.VueControllers.VueController
  {
    public InsertLinkController(ApplicationContext ctx, InsertLinkViewModel vm)
      : base(ctx, new VueController(ctx))
    {
      // This must be assigned before EnableExecuteScript runs, because that method adds to
      // ViewModel.LinkTypes.
      ViewModel = vm;

      EnableExecuteScript();

      Handlers.Add("/getlinkdef", args => GetLinkDef());
      Handlers.Add("/setlinkdef", args => SetLinkDef(args.incomingJson));

      AsyncHandlers.Add("/getexecutescriptparameters", args => GetExecuteScriptParameters());
    }

    public InsertLinkViewModel ViewModel
    {
      get; private set;
    }

    private void EnableExecuteScript()
    {
      // One ExecuteScript entry is added if any connection qualifies; with no connections, the
      // type list stays unchanged.
      if (dhl.Workbook.Connections.Any(c => TalmeVio.Model.DatabaseCapabilities.Enabled(dhl.DataEngine, c, TalmeVio.Model.DatabaseCapabilities.Capabilities.ExecutableScripts)))
      {
        ViewModel.LinkTypes.Add(
          new EnumViewModelHelper.EnumDropDownItemViewModel<TalmeVio.Model.SpreadsheetFunctions.LinkType>(
            TalmeVio.Model.SpreadsheetFunctions.LinkType.ExecuteScript,
            EnumViewModelHelper.GetLocalCaption(TalmeVio.Model.SpreadsheetFunctions.LinkType.ExecuteScript)));
      }
    }

    private string GetLinkDef()
    {
      // The anonymous property names become the JSON keys the front end reads, and each link
      // becomes a target/value pair.
      var def = new
      {
        linkTarget = GetRangeVariableJsonForFormula(ViewModel.LinkTargetRange),
        friendlyName = GetRangeVariableJsonForFormula(ViewModel.LinkFriendlyNameRange),
        linkTypes = ViewModel.LinkTypes.Select(t => new { text = t.DisplayText, value = t.Value }),
        linkType = ViewModel.LinkType,
        links = ViewModel.Links.Select(l =>
          new
          {
            target = GetRangeVariableJsonForFormula(l.TargetCell),
            value = GetRangeVariableJsonForFormula(l.ValueCell)
          })
      };

      return JsonConvert.SerializeObject(def);
    }

    private string SetLinkDef(string json)
    {
      dynamic def = JsonConvert.DeserializeObject(json);

      // If CheckRange finds a range reference, the range is bound. Otherwise the raw value is
      // stored with its surrounding double quotes trimmed, so "\"Home\"" becomes Home, and a null
      // value stays null.
      if (CheckRange(def.linkTo, out RangeViewModel r1))
      {
        ((RangeViewModel)ViewModel.LinkTargetRange).SetRange(r1.Range);
      }
      else
      {
        ViewModel.LinkTargetRange.StringValue = ((string)(def.linkTo.value))?.Trim('"');
      }

      if (CheckRange(def.text, out RangeViewModel r2))
      {
        ((RangeViewModel)ViewModel.LinkFriendlyNameRange).SetRange(r2.Range);
      }
      else
      {
        ViewModel.LinkFriendlyNameRange.StringValue = ((string)(def.text.value))?.Trim('"');
      }

      // The incoming type string is parsed as a LinkType, and the selected dropdown item is then
      // synced to it.
      ViewModel.LinkType = Enum.ParseEnum<TalmeVio.Model.SpreadsheetFunctions.LinkType>((string)def.type);
      ViewModel.SelectedLinkType = EnumViewModelHelper.SetSelectedItem(ViewModel.LinkTypes, ViewModel.LinkType);

      // Links is rebuilt from scratch, and rows whose target is null are skipped.
      ViewModel.Links.Clear();
      foreach (dynamic link in ((IEnumerable<dynamic>)def.links)
        .Where(l => l.target != null))
      {
        string target;
        if (CheckRange(link.target, out RangeViewModel r3))
        {
          target = r3.Range.AddressForFormula;
        }
        else
        {
          target = (string)link.target.value;
        }

        string value = null;
        if (link.value != null)
        {
          if (CheckRange(link.value, out RangeViewModel r4))
          {
            value = r4.Range.AddressForFormula;
          }
          else
          {
            value = GetRangeVariableFromJson<IVariable<string>>(link.value)?.Value;
          }
        }

        // A pair is added only when a value was resolved, so rows with no value or no resolved
        // variable are dropped.
        if (value != null)
        {
          ViewModel.AddGridPair(target, value);
        }
      }

      return JsonConvert.SerializeObject("ok");
    }

    private async Task<string> GetExecuteScriptParameters()
    {
      List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

      // The second callback fills parameters. If it doesn't run, the list stays empty and
      // serializes as [].
      await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
      {
        FormExtensions.ShowDialog<IVueExecuteScriptPicker>(
        (IVueExecuteScriptPicker f) => f.ShowExecuteButton = false,
        delegate (IVueExecuteScriptPicker f)
          {
            // The entries go in this order: connection, script name, then each script parameter.
            // The keys are escaped, but the connection Id is added unescaped.
            parameters.Add(new KeyValuePair<string, object>(SpreadsheetCommon.EscapeString("XL3Connection"), f.SelectedConnection.Id));
            parameters.Add(new KeyValuePair<string, object>(SpreadsheetCommon.EscapeString("XL3ScriptName"), SpreadsheetCommon.EscapeString(f.SelectedScriptName)));

            foreach (var pair in dhl.DataEngine.GetExecutableScriptParameters(f.SelectedConnection, f.SelectedScriptName))
            {
              parameters.Add(new KeyValuePair<string, object>(SpreadsheetCommon.EscapeString(pair["SCRIPTPARAM_NAME"]), SpreadsheetCommon.EscapeString(pair["SCRIPTPARAM_VALUE"])));
            }
          });
      });

      // Newtonsoft writes each KeyValuePair as an object with Key and Value properties.
      return JsonConvert.SerializeObject(parameters);
    }
  }
}
