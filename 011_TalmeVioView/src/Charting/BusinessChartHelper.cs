/*
 * Builds the self-contained HTML page for a business chart and supplies the waterfall arithmetic
 * behind it. GetHtml fills four placeholders in an HTML template resource with inlined scripts and
 * styles, the locale setting, the rendered web control and the caller's chart script. Subclasses
 * provide resource access and any extra script. The static methods convert point types to and from
 * letter codes and sign the values. They also build running waterfall totals, turn them into
 * start-and-value pairs for each bar, and derive the axis extent from those pairs. Point types can
 * also be inferred from the parent links in a single axis member list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;
using TalmeVio.Data;
using TalmeVio.Model;
using static TalmeVio.Model.BusinessChart;
using TalmeVio.Model.Charting;
using TalmeVio.Model.Charting.JSCharting;

namespace TalmeVio.View.Charting
{
    /// <summary>
    /// Subclasses decide where resources come from; this class only arranges them into the page.
    /// </summary>
    public abstract class BusinessChartHelper
    {
        protected abstract string GetResourceString(string resource);
        protected abstract byte[] GetResourceData(string file);

        protected abstract void WriteAdditionalScript(StringBuilder supportHtml);

        public abstract void RegisterScriptLocalisables(StringBuilder supportHtml);

        /// <summary>
        /// Placeholders are replaced in a fixed order, and the chart data comes last, after every
        /// script it can depend on has been inlined above it.
        /// </summary>
        public string GetHtml(string localename, System.Web.UI.Control ctrl, string JScriptBlock)
        {
            string html = GetResourceString("BusinessCharts/ExcelBusinessChart.html");

            string chartSupport = "";

            // Provider files are read from the NewSmallMultiples resource folder, whatever the
            // provider's own layout.
            foreach (string chartSupportFile in JSChart.GetProviderFiles(ChartProviders.Fusion))
            {
                chartSupport += $"<script>{GetResourceString("NewSmallMultiples/" + chartSupportFile)}</script>";
            }

            chartSupport += $"<script>{GetResourceString("BusinessCharts/StaticMethods.js")} </script>";
            chartSupport += $"<script>{GetResourceString("BusinessCharts/Title.js")} </script>";
            

            html = html.Replace("<!--CHARTPROVIDER-->", chartSupport);


            // SupportFiles builds a new array on each read, so the order below is the script load
            // order; the jQuery files come before the scripts listed after them.
            string[] files = SupportFiles;

            StringBuilder supportHtml = new StringBuilder();

            foreach (string file in files)
            {
                supportHtml.AppendLine($"<script>{GetResourceString(file)}</script>");
            }

            supportHtml.AppendLine("<script>");
            // Creates the settings object only if no earlier script has defined it, so the locale
            // can be set on it.
            supportHtml.AppendLine($"if(!TalmeVio.Settings){{ TalmeVio.Settings = {{}}; }};");
            supportHtml.AppendLine($"TalmeVio.Settings.Locale = \"{localename}\";");

            Tuple<string, string>[] images =
{
            };

            foreach (var vers in images)
            {
                supportHtml.AppendLine($"{vers.Item1} = \"data:image/png;base64,{Convert.ToBase64String(GetResourceData(vers.Item2))}\";");
            }

            supportHtml.AppendLine("</script>");

            string[] additionalSupports = {                
            };

            foreach (string file in additionalSupports)
            {
                supportHtml.AppendLine($"<script>{GetResourceString(file)}</script>");
            }

            // Localisable strings are added after the settings block and before the styles, so
            // they sit in the same support block as the scripts.
            RegisterScriptLocalisables(supportHtml);

            string[] styles = {
                    "BusinessCharts/ExcelBusinessChart.css",
                    "BusinessCharts/TalmeVio.Charting.min.css"
                };

            foreach (string file in styles)
            {
                supportHtml.AppendLine($"<style>{GetResourceString(file)}</style>");
            }

            // Subclass script is appended last, after every built-in script and style.
            WriteAdditionalScript(supportHtml);
            html = html.Replace("<!--SUPPORTFILES-->", supportHtml.ToString());

            // The control is rendered to markup on the server and inserted as static HTML.
            html = html.Replace("<!--WEBCONTROLS-->", GetHtml(ctrl));

            html = html.Replace("<!--CHARTDATA-->", $"<script>{JScriptBlock}</script>");

            return html;
        }

        internal static string[] SupportFiles => new string[] {
                    "NewSmallMultiples/jquery-3.6.1.min.js",
                    "NewSmallMultiples/jquery-migrate-3.4.0.min.js",
                    "NewSmallMultiples/jquery-migrate-talmevio.min.js",
                    "NewSmallMultiples/TalmeVio.Web.js",
                    "NewSmallMultiples/TalmeVio.Chart.js",
                    "BusinessCharts/StaticMethods.js",

                    "BusinessCharts/BusinessChart.js"
                };


        /// <summary>
        /// Renders the control through an HtmlTextWriter into a string buffer; both writers are
        /// disposed before the text is read.
        /// </summary>
        private string GetHtml(Control ctrl)
        {

            StringBuilder sb = new StringBuilder();
            using (System.IO.StringWriter sw = new System.IO.StringWriter(sb))
            {
                using (System.Web.UI.HtmlTextWriter hw = new System.Web.UI.HtmlTextWriter(sw))
                {
                    ctrl.RenderControl(hw);
                }
            }
            string html = sb.ToString();

            return html;
        }

        /// <summary>
        /// Encodes at most two letters: R or E, then S or T. Revenue wins over Expense and Subtotal
        /// over Total, so Revenue|Total|Subtotal becomes "RS" and None becomes "".
        /// </summary>
        public static string GetPointType(TalmeVio.Model.BusinessChart.PointTypes ptType)
        {
            StringBuilder sb = new StringBuilder();
            if (ptType.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Revenue))
                sb.Append("R");
            else if (ptType.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Expense))
                sb.Append("E");

            if (ptType.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Subtotal))
                sb.Append("S");
            else if (ptType.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Total))
                sb.Append("T");

            return sb.ToString();
        }

        /// <summary>
        /// Letters are read left to right in any case, and unknown characters are ignored. R and E
        /// clear each other, so "ER" gives Revenue. S sets both Total and Subtotal, so "S" and "TS"
        /// both decode to Total|Subtotal.
        /// </summary>
        public static TalmeVio.Model.BusinessChart.PointTypes GetPointType(string type)
        {
            TalmeVio.Model.BusinessChart.PointTypes ptType = TalmeVio.Model.BusinessChart.PointTypes.None;
            for (int i = 0; i < type.Length; i++)
            {
                switch (type[i])
                {
                    case 'R':
                    case 'r':
                        ptType &= ~TalmeVio.Model.BusinessChart.PointTypes.Expense;
                        ptType |= TalmeVio.Model.BusinessChart.PointTypes.Revenue;
                        break;
                    case 'E':
                    case 'e':
                        ptType &= ~TalmeVio.Model.BusinessChart.PointTypes.Revenue;
                        ptType |= TalmeVio.Model.BusinessChart.PointTypes.Expense;
                        break;
                    case 'T':
                    case 't':
                        ptType |= Model.BusinessChart.PointTypes.Total;
                        break;
                    case 'S':
                    case 's':
                        ptType |= (Model.BusinessChart.PointTypes.Total | Model.BusinessChart.PointTypes.Subtotal);
                        break;
                }
            }
            return ptType;
        }

        /// <summary>
        /// Negates the value when an expense is shown with sign "+" or a non-expense with sign "-".
        /// For example, expense 30 with expenseSign "+" becomes -30. A null value stays null.
        /// </summary>
        private static double? GetSignedValue(double? val, TalmeVio.Model.BusinessChart.PointTypes pt, string expenseSign, string revenueSign)
        {
            if (pt.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Expense) ? expenseSign == "+" : revenueSign == "-")
                return -val;
            else
                return val;
        }

        /// <summary>
        /// Running waterfall totals: a plain total resets the sum to its own value, a subtotal
        /// records the sum without changing it, and any other point adds its signed value. Only the
        /// first min(values, types) indices are filled; the rest stay null.
        /// </summary>
        public static double?[] GetTotalsForWaterfall(double?[] values, TalmeVio.Model.BusinessChart.PointTypes[] types, string expenseSign, string revenueSign)
        {
            double?[] actualTotals = new double?[values.Length];

            // Example: values [100, 30, 70], types [Revenue, Expense, Total|Subtotal], expenseSign
            // "+" and revenueSign "+" give totals [100, 70, 70].
            double? sum = 0;
            for (int i = 0; i < values.Length && i < types.Length; i++)
            {
                TalmeVio.Model.BusinessChart.PointTypes type = types[i];
                if (!type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Subtotal))
                {
                    if (type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Total))
                        sum = values[i] ?? 0;
                    else
                        sum += GetSignedValue(values[i] ?? 0, type, expenseSign, revenueSign);
                }
                actualTotals[i] = sum;
            }
            return actualTotals;
        }

        /// <summary>
        /// Returns [start, value] for each bar, and the bar runs from start to start plus value.
        /// Using the example above, the pairs are [0,100], [100,-30] and [0,70], so the subtotal is
        /// drawn up from zero to the running total.
        /// </summary>
        public static double?[][] GetWaterfallStartAndValues(double?[] values, TalmeVio.Model.BusinessChart.PointTypes[] types, string expenseSign, string revenueSign)
        {
            double?[] actualTotals = GetTotalsForWaterfall(values, types, expenseSign, revenueSign);

            double?[][] startAndValues = new double?[values.Length][];
            for (int i = 0; i < values.Length; i++)
            {
                // Indices beyond the types array are treated as None, which makes them ordinary
                // points.
                TalmeVio.Model.BusinessChart.PointTypes type = i < types.Length ? types[i] : TalmeVio.Model.BusinessChart.PointTypes.None;

                double startValue;

                double? value = GetSignedValue(values[i], type, expenseSign, revenueSign);

                // The first bar and each plain total stand on zero; the others continue from the
                // previous running total.
                if (i == 0 || (type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Total) && !type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Subtotal)))
                    startValue = 0;
                else
                {
                    startValue = actualTotals[i - 1] ?? 0;
                    // A subtotal bar ends at the running total, so its start is moved back by its
                    // own value: 70 - 70 = 0.
                    if (type.HasFlag(TalmeVio.Model.BusinessChart.PointTypes.Subtotal))
                        startValue -= value ?? 0;
                }

                startAndValues[i] = new double?[] { startValue, value };
            }
            return startAndValues;
        }

        /// <summary>
        /// Decodes the letter codes first and returns them with the pairs, so callers get the same
        /// types that produced the values.
        /// </summary>
        public static (double?[][], TalmeVio.Model.BusinessChart.PointTypes[]) GetWaterfallValuesAndTypes(double?[] values, string[] types, string expenseSign, string revenueSign)
        {
            var cleanTypes = types.Select(GetPointType).ToArray();
            var vals =  GetWaterfallStartAndValues(values, cleanTypes, expenseSign, revenueSign);
            return (vals, cleanTypes);
        }

        /// <summary>
        /// Every bar contributes both ends, so for the example pairs Update receives 0, 100, 100,
        /// 70, 0 and 70. Null starts and values count as 0.
        /// </summary>
        public static MinMax GetWaterfallMinMax(double?[][] startAndValues)
        {
            MinMax mm = new MinMax();
            foreach (var val in startAndValues)
            {
                double start = val[0] ?? 0;
                double end = start + (val[1] ?? 0);


                mm.Update(start);
                mm.Update(end);
            }
            return mm;
        }

        /// <summary>
        /// Returns null unless there is exactly one member list with parent properties. An empty
        /// list therefore also returns null before the last-member step.
        /// </summary>
        public static TalmeVio.Model.BusinessChart.PointTypes[] GetPointTypesFromMembers(DataEngine de, Connection conn, List<MemberInfoList> axisMembers)
        {
            if (conn == null || axisMembers == null || axisMembers.Count != 1)
                return null;

            MemberInfoList list = axisMembers[0];
            // Uses the key of the first member property ending in "[PARENT_UNIQUE_NAME]" as the
            // parent lookup key for the whole list.
            var hierarchyName = list.Where(mem => mem.Props != null).Select(mem => (mem, parentprop: mem.Props.FirstOrDefault(p => p.Key.EndsWith("[PARENT_UNIQUE_NAME]")).Key)).Where(a=> a.parentprop != null).Select(a=> a.parentprop).FirstOrDefault();
            if (hierarchyName == null)
                return null;

            PointTypes[] ptTypes = new PointTypes[list.Count];
            MemberInfo previousMember = default;
            for (int i = 0; i < list.Count; i++)
            {
                // Every member starts as Revenue, so no member is typed as an expense here.
                var pts = PointTypes.Revenue;
                MemberInfo mi = list[i];

                // A member that directly follows one of its own children closes that group and
                // becomes a subtotal. For example, Jan, Feb and Q1 mark Q1, because Feb's parent
                // is Q1.
                if (previousMember.Props != null && previousMember.Props.TryGetValue(hierarchyName, out string parentName) && mi.UniqueName == parentName)
                {
                    pts |= (PointTypes.Total | PointTypes.Subtotal);
                }

                ptTypes[i] = pts;
                previousMember = mi;
            }


            var lastMem = list[list.Count - 1];
            if (lastMem.LevelNumber == 0)
            {
                if (de.GetProviderSupportsProp(conn, "MEMBER_TYPE"))
                {
                    int mt = int.Parse(de.GetMemberProp(conn, previousMember.UniqueName, "MEMBER_TYPE"), System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    de.GetHierProp(conn, list.UniqueName, "ALL_MEMBER");
                }
                // A level-0 last member is treated as the grand total: with Subtotal removed it
                // becomes a plain total, which resets the running sum and is drawn from zero.
                ptTypes[list.Count - 1] &= ~TalmeVio.Model.BusinessChart.PointTypes.Subtotal;
            }
            
            return ptTypes;
        }

    }
}
