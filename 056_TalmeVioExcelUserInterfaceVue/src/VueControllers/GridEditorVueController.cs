/*
 * Maps string-keyed requests onto grid editor actions. The constructor registers two dialog
 * entries and one handler under fixed keys, and each receives a dictionary of query parameters.
 * The methods read keys such as axis and uniquename, start an editor action and reply with a JSON
 * string, mostly the serialized "ok".
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{

    public class GridEditorVueController : ViewModel.VueControllers.GridEditorVueController
    {
        public GridEditorVueController(ApplicationContext ctx, GridEditorViewModel vm, ConnectionVueController connectionCtrl, bool isTaskpane) : base(ctx, vm, connectionCtrl, new HierarchyVueController(ctx, null, connectionCtrl), new VueController(ctx), isTaskpane)
        {
            Dialogs.Add("editset", (args) => EditSet(args.parms));
            Dialogs.Add("editaxissetfunctions", (args) => EditAxisSetFunctions(args.parms));

            Handlers.Add("/closeform", (args) => CloseForm(args.parms));
        }

        public DataEngine DataEngine { get { return dhl.DataEngine; } }

        string CloseForm(Dictionary<string, string> query)
        {
            // bool.Parse accepts only "true" or "false" in any letter case; a missing result key
            // or any other text throws instead of closing the form.
            return ((VueController)_ctrl).CloseForm(bool.Parse(query["result"]), GridEditor);
        }

        string EditSet(Dictionary<string, string> query)
        {
            Axes a = TalmeVio.Enum.ParseEnum<Axes>(query["axis"]);
            var axisViewModel = Report.AxisVMs[a];
            // FirstOrDefault yields null when no child has the given unique name, so the edit then
            // runs with no selected item.
            axisViewModel.SelectedItem = axisViewModel.Children.FirstOrDefault(c => c.UniqueName == query["uniquename"]);
            Report.AxisVMs[a].OnEditAxisObject();

            return JsonConvert.SerializeObject("ok");
        }

        string EditAxisSetFunctions(Dictionary<string, string> query)
        {
            Axes a = TalmeVio.Enum.ParseEnum<Axes>(query["axis"]);
            // Any axis other than Columns or Rows opens no filter, yet the reply is still "ok".
            if (a == Axes.Columns)
                GridEditor.OnEditColumnAxisFilter();
            else if (a == Axes.Rows)
                GridEditor.OnEditRowAxisFilter();

            return JsonConvert.SerializeObject("ok");
        }

        protected override string AddFavourite(Dictionary<string, string> query)
        {
            // The command is executed with a null parameter.
            GridEditor.AddFavourite.Execute(null);
            return JsonConvert.SerializeObject("ok");
        }

    }
}
