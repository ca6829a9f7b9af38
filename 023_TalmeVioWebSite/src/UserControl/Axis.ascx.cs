/*
 * Abstract base for an axis user control. Each subclass supplies its background and direction
 * settings, its axis type and its dimension list, and implements Clear, LoadAxis, which reads a
 * Report definition, and ProcessAxis, which works against a web book controller and a grid. The
 * static AxisDescription turns an Axes value into its display label.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl
{
    public abstract class Axis : WebControls.UserControl
    {
        public abstract string BgImageUrl { get; set; }
        public abstract string BgImageRepeat { get; set; }
        public abstract string BgColor { get; set; }
        public abstract TalmeVio.Data.ReportDefinition.Axes AxisType { get; set; }
        public abstract string Direction { get; set; }
        
        public abstract List<TalmeVio.Data.ReportDefinition.Dimension> Dimensions { get; }
        public abstract void Clear();
        public abstract void LoadAxis(TalmeVio.Data.ReportDefinition.Report rep);
        public abstract void ProcessAxis(IWebBookController controller, TalmeVio.Model.Grid grd);

        /// <summary>
        /// The labels do not always match the enum names: Pages gives "Headers", X gives "Unused"
        /// and Unused gives "Hidden". Any Axes value not listed here throws.
        /// </summary>
        public static string AxisDescription(TalmeVio.Data.ReportDefinition.Axes axis)
        {
            switch (axis)
            {
                case TalmeVio.Data.ReportDefinition.Axes.Pages:
                    return "Headers";
                case TalmeVio.Data.ReportDefinition.Axes.Columns:
                    return "Columns";
                case TalmeVio.Data.ReportDefinition.Axes.Rows:
                    return "Rows";
                case TalmeVio.Data.ReportDefinition.Axes.X:
                    return "Unused";
                case TalmeVio.Data.ReportDefinition.Axes.Unused:
                    return "Hidden";
                default:
                    throw (new Exception("Unknown Axis"));
            }
        }
    }
}
