/*
 * Connects string-keyed requests from a hierarchy editing panel to modal Windows Forms dialogs in
 * the Excel add-in, and writes each dialog's result back into the hierarchy's member selections.
 * The constructor resolves the shared workbook set, builds and registers a child controller for
 * advanced selections, and then registers one handler and the named dialog callbacks. Each
 * callback reads its inputs from the query dictionary (such as "index" or "hierarchy") and, for
 * some, a JSON body. It opens a form, updates the selection in place and returns a JSON string.
 * That string is either "ok" or the refreshed hierarchy JSON from GetHierarchyJson.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Newtonsoft.Json;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.WebServiceClient;
using TalmeVio.Xml.Serialization;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    /// <summary>
    /// Extends the view-model hierarchy controller of the same name, adding the desktop dialogs
    /// that the base registers no routes for.
    /// </summary>
    public class HierarchyVueController : TalmeVio.ViewModel.VueControllers.HierarchyVueController
    {
        /// <summary>
        /// Workbook set resolved once at construction and handed to every form that needs it.
        /// </summary>
        private WorkbookSet _wbs;
        public HierarchyVueController(TalmeVio.ViewModel.ApplicationContext ctx,
            HierarchyViewModel hier, ConnectionVueController connectionCtrl)
            : base(ctx, new VueController(ctx), hier, connectionCtrl)
        {
            _wbs = TalmeVio.ServiceProvider.Current.GetInstance<WorkbookSet>();
            // The child controller shares this controller's _ctrl and gets this instance as its
            // parent.
            _advancedSelections = new AdvancedSelectionsVueController(ctx, _ctrl, this);
            // When no hierarchy view model is supplied, the child controller is still created and
            // registered, but gets no selection context.
            if (hier != null)
            {
                _advancedSelections.SetContext(hier.AdvancedMemberSelections);
            }
            Controllers.Add(_advancedSelections);
            Setup();
        }

        private void Setup()
        {
            // Only the download is a plain handler; the rest are dialogs. ShowAdvancedSearch is
            // not registered here and is reached only through UseAdvancedSearch.
            Handlers.Add("/downloadmemberselections", args => this.DownloadMemberSelections(args.parms, args.incomingJson));
            Dialogs.Add("hierarchyinfo", args => this.ShowHierarchyInfo(args.parms));
            Dialogs.Add("formatmemberselection", args => this.ShowFormatMemberSelection(args.parms));
            Dialogs.Add("groupmembers", args => this.ShowGroupMembers(args.parms, args.incomingJson));
            Dialogs.Add("createnamedset", args => this.ShowCreateNamedSet(args.parms, args.incomingJson));
            Dialogs.Add("createmeasurecalc", args => this.ShowCreateMeasureCalc(args.parms, args.incomingJson));
            Dialogs.Add("aliasmember", args => this.ShowAliasMember(args.parms, args.incomingJson));
            Dialogs.Add("configureincellchart", args => this.ShowConfigureInCellChart(args.parms));
            Dialogs.Add("configurecalc", args => this.ShowConfigureCalc(args.parms));
            Dialogs.Add("renametabularaggregatemeasure", args => this.ShowRenameTabularAggregateMeasure(args.parms));

        }

        /// <summary>
        /// Shortcut to the engine held by dhl; every dialog below uses it to resolve dimensions,
        /// members and names.
        /// </summary>
        public DataEngine DataEngine
        {
            get { return dhl.DataEngine; }
        }
        /// <summary>
        /// Builds a fresh dimension object, appends the selections parsed from the JSON body, then
        /// asks for a file path. If the user cancels the save dialog, nothing is written and "ok"
        /// is still returned.
        /// </summary>
        private string DownloadMemberSelections(Dictionary<string, string> query, string json)
        {
            var wb = _ctrl.GetWorkbook(query);
            dynamic parms = JsonConvert.DeserializeObject(json);
            // A "hierarchy" entry is required in the query; indexing a Dictionary with a missing
            // key throws KeyNotFoundException.
            var dim = DataEngine.InitDimension(Hierarchy.Connection, query["hierarchy"]);
            List<MemberSelection> mclist = GetMemberSelectionsFromJson(wb, Hierarchy.Connection, Hierarchy.Report, parms, dim);
            dim.MemberSelections.AddRange(mclist);
                   
            var dlgSaveAs = new SaveFileDialog()
            {
                // Set filter for file extension and default file extension.
                Filter = "XML Files|*.xml|All Files|*.*"
            };
            // Call the ShowDialog method to show the dialog box.
            var userClickedOK = dlgSaveAs.ShowDialog();
            if (userClickedOK == DialogResult.OK)
            {
                dim.MemberSelections.SaveXml(dlgSaveAs.FileName);

            }

            // SerializeObject of a string produces a quoted JSON string literal, so the client
            // receives "ok" with its quotes.
            return JsonConvert.SerializeObject("ok");
        }
        /// <summary>
        /// "index" picks the row in SelectedMembers.Selections and must parse as an int and be a
        /// valid position. The row's item must be a TabularAggregateMeasure, or the cast throws
        /// InvalidCastException.
        /// </summary>
        private string ShowRenameTabularAggregateMeasure(Dictionary<string, string> query)
        {
            var selections = Hierarchy.MemberSelections.SelectedMembers.Selections;
            int index = int.Parse(query["index"]);

            var sel = selections[index];

            var tabagg = (TabularAggregateMeasure)sel.SelectedItem.Selection.Item;
            // The first callback fills the prompt with the current caption; the second applies the
            // entered text.
            FormExtensions.ShowDialog<IPromptText>(
                f => {
                    f.Prompt = TextResources.GetString("Rename");
                    f.Result = tabagg.Caption;
                },
                f =>
                {
                    tabagg.Caption = f.Result;
                    // The unique name is regenerated from the new caption, within the current
                    // hierarchy's unique name, so the name and caption stay in step.
                    tabagg.UniqueName = DataEngine.FixMemberName(this.Hierarchy.Connection, tabagg.Caption, Hierarchy.Hierarchy.UniqueName);
                    // Re-applies the same selection object so the row picks up the changed
                    // caption.
                    sel.UpdateSelection(sel.SelectedItem.Selection);
                }
            );

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }


        /// <summary>
        /// Returns a JSON array of member descriptors in the order the user picked them. Cancelling
        /// gives an empty array. Each entry is a plain member selection with offset 0 and
        /// isIncluded false.
        /// </summary>
        protected string ShowAdvancedSearch(Dictionary<string, string> query)
        {
            var l = new List<object>();
            using (MemberSearch frm = new MemberSearch())
            {
                // An optional "val" entry seeds the search form with starting text.
                if (query.ContainsKey("val"))
                {
                    frm.InitMemberSearch(_wbs, DataEngine.InitDimension(Hierarchy.Connection, query["hierarchy"]), Hierarchy.Connection, query["val"]);
                }
                else
                {
                    frm.InitMemberSearch(_wbs, DataEngine.InitDimension(Hierarchy.Connection, query["hierarchy"]), Hierarchy.Connection);
                }

                if (frm.ShowDialog() == DialogResult.OK)
                {
                    //add them in chosen order
                    foreach (var uniqueName in frm.SelectedMembers)
                    {
                        // Each picked name is resolved to a member so its caption can be sent with
                        // the unique name.
                        var m = DataEngine.InitMember(Hierarchy.Connection, uniqueName);
                        l.Add(new
                        {
                            idf = new
                            {
                                uniqueName = m.UniqueName,
                                caption = m.Caption,
                                olapType = OlapObjectType.Member,
                                isIncluded = false,
                                isCalculatedMeasure = false
                            },
                            selectionType = MemberSelectionType.Member,
                            offset = new
                            {
                                value = 0
                            }
                        });
                    }
                }
            }

            return JsonConvert.SerializeObject(l);
        }
        /// <summary>
        /// The JSON body is a single string, cast directly from the dynamic result, naming the
        /// member to alias. A null or empty prompt result adds no alias.
        /// </summary>
        protected string ShowAliasMember(Dictionary<string, string> query, string json)
        {
            dynamic parms = JsonConvert.DeserializeObject(json);

            var aliasMbr = FormExtensions.ShowPrompt(TalmeVio.Resources.TextResources.GetString("aliasMemberPrompt"), null); //Add alias member with specified caption

            if (!string.IsNullOrEmpty(aliasMbr))
            {
                var cac = new CubeAliasController(DataEngine, _ctrl.GetWorkbook(query));

                cac.AddMemberAlias(Hierarchy.Connection, (string)parms, aliasMbr);
            }
            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }
        /// <summary>
        /// Opens the calculation form on the existing measure item. On OK, the form's result is
        /// read back as the first member selection of the dimension the form edited.
        /// </summary>
        protected string ShowConfigureCalc(Dictionary<string, string> query)
        {
            var selections = Hierarchy.MemberSelections.SelectedMembers.Selections;
            int index = int.Parse(query["index"]);

            var sel = selections[index];
            var ms = sel.SelectedItem.Selection;
            var measuresDim = DataEngine.InitDimension(Hierarchy.Connection, sel.Hierarchy);
            using (MeasuresCalcForm calcForm = new MeasuresCalcForm(measuresDim, Hierarchy.Connection, _wbs, ms.Item))
            {
                if (calcForm.ShowDialog() == DialogResult.OK)
                {
                    var rms = measuresDim.MemberSelections[0];
                    // Item, type and offset are copied into the existing selection rather than
                    // swapping the object, so the row keeps the same selection instance.
                    ms.Item = rms.Item;
                    ms.SelectionType = rms.SelectionType;
                    ms.Offset = rms.Offset;
                    sel.UpdateSelection(ms);
                }
            }

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }
        /// <summary>
        /// An existing micro chart passes the whole selection so the form can edit it. Any other
        /// item passes only the item, which the form uses as the base for a new chart.
        /// </summary>
        protected string ShowConfigureInCellChart(Dictionary<string, string> query)
        {
            var selections = Hierarchy.MemberSelections.SelectedMembers.Selections;
            int index = int.Parse(query["index"]);

            var sel = selections[index];
            var ms = sel.SelectedItem.Selection;
            // The as cast yields null when the workbook is not an Excel model Workbook; that null
            // is passed on to the form.
            var wb = _ctrl.GetWorkbook(query) as TalmeVio.Excel.Model.Workbook;
            using (MicroChartForm microChartForm = new MicroChartForm())
            {
                if (ms.IsMicroChart)
                {
                    microChartForm.InitMicroChartForm(_wbs, wb, Hierarchy.Connection, ms, sel.Hierarchy);
                }
                else
                {
                    microChartForm.InitMicroChartForm(_wbs, wb, Hierarchy.Connection, ms.Item, sel.Hierarchy);
                }
                if (microChartForm.ShowDialog() == DialogResult.OK)
                {
                    ms.Item = microChartForm.MicroChartMember;
                    sel.UpdateSelection(ms);
                }
            }
            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));

        }
        /// <summary>
        /// The JSON body is an array of member unique names. With an empty array, null is passed to
        /// InitMember. The dialog result is not checked, so the hierarchy JSON is returned whether
        /// the user confirms or cancels.
        /// </summary>
        protected string ShowCreateMeasureCalc(Dictionary<string, string> query, string json)
        {
            dynamic parmsIn = JsonConvert.DeserializeObject(json);

            var measuresDim = Hierarchy.Hierarchy;
            List<string> calcItms = new List<string>();
            // Each element of the parsed array is cast to string; a non-string element would fail
            // the cast.
            foreach (var byMem in parmsIn)
            {
                calcItms.Add((string)byMem);
            }

            // The payload is a list of member names; the first one seeds the calculation form and
            // the rest of the collected list is not passed on.
            var uniqueName = calcItms.Count > 0 ? calcItms[0] : null;
            var itm = DataEngine.InitMember(Hierarchy.Connection, uniqueName);
            using (MeasuresCalcForm measuresCalcForm = new MeasuresCalcForm(measuresDim, Hierarchy.Connection, _wbs, itm))
            {
                measuresCalcForm.ShowDialog();
            }

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }

        /// <summary>
        /// Sends all given member names to CreateNamedSet, with the hierarchy caption. A selection
        /// is added only when a non-null one comes back.
        /// </summary>
        protected string ShowCreateNamedSet(Dictionary<string, string> query, string json)
        {
            dynamic parmsIn = JsonConvert.DeserializeObject(json);

            var dim = Hierarchy.Hierarchy;
            List<string> calcItms = new List<string>();
            foreach (var byMem in parmsIn)
            {
                calcItms.Add((string)byMem);
            }

            var newMS = MemberSelectionControlViewModel.CreateNamedSet(DataEngine, _ctrl.GetWorkbook(query), Hierarchy.Connection, calcItms, dim.Caption);
            if (newMS != null)
            {
                Hierarchy.MemberSelections.SelectedMembers.AddSelection(newMS);
            }

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }


        /// <summary>
        /// Table filter items open through their own edit command; all other rows, including one
        /// with a null Selection via the ?. check, go to the format form. The result is "ok", not
        /// refreshed hierarchy JSON.
        /// </summary>
        protected string ShowFormatMemberSelection(Dictionary<string, string> query)
        {
            var selections = Hierarchy.MemberSelections.SelectedMembers.Selections;
            int index = int.Parse(query["index"]);

            var sel = selections[index];
            if (sel.SelectedItem.Selection?.Item is TableFilterSelectionItem)
            {
                sel.EditItem.Execute(null);
            }
            else
            {
                FormatMemberForm.ShowFormatForm(Hierarchy.Hierarchy.UniqueName, sel.UniqueName, _wbs, false, true);
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Any exception from parsing the body or running the form is shown in a message box, and
        /// the refreshed hierarchy JSON is still returned.
        /// </summary>
        protected string ShowGroupMembers(Dictionary<string, string> query, string json)
        {
            try
            {
                dynamic parmsIn = JsonConvert.DeserializeObject(json);

                var dim = Hierarchy.Hierarchy;
                List<string> calcItms = new List<string>();
                foreach (var byMem in parmsIn)
                {
                    calcItms.Add((string)byMem);
                }
                using (GroupMembersForm GroupMembers = new GroupMembersForm(dim, Hierarchy.Connection, _wbs, calcItms))
                {
                    GroupMembers.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                FormExtensions.MessageBox(ex);
            }

            return JsonConvert.SerializeObject(GetHierarchyJson(Hierarchy.Hierarchy, _ctrl.GetWorkbook(query), Hierarchy.Connection));
        }

        /// <summary>
        /// Shows read-only information for the hierarchy named in the query and always returns
        /// "ok".
        /// </summary>
        protected string ShowHierarchyInfo(Dictionary<string, string> query)
        {
            FormExtensions.ShowDialog<IHierarchyInformationView>(f =>
            {
                f.SetContext(Hierarchy.Connection, DataEngine.InitDimension(Hierarchy.Connection, query["hierarchy"]));
            });
            return JsonConvert.SerializeObject("ok");
        }
        /// <summary>
        /// Chooses between the quick search in the base class and the full search dialog by
        /// hierarchy size. For example, with a cardinality of "25000" and a limit of 10000, the
        /// dialog opens. With "500", or a value equal to the limit, the base search runs.
        /// </summary>
        protected override string UseAdvancedSearch(Dictionary<string, string> query)
        {
            Connection conn = Hierarchy.Connection;
            string uniqueName = Hierarchy.Hierarchy.UniqueName;
            string cardinality = dhl.DataEngine.GetHierProp(conn, uniqueName, "HIERARCHY_CARDINALITY");
            var limit = dhl.Settings.LimitForQuickSearch;
            int int_cardinality;
            // If the property is missing or not numeric, TryParse leaves 0, so the base quick
            // search is used.
            int.TryParse(cardinality, out int_cardinality);
            if (int_cardinality > limit)
            {
                return ShowAdvancedSearch(query);
            }

            return base.UseAdvancedSearch(query);

        }

    }
}
