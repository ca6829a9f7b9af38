/*
 * Registers a handler that replaces every pending offline grid write with edits decoded from one
 * string. Each edit names a sheet, a grid and a cell offset from that grid's data origin. Its new
 * value is stored as a double, as text when the connection supports text writeback, or otherwise
 * as null. A value tuple is then built from the new and current values, using the grid's spread
 * method and weight expression, and queued on that grid's OfflineWrites.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Model;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site;
using Newtonsoft.Json;

namespace TalmeVio.Web.Site.ViewModel
{
    public class WritebackVueController : TalmeVio.ViewModel.VueControllers.WritebackVueController
    {
        public WritebackVueController(ApplicationContext ctx, IVueController ctrl) : base (ctx, ctrl)
        {
            Handlers.Add("/setgridwritesfromstring", (args) => SetGridWritesFromString(args.parms));
        }

        /// <summary>
        /// Takes the "edits" and workbook entries from the query. A missing "edits" key throws
        /// KeyNotFoundException. An edit with too few parts, or with a location part that is not an
        /// integer, makes the indexing or Convert.ToInt32 throw.
        /// </summary>
        private string SetGridWritesFromString(Dictionary<string, string> query)
        {
            var edits = query["edits"];

            var wb = _ctrl.GetWorkbook(query);

            var wbControl = new WebBookController(wb as Mvc.Model.WebBook);
            wbControl.Context = (IContext)((VueController)_ctrl).Context;

            // Existing writes are cleared before parsing, so an empty or missing edits string
            // leaves no offline writes queued.
            RemoveAllGridWrites();

            if (!string.IsNullOrEmpty(edits))
            {
                // Edits are separated by the character with code 1. Inside each edit, the
                // character with code 2 separates "sheet,grid,column,row" from the value. For
                // example, "0,1,2,3", then code 2, then "42" means sheet 0, grid 1, column offset
                // 2, row offset 3 and value 42.
                foreach (var edit in edits.Split(Convert.ToChar(1)))
                {
                    var parts = edit.Split(Convert.ToChar(2));
                    var location = parts[0].Split(',');
                    var sht = Convert.ToInt32(location[0]);
                    var grid = Convert.ToInt32(location[1]);
                    var offsetColumn = Convert.ToInt32(location[2]);
                    var offsetRow = Convert.ToInt32(location[3]);
                    var newValue = parts[1];

                    double parsedNewValue;

                    object targetValue = null;
                    // Parsed with NumberStyles.Any in the workbook's culture, so group and
                    // currency symbols are accepted.
                    if (Double.TryParse(newValue, NumberStyles.Any, wb.CurrentCulture, out parsedNewValue))
                    {
                        targetValue = parsedNewValue;
                    }
                    else
                    {
                        // Non-numeric input is kept as text only if the connection supports text
                        // writeback. Otherwise targetValue stays null.
                        if (DatabaseCapabilities.Enabled(dhl.DataEngine, wb.Worksheets[sht].Grids[grid].Report.Connection, DatabaseCapabilities.Capabilities.WritebackText))
                        {
                            targetValue = newValue.ToString();
                        }
                    }

                    var sheet = wb.Worksheets[sht];
                    var modelGrid = sheet.Grids[grid];

                    Point dataOrigin = modelGrid.GetDataOrigin();
                    // The column offset moves along X and the row offset along Y from the grid's
                    // data origin, which locates the cell whose current value is read next.
                    dataOrigin.Offset(offsetColumn, offsetRow);

                    object currentValue = sheet.Cells[dataOrigin].Value;

                    var tuples = wbControl.CreateValueTuple(modelGrid, offsetColumn, offsetRow, targetValue, currentValue, modelGrid.WritebackOptions.SpreadMethod, modelGrid.WritebackOptions.WeightExpression);
                    // The raw location string is stored with the tuple.
                    tuples.Location = parts[0];

                    modelGrid.OfflineWrites.Add(tuples);
                }
            }

            // Serialises the string "ok", so the response body is the JSON string literal "ok".
            return JsonConvert.SerializeObject("ok");
        }

        private void RemoveAllGridWrites()
        {
            // Clears the OfflineWrites of each grid used as a key in GridWrites.
            foreach (var item in GridWrites)
            {
                item.Key.OfflineWrites.Clear();
            }
        }

        protected override void UpdateValue(Worksheet sheet, TalmeVio.Data.ValueTuple tuple, object newValue)
        {
        }
    }
}
