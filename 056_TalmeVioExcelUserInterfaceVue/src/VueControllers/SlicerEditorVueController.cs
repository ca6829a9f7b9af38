/*
 * Adds one handler, "/downloadmemberselections", to the base slicer editor controller: it turns
 * member selections posted as JSON into selections on a new dimension and lets the user save them
 * as an XML file. The constructor gives the base a new hierarchy controller built on the same
 * context and connection controller. It keeps the editor so the handler can reach the report's
 * connection.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ScintillaNET;
using TalmeVio.Controller;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Repository;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ReportDefinition;
using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;
using MessageBox = System.Windows.MessageBox;
using Workbook = TalmeVio.Model.Workbook;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers {
  public class SlicerEditorVueController : ViewModel.VueControllers.SlicerEditorVueController {

    private DimensionSlicerEditorViewModel _editor;

    public SlicerEditorVueController(
      ApplicationContext ctx,
      IVueController ctrl,
      DimensionSlicerEditorViewModel editor,
      ConnectionVueController connectionCtrl
    ) :
      base(
        ctx,
        ctrl,
        editor,
        connectionCtrl,
        new HierarchyVueController(ctx, null, connectionCtrl)
      )
    {
      _editor = editor;

      Handlers.Add("/downloadmemberselections",
        args => DownloadMemberSelections(args.parms, args.incomingJson)
      );
    }

    private string DownloadMemberSelections(Dictionary<string, string> query, string json)
    {

      var workbook = _ctrl.GetWorkbook(query);
      dynamic data = JsonConvert.DeserializeObject(json);

      // The query must hold a "hierarchy" key, or the dictionary indexer throws
      // KeyNotFoundException before any dialog opens.
      var dimension = dhl.DataEngine.InitDimension(_editor.Report.Connection, (string)query["hierarchy"]);
      List<MemberSelection> selections = GetMemberSelectionsFromJson(workbook, _editor.Report.Connection, _editor.Report.Report, data, dimension);
      // The selections are added to the new dimension so that SaveXml writes them.
      dimension.MemberSelections.AddRange(selections);

      var dialog = new System.Windows.Forms.SaveFileDialog();
      dialog.Filter = "XML Files|*.xml|All Files|*.*";
      // The dialog is modal. If the user cancels, no file is written.
      var outcome = dialog.ShowDialog();
      if(outcome == System.Windows.Forms.DialogResult.OK)
      {
        dimension.MemberSelections.SaveXml(dialog.FileName);
      }

      // The method returns the JSON string "ok" whether or not a file was saved.
      return JsonConvert.SerializeObject("ok");
    }

  }
}
