/*
 * Adds a "/setupbreakoutcontroller" handler to the shared breakout controller. The handler
 * prepares the breakout view model for a formula cell, a grid or a small-multiples chart, chosen
 * by the "mode" query value. It finds the connection and breakout definition, picks the hierarchy
 * to open on, falls back to the report's last column or row dimension, and pre-fills the first
 * saved member selection.
 */
using System.Collections.Generic;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Data.ReportDefinition;
using Mem = TalmeVio.Data.ReportDefinition.MemberSelection;
using Ax = TalmeVio.Data.ReportDefinition.Axes;
using System.Linq;
using TalmeVio.Collections;
using Newtonsoft.Json;
using System;

namespace TalmeVio.Web.Site.ViewModel
{
    public class BreakoutVueController : TalmeVio.ViewModel.VueControllers.BreakoutVueController
    {
        public BreakoutVueController(ApplicationContext ctx, IVueController ctrl, HierarchyPickerVueController hierPicker)
            : base(ctx, ctrl, hierPicker)
        {
            // The handler is registered at construction, so it is available as soon as the
            // controller exists.
            Handlers.Add("/setupbreakoutcontroller", args => SetupBreakoutController(args.parms));
        }

        private string SetupBreakoutController(Dictionary<string, string> query)
        {
            // When the workbook is not found, nothing is set up but the handler still replies
            // "ok".
            var book = (WebBook)_ctrl.GetWorkbook(query);
            if (book != null)
            {
                string mode = query["mode"];
                TalmeVio.Data.Connection connection = null;
                TalmeVio.Model.BreakoutDefinition breakoutDefinition = new TalmeVio.Model.BreakoutDefinition();
                string hierarchyToOpenBreakoutOn = null;

                if (mode == "formula")
                {
                    // The cells indexer takes row first, so the cell is Cells[Y, X].
                    int X = System.Convert.ToInt32(query["X"]);
                    int Y = System.Convert.ToInt32(query["Y"]);
                    var range = book.ActiveWorksheet.Cells[Y, X];

                    // Evaluate the arguments
                    int connectionNumber;
                    string[] suppliedNames, suppliedValues;
                    book.ArgumentSniffer.EvaluateXL3LookupArguments(range, out connectionNumber, out suppliedValues, out suppliedNames);
                    connection = book.Connections[connectionNumber];
                    // If the connection has no stored formula breakout, TryGetValue sets
                    // breakoutDefinition to null, and the view model keeps its own default. In
                    // formula mode the hierarchy stays null.
                    book.FormulaBreakoutDefinitions.TryGetValue(connection, out breakoutDefinition);

                }
                else
                {
                    // Guid construction throws on a missing or malformed "itemguid". A mode that
                    // matches no branch below leaves connection null.
                    var id = new Guid(query["itemguid"]);
					if (mode == "gridquick" || mode == "gridcustom")
					{
						var grid = book.GetGrid(id);
						connection = grid.Report.Connection;
						if (mode == "gridquick")
						{
							// In quick mode the grid's own QuickBreakoutDef object is used. If its
							// hierarchy is null, the default assigned below is written back into
							// that shared definition. In custom mode the fresh empty definition
							// receives the default instead.
							breakoutDefinition = grid.QuickBreakoutDef;
                            hierarchyToOpenBreakoutOn = grid.QuickBreakoutDef.HierarchyUniqueName;
						}

                        if (hierarchyToOpenBreakoutOn == null)
                        {
                            hierarchyToOpenBreakoutOn = GetDefaultHierarchy(grid.Report);
                            breakoutDefinition.HierarchyUniqueName = hierarchyToOpenBreakoutOn;
                        }
					}
					else if (mode == "smcquick" || mode == "smccustom")
					{
						// Small multiples chart quick breakout
						var chart = book.FindSmallMultipleChart(id);
						// Same rules as the grid branch: quick modes reuse and may update the
						// chart's QuickBreakoutDef, and custom modes start from an empty
						// definition.
						connection = chart.Report.Connection;
						if (mode == "smcquick")
						{
							breakoutDefinition = chart.QuickBreakoutDef;
                            hierarchyToOpenBreakoutOn = chart.QuickBreakoutDef.HierarchyUniqueName;
						}
                        if (hierarchyToOpenBreakoutOn == null)
                        {
                            hierarchyToOpenBreakoutOn = GetDefaultHierarchy(chart.Report);
                            breakoutDefinition.HierarchyUniqueName = hierarchyToOpenBreakoutOn;
                        }
                    }
				}
				
                ViewModel = new TalmeVio.ViewModel.ViewModels.BreakoutViewModel(dhl, connection, null);
                ViewModel.Hierarchy = hierarchyToOpenBreakoutOn;
                if (breakoutDefinition!=null)
                    ViewModel.Breakout = breakoutDefinition;
                // Only the first member selection is pre-populated, and only when a hierarchy is
                // already set.
                if (breakoutDefinition != null && breakoutDefinition.HierarchyUniqueName != null && breakoutDefinition.MemberSelections.Count > 0)
                {
                    //pre-populate the values
                    ViewModel.SetSelection(breakoutDefinition.MemberSelections.First());

                }


                // Called last, after the view model has been replaced, so the new model receives
                // the connection.
                SetConnection(connection);
            }
            return JsonConvert.SerializeObject("ok");
        }

        /// <summary>
        /// Prefers the last dimension on the columns axis, then the last on the rows axis. It
        /// returns null when both axes are empty, for example when the report has no dimensions on
        /// either axis.
        /// </summary>
        private string GetDefaultHierarchy(Report report)
        {
            string hierarchyToSelect = null;
            if (report.Axes[Ax.Columns].Dimensions.Count > 0)
            {
                hierarchyToSelect = report.Axes[Ax.Columns].Dimensions.Last().UniqueName;
            }
            else if (report.Axes[Ax.Rows].Dimensions.Count > 0)
            {
                hierarchyToSelect = report.Axes[Ax.Rows].Dimensions.Last().UniqueName;
            }
            return hierarchyToSelect;
        }



    }


}
