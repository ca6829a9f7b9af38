/*
 * Assembles one self-contained HTML page for a chart by loading a template resource and replacing
 * its comment placeholders with inlined scripts, styles and images, the rendered control and the
 * caller's script block. Subclasses supply resource text and bytes, localisable strings and any
 * extra script, and GetHtml calls them while filling the support section. Scripts and styles are
 * inlined as text and images as base64 data URIs, so the page needs no further files except the
 * map control script added for Map charts.
 */
using System;
using System.IO;
using System.Text;
using System.Web.UI;
using TalmeVio.Model.Charting.JSCharting;
using static TalmeVio.Model.SmallMultipleChart;

namespace TalmeVio.View.Charting
{
    public abstract class JSChartHelper
    {
        public string GetHtml(ChartProviders chartProvider, CustomChartTypes customType, string localename, Control ctrl, string JScriptBlock)
        {
            // The template must contain the placeholders replaced below; string.Replace leaves the
            // page unchanged for any placeholder it lacks.
            string htmlFile = GetResourceString("NewSmallMultiples/newsmallmultiple.html");

            string newSCript = "";

            // The common script comes first, then the provider's own files in the order
            // JSChart.GetProviderFiles returns them, then the business chart and object-reader
            // scripts.
            newSCript += "<script>" + GetResourceString("JS/TalmeVio.TypescriptCommon.js") + " </script>";

            foreach (var s in JSChart.GetProviderFiles(chartProvider))
            {
                newSCript += "<script>" + GetResourceString("NewSmallMultiples/" + s) + " </script>";
            }

            newSCript += "<script>" + GetResourceString("BusinessCharts/StaticMethods.js") + " </script>";
            newSCript += "<script>" + GetResourceString("BusinessCharts/Title.js") + " </script>";
            newSCript += "<script>" + GetResourceString("NewSmallMultiples/ChartJS/TalmeVio.ChartJS.ObjectReader.js") + " </script>";

            htmlFile = htmlFile.Replace("<!--CHARTPROVIDER-->", newSCript);

            // Only Map charts get the external map control script; for other chart types the
            // placeholder stays in the page as an HTML comment.
            if (customType == CustomChartTypes.Map)
                htmlFile = htmlFile.Replace("<!--MAPPINGFILES-->", @"<script type='text/javascript' src='https://www.bing.com/api/maps/mapcontrol?key=YOUR_BING_MAPS_KEY'></script>");

            // jQuery comes before migrate, the UI library and the extensions, and these come
            // before the TalmeVio scripts that use them.
            var jsFilesToAdd = new[]
                    {
                        "NewSmallMultiples/jquery-3.6.1.min.js",
                        "NewSmallMultiples/jquery-migrate-3.4.0.min.js",
                        "NewSmallMultiples/jquery-migrate-talmevio.min.js",
                        "NewSmallMultiples/jquery-ui-1.13.2.min.js",
                        "NewSmallMultiples/jquery.talmevioextensions.js",
                        "NewSmallMultiples/TalmeVio.Web.js",
                        "NewSmallMultiples/TalmeVio.Chart.js",
                        "NewSmallMultiples/TalmeVio.NewSmallMultiples.js",
                        "NewSmallMultiples/date.format.js"
                    };

            var supportHtml = new StringBuilder();

            // Appended in array order, which keeps the load order stated above.
            foreach (string s in jsFilesToAdd)
            {
                supportHtml.AppendLine("<script>" + GetResourceString(s) + "</script>");
            }


            supportHtml.AppendLine("<script>");

            // The check guards only Settings, so the TalmeVio object must already exist from the
            // scripts appended above; the locale name is placed inside a double-quoted JavaScript
            // string as given.
            supportHtml.AppendLine("if(!TalmeVio.Settings){ TalmeVio.Settings = {}; };");
            supportHtml.AppendLine("TalmeVio.Settings.Locale = \"" + localename + "\";");

            var images = new[]
            {
                            Tuple.Create("TalmeVio.Chart.Images.ZoomReset", "ZoomReset.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationFirst", "start32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationPrev", "rewind32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationPlay", "play32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationPause", "pause32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationNext", "forward32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.AnimationLast", "end32px.png"),
                            Tuple.Create("TalmeVio.Chart.Images.Back", "Back.png"),
                            Tuple.Create("TalmeVio.Chart.Images.BackDisabled", "BackDisabled.png"),
                            Tuple.Create("TalmeVio.Chart.Images.Forward", "Forward.png"),
                            Tuple.Create("TalmeVio.Chart.Images.ForwardDisabled", "ForwardDisabled.png"),
                            Tuple.Create("TalmeVio.Chart.Images.SelectAll", "selectall.png"),
                            Tuple.Create("TalmeVio.Chart.Images.Warning", "warning.png")
                        };

            // Each image becomes a global JavaScript assignment such as
            // TalmeVio.Chart.Images.ZoomReset = "data:image/png;base64,..."; whose bytes are read
            // through GetResourceData.
            foreach (var image in images)
            {
                supportHtml.AppendLine(image.Item1 + " = \"data:image/png;base64," + Convert.ToBase64String(GetResourceData(image.Item2)) + "\";");
            }

            supportHtml.AppendLine("</script>");

            string[] resourcesToAdd = new[]
            {
                            "NewSmallMultiples/ExcelNewSmallMultiple.js",
                        };


            foreach (string resource in resourcesToAdd)
            {
                supportHtml.AppendLine(
                    "<script>" +
                    GetResourceString(resource) +
                    "</script>");
            }

            // Localisable strings come after the chart scripts and before the CSS, and
            // WriteAdditionalScript runs last, so subclass output follows everything appended
            // before it.
            RegisterScriptLocalisables(supportHtml);

            string[] cssFilesToAdd = new[]
            {
                            "NewSmallMultiples/jquery-ui.min.css",
                            "NewSmallMultiples/ExcelNewSmallMultiple.css",
                            "NewSmallMultiples/TalmeVio.NewSmallMultiples.css"
                        };

            foreach (string s in cssFilesToAdd)
            {
                supportHtml.AppendLine("<style>" +
                    GetResourceString(s) +
                    "</style>");
            }

            WriteAdditionalScript(supportHtml);

            htmlFile = htmlFile.Replace("<!--SUPPORTFILES-->", supportHtml.ToString());
            htmlFile = htmlFile.Replace("<!--WEBCONTROLS-->", GetHtml(ctrl));
            // The caller's script block is wrapped in a script tag exactly as given, with no
            // escaping.
            htmlFile = htmlFile.Replace("<!--CHARTDATA-->", "<script>" + JScriptBlock + "</script>");

            return htmlFile;
        }

        public abstract void RegisterScriptLocalisables(StringBuilder supportHtml);

        /// <summary>
        /// Renders the control and its children to a string through an HtmlTextWriter over a
        /// StringBuilder; both writers are disposed before the text is read.
        /// </summary>
        private string GetHtml(Control ctrl)
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            {
                using(HtmlTextWriter htmlWriter = new HtmlTextWriter(sw))
                {
                    ctrl.RenderControl(htmlWriter);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Implementations return the raw bytes or text of a named resource, where the names are
        /// the relative paths used above.
        /// </summary>
        protected abstract byte[] GetResourceData(string file);
        protected abstract string GetResourceString(string resource);
        protected abstract void WriteAdditionalScript(StringBuilder supportHtml);
    }
}
