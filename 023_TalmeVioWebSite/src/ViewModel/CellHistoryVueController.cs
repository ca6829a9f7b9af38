/*
 * Adds a "/setupcellhistory" handler that points the cell-history view model at the OLAP
 * connection and the tuple members of one cell. The cell is given by required "x" and "y" query
 * values. The "type" value selects how the members are found: from the arguments of a lookup
 * formula, or from the comment tuple of a grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Model;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using Newtonsoft.Json;

namespace TalmeVio.Web.Site.ViewModel
{
    public class CellHistoryVueController : TalmeVio.ViewModel.VueControllers.CellHistoryVueController
    {
        public IExtensionContext Context { get; set; }

        public CellHistoryVueController(ApplicationContext ctx, CellHistoryViewModel vm, IVueController ctrl,IExtensionContext context)
            : base(ctx, vm, ctrl)
        {
            // The extension context passed here is later handed to the renderer event helper
            // during grid lookups.
            Handlers.Add("/setupcellhistory", args => SetUpCellHistory(args.parms));
            this.Context = context;
        }


        private string SetUpCellHistory(Dictionary<string, string> query)
        {
            Workbook book = _ctrl.GetWorkbook(query);
            var mvcBook = (_ctrl as VueController).GetMvcbook(query);
            
            TalmeVio.Data.Connection connection;
            string[] elements;
            string type;

            type = query["type"];
            //grid variables get initialised in the swith below so we have to leave them out herr.

            System.Drawing.Point coordinatePoint;
            // Both coordinates must be present. Int32.Parse still throws if either value is not an
            // integer.
            if(query.TryGetValue("x", out string valueX) && query.TryGetValue("y", out string valueY)){
                coordinatePoint = new Point(Int32.Parse(valueX), Int32.Parse(valueY));
            }else{
                throw new Exception("Invalid parameters for cell history setup. 'x' and 'y' coordinates are required.");
            }
            

            switch (type)
            {
                case "Formula":
                    {
                        var range = book.ActiveWorksheet.Cells[coordinatePoint];

                        // Evaluate the arguments
                        int connectionNumber;
                        string[] suppliedNames;
                        // The sniffer reads the formula's lookup or read/write arguments, and its
                        // last output becomes the member elements used for the history.
                        book.ArgumentSniffer.EvaluateXL3LookupOrRWArguments(range, out connectionNumber, out suppliedNames, out elements);
                        connection = book.Connections[connectionNumber];

                        break;
                    }

                case "Grid":
                // Any type other than "Formula", including a missing one, is treated as a grid and
                // needs a "guid" query value.
                default:
                    {
                        var guid = Guid.Parse(query["guid"]);
                        var grid = book.FindGrid(guid);

                        connection = grid.Report.Connection;
                        // The helper is attached only while GetCommentTuple runs and is disposed
                        // straight after, even if the call throws.
                        using (RendererEventHelper.AttachRendererEventHelper(mvcBook, null, Context))
                        {
                            elements = mvcBook.Controller.GetCommentTuple("Grid", coordinatePoint, guid).Select(mem => mem.Member).ToArray();
                        }
                        break;
                    }
            }
            
            // The connection and elements are always assigned by one of the two branches before
            // this call.
            ViewModel.SetOlapContext(connection, elements);

            return JsonConvert.SerializeObject("Cell history setup complete");
        }

    }
}
