/*
 * Excel-side controller for a small-multiple chart editor's web view. Each dialog or handler route
 * it registers returns a JSON string to the caller, which is "ok" except when a colour palette is
 * accepted. Editor.Chart is the chart every route reads or changes. Routes that edit the chart in
 * place call OnChartChanged afterwards, though some call it only when their dialog is accepted.
 * The stored WorkbookSet is only used when it is the Excel model's WorkbookSet; otherwise the
 * gradient and default-saving routes just return "ok".
 */
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autofac;
using Newtonsoft.Json;
using TalmeVio.Controller;
using TalmeVio.Excel.Model;
using TalmeVio.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.ReportDefinition;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.View.SmallMultipleCharts;
using TalmeVio.Excel.UserInterface;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.ViewModel.Forms;
using ApplicationContext = TalmeVio.ViewModel.ApplicationContext;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers {
    public partial class DynamicChartVueController : TalmeVio.ViewModel.VueControllers.DynamicChartVueController { 
        
        TalmeVio.Model.WorkbookSet _wbs;
        
        public DynamicChartVueController(ApplicationContext ctx, TalmeVio.Model.WorkbookSet wbs, ConnectionVueController connCtrl,
                HierarchyVueController hierCtrl, SmallMultipleChartController controller, bool isTaskpane) 
            : base(ctx, new VueController(ctx), connCtrl, hierCtrl, controller, isTaskpane) {
            _wbs = wbs;
            
            // Dialog routes are keyed by bare names, while handler routes use path-style keys with
            // a leading slash.
            Dialogs.Add("editcolorpalette", args => EditColorPalette(args.incomingJson));
            Dialogs.Add("editgradient", args => EditGradient());
            Dialogs.Add("edittooltips", args => EditTooltips());
            Dialogs.Add("editvariables", args => EditVariables());
            Dialogs.Add("editproperties", args => EditProperties());
            Dialogs.Add("showdata", args => ShowData());
            Handlers.Add("/applytoall", args => ApplyToAll());
            Handlers.Add("/saveasdefault", args => SaveAsDefault());
            Handlers.Add("/savesettings", args => SaveSettings());
            Handlers.Add("/loadsettings", args => LoadSettings());
        }

        private string EditColorPalette(string json) {
            ColorPalette obj = JsonConvert.DeserializeObject<ColorPalette>(json);
            
            // The dialog gets a copy of the posted colours, and its accept callback replaces the
            // local list with the dialog's Colours.
            List<System.Drawing.Color> colors = new List<System.Drawing.Color>(obj.Colors);
            // A null dialog result counts as not accepted. When accepted, each colour is sent as
            // "R,G,B", so pure red becomes "255,0,0".
            if (FormExtensions.ShowDialog<IColourListEditor>(f => { f.SetContext(colors, null); }, f => { colors = f.Colours; }) ?? false) {
                return JsonConvert.SerializeObject(colors.Select(c => $"{c.R},{c.G},{c.B}"));
            } else   {
                return JsonConvert.SerializeObject("ok");
            }
        }

        private string EditGradient() {
            TalmeVio.Excel.Model.WorkbookSet wbs = _wbs as TalmeVio.Excel.Model.WorkbookSet;
            if (wbs != null) {
                using (GradientPickerForm fm = new GradientPickerForm()) {
                    // The form edits the chart's ValueColorGradient, and only an OK result raises
                    // the chart-change notification.
                    fm.Initialise(wbs, Editor.Chart.ValueColorGradient);
                    if (fm.ShowDialog() == DialogResult.OK) {
                        OnChartChanged();
                    }
                }
            }
            return JsonConvert.SerializeObject("ok");
        }
        
        private string EditTooltips() {
            // Execute returns nothing, so the chart-change notification follows whether or not the
            // command changed anything.
            Editor.EditTooltips.Execute(null);
            OnChartChanged();
            return JsonConvert.SerializeObject("ok");
        }        

        private string EditVariables() {
            Editor.Report.EditVariables.Execute(null);
            OnChartChanged();
            return JsonConvert.SerializeObject("ok");
        }

        private string EditProperties() {
            // A null or false dialog result leaves the chart unnotified.
            if (FormExtensions.ShowDialog<IDynamicChartProperties>(f => f.SetContext(Editor.Chart), null) ?? false) {
                OnChartChanged();
            }
            return JsonConvert.SerializeObject("ok");
        }

        private string ShowData() {
            // The title, number format and table are all built before the viewer opens. The
            // viewer's result is ignored, and no chart-change notification follows.
            DataTableBuilder builder = new DataTableBuilder(dhl.DataEngine, Editor.Chart);
            string title = builder.GetTitle();
            string fmt = builder.GetNumberFormatString();
            DataTable dt = builder.BuildTable();
            FormExtensions.ShowDialog<IDataTableViewer>(f => { 
                f.WindowTitle = title;
                f.NumericFormatString = fmt;
                f.DataTable = dt;
            });
            return JsonConvert.SerializeObject("ok");
        }

        private string ApplyToAll() {
            // Every small-multiple chart object in the workbook is visited, except null entries
            // and the chart being edited, which is found by reference.
            foreach (var oo in _ctrl.GetWorkbook(null).GetOleObjects<TalmeVio.ViewModel.Interfaces.ISmallMultipleChart>()) {
                if (oo != null && Editor.Chart != oo.Chart) {
                    // The target chart must be the model SmallMultipleChart type for this cast to
                    // succeed.
                    SmallMultipleChartController.CopySettings(Editor.Chart, (TalmeVio.Model.SmallMultipleChart)oo.Chart);
                    oo.RefreshChart(false, true, true);
                }
            }
            return JsonConvert.SerializeObject("ok");
        }
        
        /// <summary>
        /// Makes this chart's settings the user's defaults for new charts (a cube chart with a fresh report, as the
        /// chart properties form stores them).
        /// </summary>
        private string SaveAsDefault() {
            if (_wbs is TalmeVio.Excel.Model.WorkbookSet wbs) {
                var chart = new TalmeVio.Excel.Model.SmallMultipleChart();
                chart.DataSourceType = DataSourceTypes.Cube;
                chart.Report = new TalmeVio.Data.ReportDefinition.Report();
                SmallMultipleChartController.CopySettings(Editor.Chart, chart);
                // This replaces any earlier default chart object as a whole.
                wbs.UserSettings.SmallMultipleChartDefaults = chart;
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Copies the settings of a chart saved with SaveSettings onto this one; cancelling the dialog changes nothing.
        /// </summary>
        private string LoadSettings() {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            // The filter alternates description and pattern, offering XML files first and then all
            // files.
            openFileDlg.Filter = TalmeVio.Resources.TextResources.GetString("fileDialogXmlFiles") + "|*.xml|" + TalmeVio.Resources.TextResources.GetString("fileDialogAllFiles") + "|*.*";
            if (openFileDlg.ShowDialog() == DialogResult.OK) {
                // The freshly loaded chart is only a temporary source for CopySettings. This route
                // raises no chart-change notification.
                var chart = new TalmeVio.Excel.Model.SmallMultipleChart();
                TalmeVio.Xml.Serialization.SerialisableObject.LoadXml(chart, openFileDlg.FileName);
                SmallMultipleChartController.CopySettings(chart, Editor.Chart);
            }
            return JsonConvert.SerializeObject("ok");
        }

        private string SaveSettings() {
            SaveFileDialog saveFileDlg = new SaveFileDialog(); 
            
            saveFileDlg.Filter = TalmeVio.Resources.TextResources.GetString("fileDialogXmlFiles") + "|*.xml|" + TalmeVio.Resources.TextResources.GetString("fileDialogAllFiles") + "|*.*";            
            if (saveFileDlg.ShowDialog() == DialogResult.OK) {
                // The whole chart is written as XML, which is the format LoadSettings reads back.
                // Cancelling writes nothing.
                Editor.Chart.SaveXml(saveFileDlg.FileName); 
            }
            return JsonConvert.SerializeObject("ok");
        } 

    }
}
