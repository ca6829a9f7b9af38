/*
 * Carries a widget's output values to worksheet cells and to other widgets. WidgetChanged passes
 * data to the widget, then turns each output into a single value plus an array with GetValues. The
 * array goes into the container's mapped output range. On dashboard sheets the output also feeds
 * matching inputs of widgets in the same category, and linked reports whose dimension uses a
 * dashboard selection are refreshed. DashboardControlActivated pulls the dashboard's active
 * members into widget inputs the container has not fixed. Methods that use _wc need the
 * constructor that takes a container.
 */
using System;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Model.Widgets;
using TalmeVio.Data;
using System.Dynamic;

namespace TalmeVio.Controller
{
    public class WidgetController
    {
        Workbook _book;
        WidgetContainer _wc;

        /// <summary>For the work that needs the book only (no single widget's container).</summary>
        public WidgetController(Workbook book) : this(book, null)
        {
        }

        public WidgetController(Workbook book, WidgetContainer wc)
        {
            _book = book;
            _wc = wc;
        }

        public void WidgetChanged(string data)
        {
            _wc.Widget.Changed(data);

            // The owning sheet is the one whose containers include this one; a container on no
            // sheet throws.
            var sheet = _book.Worksheets.Where(ws => ws.WidgetContainers.Contains(_wc)).FirstOrDefault();
            if (sheet == null)
                throw new Exception("Could not find Sheet for Widget");

            foreach (var o in _wc.Widget.Outputs)
            {
                object originalvalue = _wc.Widget.GetOutput(o.Name);

                object value;
                object[] values;

                GetValues(originalvalue, out value, out values);

                Range rng;
                // An output without a mapped range updates no cells but can still reach linked
                // widgets.
                if (_wc.OutputRanges.TryGetValue(o.Name, out rng))
                {
                    SetRangeValues(rng, values);
                }

                if (sheet.IsDashboard)
                {
                    UpdateLinkedWidgets(sheet, o, value, values);
                }
            }
        }

        private void UpdateLinkedWidgets(Worksheet sheet, WidgetParameter p, object value, object[] values)
        {
            foreach (var wc in sheet.WidgetContainers.Where(wc=>wc != _wc))
            {  
                // The current item is looked up again on each pass, although its key does not
                // change.
                var curItem = sheet.Dashboard.Items[_wc.Guid];
                var item = sheet.Dashboard.Items[wc.Guid];

                // Only widgets whose dashboard items share a category with this one receive the
                // output.
                if (Dashboard.CategoriesMatch(curItem, item))
                {                    
                    var param = wc.Widget.Inputs.FirstOrDefault(inp => inp.Name == p.Name);

                    if (param != null)
                    {
                        // This should relate to a hierarchy name input or similar.  If it's set on the widget, ignore
                        if (!wc.Inputs.ContainsKey(p.Name))
                        {
                            SetWidgetInput(wc, param, value, values);
                        }
                    }
                }
            }

            // Each dashboard item with a linked report is refreshed when that report has a
            // dimension named like the output and any member selection drawn from the dashboard.
            foreach (var item in sheet.Dashboard.Items)
            {
                Dimension dim;
                if ((item.LinkedReport != null)
                    && item.LinkedReport.Report.TryFindDimension(p.Name, out dim))
                {
                    if (dim.MemberSelections.Any(sel => sel.Item is DashboardSelectionItem))
                    {
                        _book.RefreshObject(item.LinkedReport);
                    }
                }
            }
        }

        static void SetWidgetInput(WidgetContainer wc, WidgetParameter input, object value, object[] values)
        {
            // Multi-value inputs receive the whole array, and the others receive only the first
            // element.
            if (input.MultiValue)
            {
                wc.Widget.SetInput(input.Name, values);
            }
            else
            {
                wc.Widget.SetInput(input.Name, value);
            }
        }

        public static void GetValues(object originalvalue, out object value, out object[] values)
        {
            // 5 gives value 5 and values [5]; int[] {1,2} is copied into object[] {1,2} with value
            // 1; an empty array gives value null and values []; null gives value null and values
            // [null].
            Array array = originalvalue as Array;
            if (array == null)
            {
                value = originalvalue;
                values = new object[] { value };
            }
            else
            {
                // An object[] is used as it is rather than copied, so values shares it with the
                // widget's output.
                if (originalvalue.GetType() == typeof(object[]))
                    values = (object[])originalvalue;
                else
                {
                    values = new object[array.Length];
                    Array.Copy(array, values, array.Length);
                }

                if (values.Length == 0)
                    value = null;
                else
                    value = values[0];
            }
        }

        static void SetRangeValues(Range rng, object[] vals)
        {
            // Clearing first leaves cells beyond the last value empty; values beyond the range's
            // cell count are dropped.
            rng.ClearContents();
            int i = 0;
            foreach (var r in rng)
            {
                if (i >= vals.Length)
                    return;

                r.Value = vals[i];
                ++i;
            }
        }

        public void DashboardControlActivated(Worksheet sheet, DashboardItem item)
        {
            foreach (var di in sheet.Dashboard.Items.Where(i => i.ContainedObject is WidgetContainer))
            {
                WidgetContainer wc = (WidgetContainer)di.ContainedObject;
                
                // Inputs the container already sets are skipped, so explicit settings win over
                // dashboard selections.
                foreach (var p in wc.Widget.Inputs.Where(i => !wc.Inputs.ContainsKey(i.Name)))
                {
                    // Only inputs named after a hierarchy that the activated item holds are
                    // updated.
                    if (sheet.Dashboard.HasHierarchy(item, p.Name))
                    {
                        object originalvalue = sheet.Dashboard.GetActiveMembers(p.Name, di).ToArray();

                        object value;
                        object[] values;

                        GetValues(originalvalue, out value, out values);

                        SetWidgetInput(wc, p, value, values);
                    }
                }
            }
        }
    }
}
