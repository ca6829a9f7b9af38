/*
 * Serves a viewport's settings to a Vue front end through route handlers that return JSON strings.
 * The constructor registers four routes: one reads the view model into a flat object, one lists
 * the worksheets' usable floating objects as a tree, one writes incoming JSON back onto
 * ViewModel.Viewport, and one refreshes the view. The view model and the optional insert-at
 * RangeViewModel are shared state, read by the get routes and written by the set route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TalmeVio.Excel.Model.Customers;
using TalmeVio.Excel.Model.Shapes;
using TalmeVio.Model;
using TalmeVio.Model.Shapes;
using TalmeVio.Resources;
using TalmeVio.ViewModel;
using Range = TalmeVio.Model.Range;
using ViewportViewModel = TalmeVio.ViewModel.ViewportViewModel;

namespace TalmeVio.Excel.UserInterface.Vue.VueControllers
{
    public class ViewportVueController : ViewModel.VueControllers.VueController
    {
        public ViewportViewModel ViewModel { get; set; }

        /// <summary>
        /// This reads through InsertAtRangeViewModel, so it needs the constructor to have received
        /// a non-null range.
        /// </summary>
        public Range InsertAt => InsertAtRangeViewModel.Range;

        public RangeViewModel InsertAtRangeViewModel { get; set; }

        public ViewportVueController(ApplicationContext ctx, ViewportViewModel vm, Range range) : base(ctx, new VueController(ctx))
        {
            ViewModel = vm;
            // With no range, InsertAtRangeViewModel stays null and GetViewportJson sends insertAt
            // as null.
            if (range != null)
            {
                InsertAtRangeViewModel = new RangeViewModel(dhl, range, true, null);
            }

            // Each route key maps to a handler returning a JSON string. Only the set route reads
            // args.incomingJson.
            Handlers.Add("/getviewportdef", args => GetViewportDef());
            Handlers.Add("/getfloatingobjects", args => GetFloatingObjectTreeView());
            Handlers.Add("/setviewportdef", args => SetViewportDef(args.incomingJson));
            Handlers.Add("/refreshviewport", args => RefreshViewport());
        }

        private string GetViewportDef()
        {
            // The anonymous object from GetViewportJson is serialized as it is, so its property
            // names are the JSON keys the front end reads.
            dynamic setupParameters = GetViewportJson(ViewModel);
            return JsonConvert.SerializeObject(setupParameters);
        }

        public object GetViewportJson(ViewportViewModel v)
        {
            // A new RangeViewModel is built on every call for the viewport's range, passing false
            // where the insert-at one passed true. The insert-at view model, by contrast, persists
            // across calls.
            var variable = new RangeViewModel(dhl, v.Viewport.Range, false, null);

            // The viewport type is split into two flags for the client: Stretched gives fill true
            // and locked false, AspectLocked gives both true, and any other type gives both false.
            // SetViewportDef rebuilds the type from scaleToFit and lockAspectRatio. Colors go out
            // as HTML strings that SetViewportDef reads back with FromHtml.
            return new
            {
                variable = (object)GetRangeVariableJson(variable),
                type = v.Viewport.Type,
                floatingObject = new { sheetName = v.Viewport.FloatingObjectSheetName, objectId = v.Viewport.FloatingObjectID, type = v.Viewport.FloatingObjectType },
                name = v.Viewport.Name,
                placement = v.Viewport.Placement,
                fill = v.Viewport.Type == TalmeVio.Model.Viewport.Types.Stretched || v.Viewport.Type == TalmeVio.Model.Viewport.Types.AspectLocked,
                locked = v.Viewport.Type == TalmeVio.Model.Viewport.Types.AspectLocked,
                printObject = v.Viewport.PrintObject,
                borderColor = System.Drawing.ColorTranslator.ToHtml(v.Viewport.BorderColor),
                borderWidth = v.Viewport.BorderWidth,
                backColor = System.Drawing.ColorTranslator.ToHtml(v.Viewport.BackColor),
                alignment = new { h = v.Viewport.HorizontalAlignment, v = v.Viewport.VerticalAlignment },
                insertAt = InsertAtRangeViewModel == null ? null : (object)GetRangeVariableJson(InsertAtRangeViewModel),
                guid = v.Viewport.Guid.ToString(),
                top = v.Top,
                left = v.Left,
                caption = v.Caption
            };
        }

        /// <summary>
        /// Builds a tree in which each user worksheet is a node holding up to three groups: charts
        /// and pictures, small multiples, and treemaps. The response also carries the caption of
        /// the item matching the viewport's current FloatingObjectID. If several items match, the
        /// last one visited wins. If none match, the caption is an empty string.
        /// </summary>
        private string GetFloatingObjectTreeView()
        {
            List<object> treeViewItems = new List<object>();
            string caption = "";

            foreach(Excel.Model.Worksheet worksheet in dhl.Workbook.Worksheets.UserWorksheets) 
            {
                var worksheetChildItems = new List<object>();

                var chartItems = new List<object>();
                // Only shapes passing CanUseInViewport are listed, so other shapes never appear in
                // the tree.
                foreach (Excel.Model.Shapes.Shape shape in worksheet.Shapes.OfType<Excel.Model.Shapes.Shape>().Where(CanUseInViewport))
                {
                    // Non-picture shapes that pass the filter are tagged ChartsheetObject, and
                    // pictures are tagged WorksheetBackgroundImage. SetViewportDef later parses
                    // this type back from the client.
                    FloatingObjectTypes floatingObjectTypes = FloatingObjectTypes.ChartsheetObject;
                    if (shape.Type == TalmeVio.Model.Shapes.Types.Picture)
                    {
                        floatingObjectTypes = FloatingObjectTypes.WorksheetBackgroundImage;
                    }

                    chartItems.Add(new { value = shape.Name, display = shape.Name, enabled = true, sheetName = worksheet.Name, type = floatingObjectTypes });
                    // Shapes are matched to the current selection by name. Small multiples and
                    // treemaps below are matched by their Guid string instead.
                    if (ViewModel.Viewport.FloatingObjectID == shape.Name)
                    {
                        caption = shape.Name;
                    }
                }

                // An empty group is left out, but the worksheet node is still added even when none
                // of its groups have items.
                if (chartItems.Count > 0)
                {
                    worksheetChildItems.Add(new
                    {
                        display = TextResources.GetString("Excel Charts"),
                        items = chartItems,
                        opened = false
                    });
                }

                var smallMultiples = new List<object>();
                foreach (var smallMultiple in worksheet.SmallMultipleCharts)
                {
                    // The item's display text comes from GetCaption on the workbook, while its
                    // value is the Guid string that is stored as FloatingObjectID.
                    string captionSmallMultiple = smallMultiple.GetCaption(dhl.Workbook as Excel.Model.Workbook);
                    smallMultiples.Add(new { value = smallMultiple.Guid.ToString(), display = captionSmallMultiple, enabled = true, sheetName = worksheet.Name, type = FloatingObjectTypes.SmallMultipleChart });

                    if (ViewModel.Viewport.FloatingObjectID == smallMultiple.Guid.ToString())
                    {
                        caption = captionSmallMultiple;
                    }
                }

                if (smallMultiples.Count > 0)
                {
                    worksheetChildItems.Add(new
                    {
                        display = TextResources.GetString("Dynamic Charts"),
                        items = smallMultiples,
                        opened = false
                    });
                }

                var treeMaps = new List<object>();
                foreach (var treemap in worksheet.Treemaps)
                {
                    string captionTreemap = treemap.GetCaption(dhl.Workbook as Excel.Model.Workbook);
                    treeMaps.Add(new { value = treemap.Guid.ToString(), display = captionTreemap, enabled = true, sheetName = worksheet.Name, type = FloatingObjectTypes.Treemap });

                    if (ViewModel.Viewport.FloatingObjectID == treemap.Guid.ToString())
                    {
                        caption = captionTreemap;
                    }
                }

                if (treeMaps.Count > 0)
                {
                    worksheetChildItems.Add(new
                    {
                        display = TextResources.GetString("Treemaps"),
                        items = treeMaps,
                        opened = false
                    });
                }

                var node = new { display = worksheet.Name, items = worksheetChildItems, opened= false};
                treeViewItems.Add(node);
            }

            return JsonConvert.SerializeObject(new { caption = caption, data = treeViewItems });
        }

        private bool CanUseInViewport(Excel.Model.Shapes.Shape shp)
        {
            // A shape qualifies if it is a picture, or if the dravoDor.IsCMoreChart check on the
            // workbook accepts it.
            return shp.Type == TalmeVio.Model.Shapes.Types.Picture || dravoDor.IsCMoreChart(dhl.Workbook as Excel.Model.Workbook, shp);
        }

        private string SetViewportDef(string json)
        {
            // The range and the floating-object fields are cleared first, so switching between
            // range mode and floating-object mode leaves no stale values from the other mode.
            dynamic obj = JsonConvert.DeserializeObject<dynamic>(json);
            TalmeVio.Model.Viewport viewport = ViewModel.Viewport;
            viewport.Range = null;
            viewport.FloatingObjectSheetName = null;
            viewport.FloatingObjectID = null;

            if (Enum.ParseEnum<TalmeVio.Model.Viewport.Types>((string)obj.type) != TalmeVio.Model.Viewport.Types.FloatingObject)
            {
                RangeViewModel variableValue;
                // If CheckRange rejects the value, viewport.Range stays null from the clearing
                // above.
                if (CheckRange(obj.range, out variableValue))
                {
                    viewport.Range = variableValue.Range;
                }

                // scaleToFit and lockAspectRatio map back onto the type. For example, true and
                // false give Stretched, true and true give AspectLocked, and false gives Range
                // whatever lockAspectRatio says.
                if ((bool)obj.scaleToFit)
                {
                    if ((bool)obj.lockAspectRatio)
                    {
                        viewport.Type = TalmeVio.Model.Viewport.Types.AspectLocked;
                    }
                    else
                    {
                        viewport.Type = TalmeVio.Model.Viewport.Types.Stretched;
                    }
                }
                else
                {
                    viewport.Type = TalmeVio.Model.Viewport.Types.Range;
                }
            }
            else
            {
                // In floating-object mode, the sheet name, id and type come from the tree item the
                // client picked in GetFloatingObjectTreeView.
                viewport.Type = TalmeVio.Model.Viewport.Types.FloatingObject;
                viewport.FloatingObjectSheetName = (string)obj.floatingObject.sheetName;
                viewport.FloatingObjectID = (string)obj.floatingObject.objectId;
                viewport.FloatingObjectType = Enum.ParseEnum<FloatingObjectTypes>((string)obj.floatingObject.type);
            }
            
            // These fields are set whichever mode was chosen. Each dynamic value is cast to the
            // needed type, and enums are parsed from their string names.
            viewport.Placement = Enum.ParseEnum<FloatingObjectPlacement>((string)obj.placement);
            viewport.BorderColor = System.Drawing.ColorTranslator.FromHtml((string)obj.borderColor);
            viewport.BorderWidth = (int)obj.borderWidth;
            viewport.BackColor = System.Drawing.ColorTranslator.FromHtml((string)obj.backColor);
            viewport.HorizontalAlignment = Enum.ParseEnum<CellFormat.HorizontalAlignments>((string)obj.alignment.h);
            viewport.VerticalAlignment = Enum.ParseEnum<CellFormat.VerticalAlignments>((string)obj.alignment.v);
            viewport.Name = (string)obj.name;
            viewport.PrintObject = (bool)obj.printObject;
            // This is called only after the type, range and floating-object fields are all
            // assigned.
            viewport.AttachSpreadsheetObjects(dhl.Workbook);

            // insertAt is optional. When it is present and valid, the existing insert-at view
            // model is updated in place rather than replaced.
            if (obj.insertAt != null)
            {
                RangeViewModel insertAtValue;
                if (CheckRange(obj.insertAt, out insertAtValue))
                {
                    InsertAtRangeViewModel.SetRange(insertAtValue.Range);
                }
            }

            viewport.Top = (float)obj.top;
            viewport.Left = (float)obj.left;
            ViewModel.Caption = null;

            // The reply is the string "ok" serialized as JSON, which means it arrives with its
            // quotes.
            return JsonConvert.SerializeObject("ok");
        }

        private string RefreshViewport()
        {
            ViewModel.Refresh(true,true);

            return JsonConvert.SerializeObject("ok");
        }
    }
}
