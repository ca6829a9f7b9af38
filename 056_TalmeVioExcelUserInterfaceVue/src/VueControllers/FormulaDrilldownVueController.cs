/*
 * Serves a Vue view that pages through formula drilldown results, answering handler routes with
 * JSON strings. Each drilldown result is pushed onto a stack whose top is the page shown:
 * "/getformuladrilldown" renders that top page's text and grid elements, "/drilldown" builds a new
 * result from a clicked grid cell and pushes it, and "/navigateback" pops back toward the first
 * page. "/exportformuladrilldown" raises an event carrying a grid's report for the host to handle.
 * A result must be added first, because rendering and grid lookup read the current page without a
 * null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.View.DataView;
using TalmeVio.View.Vue;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class FormulaDrilldownVueController : TalmeVio.ViewModel.VueControllers.VueController
    {
        /// <summary>
        /// Each route string maps to one handler; the navigate-back route ignores its arguments.
        /// </summary>
        public FormulaDrilldownVueController(ApplicationContext ctx ) : base(ctx, new VueController(ctx))
        {
            Handlers.Add("/getformuladrilldown", GetFormulaDrilldown);
            Handlers.Add("/drilldown", Drilldown);
            Handlers.Add("/navigateback", args => NavigateBack());
            Handlers.Add("/exportformuladrilldown", ExportToExcel);
        }

        public class ExportFormulaDrilldownEventArgs : EventArgs
        {
            public Report Report { get; private set; }

            public ExportFormulaDrilldownEventArgs(Report report)
            {
                Report = report;
            }
        }

        public event EventHandler<ExportFormulaDrilldownEventArgs> ExportFormulaDrilldownRequested;

        /// <summary>
        /// The stack stays null until the first AddFormulaDrilldown call, and its top is the page
        /// currently displayed.
        /// </summary>
        public Stack<FormulaDrilldownResult> FormulaDrilldowns { get; private set; }

        /// <summary>
        /// This is null when the stack is missing or empty.
        /// </summary>
        public FormulaDrilldownResult FormulaDrilldown => FormulaDrilldowns != null && FormulaDrilldowns.Count > 0 ? FormulaDrilldowns.Peek() : null;

        public void AddFormulaDrilldown(FormulaDrilldownResult fd)
        {
            if (FormulaDrilldowns == null)
            {
                FormulaDrilldowns = new Stack<FormulaDrilldownResult>();
            }
            FormulaDrilldowns.Push(fd);
        }

        /// <summary>
        /// The stack instance is kept and only emptied; if it was never created, nothing happens.
        /// </summary>
        public void ClearFormulaDrilldowns()
        {
            FormulaDrilldowns?.Clear();
        }

        private string GetFormulaDrilldown(VueHandlerParameters parms)
        {
            // pageIndex is the stack depth: 1 for the first result, 2 after one drilldown, and so
            // on.
            var data = new
            {
                title = FormulaDrilldown.Title,
                elements = FormulaDrilldown.DashboardElements.Select(el => GetDashboardElementDef(el)).ToArray(),
                pageIndex = FormulaDrilldowns.Count,
            };
            return JsonConvert.SerializeObject(data);
        }

        /// <summary>
        /// Every element gets location and id; text and grid elements add their own fields, and any
        /// other element type keeps only those two.
        /// </summary>
        private dynamic GetDashboardElementDef(FormulaDrilldownResult.DashboardElement el)
        {
            dynamic ele = new System.Dynamic.ExpandoObject();
            ele.location = new { row = el.Row, col = el.Column };
            ele.id = el.Id;
            if (el is FormulaDrilldownResult.TextDashboardElement te)
            {
                ele.type = "text";
                ele.text = te.Text;
            }
            else if (el is FormulaDrilldownResult.GridDashboardElement grid)
            {
                string cubeDesc = ObjectDescriptionHelper.GetCubeDescription(grid.Report.Connection);
                string dimDesc = grid.Report.Axes[Axes.Filters].Dimensions.Where(d => d.DimensionType == DimensionTypes.Standard).Select(d => d.GetMemberString(dhl.DataEngine, grid.Report.Connection)).Join(",");
                ele.type = "grid";
                ele.cells = TalmeVio.View.Vue.VueReportGrid.GetGridCellLayout(dhl.DataEngine, grid.Report, grid.QueryReader);
                // With standard filter members "2020,East" and cube description "Sales", the text
                // is "2020,East: Sales"; with no such filters, it is just "Sales".
                ele.text = string.IsNullOrEmpty(dimDesc) ? cubeDesc : dimDesc + ": " + cubeDesc;
            }

            return ele;
        }

        private FormulaDrilldownResult.GridDashboardElement FindGrid(VueHandlerParameters args)
        {
            // An id that does not parse as a Guid throws, but a well-formed id with no matching
            // grid on the current page returns null.
            if (!Guid.TryParse(args.parms["id"], out var id))
            {
                throw new ArgumentException("Could not find drilldown source grid");
            }

            return FormulaDrilldown.DashboardElements.OfType<FormulaDrilldownResult.GridDashboardElement>().FirstOrDefault(g => g.Id.Equals(id));
        }

        private string Drilldown(VueHandlerParameters args)
        {
            var selectedGrid = FindGrid(args);

            dynamic obj = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(args.incomingJson);
            // The clicked cell's column and row indexes come from props.valueSlice in the incoming
            // JSON.
            int column = (int)obj.props.valueSlice.column;
            int row = (int)obj.props.valueSlice.row;

            var columnTuple = selectedGrid.QueryReader.GetAxisTupleFromIndex(Axes.Columns, column);
            var rowTuple = selectedGrid.QueryReader.GetAxisTupleFromIndex(Axes.Rows, row);
            //make this artificial selection of members to trigger drilldown
            var selections = selectedGrid.Report.Axes[Axes.Filters].Dimensions.SelectMany(d => d.MemberSelections).Select(ms => ms.Item.UniqueName);
            // The names are ordered as the column tuple, then the row tuple, then the unique names
            // of the filter member selections.
            var allDimNames = columnTuple.Concat(rowTuple).Concat(selections).ToArray();

            FormulaDrilldownResult fd = dhl.DataEngine.GetFormulaDrilldown(selectedGrid.Report.Connection, allDimNames);
            // The new result becomes the top page, so the next render shows it.
            AddFormulaDrilldown(fd);

            return JsonConvert.SerializeObject("Got drilldown for " + allDimNames.Join(","));
        }

        private string NavigateBack()
        {
            // A pop happens only when more than one page exists, so the first result always stays
            // on the bottom.
            if (FormulaDrilldowns != null && FormulaDrilldowns.Count > 1)
            {
                FormulaDrilldowns.Pop();
            }

            return JsonConvert.SerializeObject("ok");
        }

        private string ExportToExcel(VueHandlerParameters args)
        {
            var selectedGrid = FindGrid(args);
            // With no matching grid, no event is raised, but the same reply is still returned.
            if (selectedGrid != null)
            {
                ExportFormulaDrilldownRequested?.Invoke(this, new ExportFormulaDrilldownEventArgs(selectedGrid.Report));
            }
            return JsonConvert.SerializeObject("Grid export requested");
        }
    }
}
