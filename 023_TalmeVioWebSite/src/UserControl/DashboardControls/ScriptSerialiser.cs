/*
 * Produces the client-side initial state of a dashboard sheet as plain objects for JSON
 * serialisation. WriteDashboardInit picks the current target from DiagonalSize and IsLandscape,
 * which must be set before it runs. It then writes the layout of every target, not only the
 * current one. Each layout comes from WriteDashboardLayout, which lists the grid cell of each
 * item, or a hidden flag, plus the fixed column and row sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;

// third-party
using Newtonsoft.Json;

// Internal
using TalmeVio.Core;
using TalmeVio.Model;
using TalmeVio.Collections;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;
using System.Dynamic;
using TalmeVio.Web.Extensions;

// Internal aliases
using System.Web;

namespace TalmeVio.Web.Site.UserControl.DashboardControls
{
    public class ScriptSerialiser : SpreadsheetControls.ScriptSerialiser
    {
        public bool IsLandscape { get; set; }
        public double DiagonalSize { get; set; }

        public ScriptSerialiser(MvcWorkbook mvcBook, SpreadsheetViewState ssvState) : base(mvcBook, ssvState) { }

        /// <summary>
        /// Returns an object shaped as Layout (currentTarget, targets) plus SheetBackColor, which
        /// is null when the sheet colour is Empty or transparent.
        /// </summary>
        protected override object WriteDashboardInit()
        {
            dynamic outer = new ExpandoObject();
            dynamic root = new ExpandoObject();
            outer.Layout = root;
            Dashboard dash = Book.ActiveWebSheet.Dashboard;
            DashboardTarget target = dash.GetTarget(DiagonalSize, IsLandscape);
            root.currentTarget = target.TargetID;

            root.targets = dash.Targets.Select(t => WriteDashboardLayout(dash, t)).ToArray();
            outer.SheetBackColor = (dash.BackColour == Color.Empty || dash.BackColour.IsTransparent()
                ? null
                : ColorTranslator.ToHtml(dash.BackColour));

            return outer;
        }

        /// <summary>
        /// Builds one target's entry: its id, its orientation and the visible column and row counts
        /// from DashboardBuilder, its lower and upper range, the item layout keyed by item Guid,
        /// and its fixed columns and rows.
        /// </summary>
        private object WriteDashboardLayout(Dashboard dash, DashboardTarget tgt)
        {
            // Use DashboardBuilder to calculate layout, because the XLC2 algorithm allows non-standard layout and the HTML5 layout does not.
            Size visSz = new TalmeVio.View.DashboardBuilder(tgt, 100f, 100f).GetVisibleSize();

            var res = new Dictionary<string, object> {
                { "tgtid", tgt.TargetID},
                { "islandscape", tgt.IsLandscape},
                { "viscols", visSz.Width},
                { "visrows", visSz.Height},
                { "lower", tgt.LowerRange},
                { "upper", tgt.UpperRange}
            };
            var layoutObj = new Dictionary<string, object>();
            res["layout"] = layoutObj;
            foreach (DashboardItem item in dash.Items)
            {
                DashboardItemConfig cfg = item.GetConfig(tgt.TargetID);

                // A hidden item keeps its Guid key but carries only the hidden flag, with no
                // position.
                if (cfg.Hidden)
                {
                    layoutObj.Add(item.Guid.ToString(), new Dictionary<string, object>
                {
                    {"hidden", true }
                });
                }
                else
                {
                    layoutObj.Add(item.Guid.ToString(), new Dictionary<string, object>
                {
                    {"col", cfg.Column},
                    {"colspan", cfg.ColumnSpan},
                    {"row", cfg.Row},
                    {"rowspan", cfg.RowSpan},
                });
                }
            }

            res["fixedcols"] = WriteFixedDash(tgt.FixedColumns);
            res["fixedrows"] = WriteFixedDash(tgt.FixedRows);
            return res;
        }

        /// <summary>
        /// JSON object keys are strings, so int keys are written with the invariant culture: {3:
        /// 120} becomes {"3": 120}.
        /// </summary>
        private static object WriteFixedDash(SerialisableDictionary<int, int> fixedItems)
        {
            return fixedItems.ToDictionary(x => x.Key.ToString(CultureInfo.InvariantCulture), x => x.Value);
        }

        /// <summary>
        /// Both chart types always return true here, for every chart.
        /// </summary>
        protected override bool SubmitOnClick(SmallMultipleChart smc) { return true; }
        protected override bool SubmitOnClick(Treemap smc) { return true; }

        /// <summary>
        /// Wraps the single chart in an array and reuses the list-based initialiser.
        /// </summary>
        public List<object> WriteSmallMultipleInit(SmallMultipleChart chart)
        {
            return WriteSmallMultiplesInit(new SmallMultipleChart[] { chart });
        }
    }
}
