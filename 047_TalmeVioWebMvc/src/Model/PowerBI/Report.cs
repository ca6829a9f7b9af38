/*
 * Extends the base Power BI report with web display state. It adds a floating bounding rectangle
 * and z-order, filter values with a flag marking them as updated, and the name of a page to make
 * active.
 */
using TalmeVio.Extensions;
using System;
using System.Xml.Serialization;
using TalmeVio.Collections;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.PowerBI.Json;


namespace TalmeVio.Web.Mvc.Model.PowerBI
{
    /// <summary>
    /// This structure holds an individual Report
    /// </summary>
    public class Report : TalmeVio.Model.PowerBI.Report, IFloatingWebObject, TalmeVio.Model.IFloatingObject, IDisplayObject
    {
        public RectangleF BoundingRectangle { get; set; }

        public Int32 ZIndex { get; set; }

        public bool FiltersUpdated { get; set; }

        public Filter[] FilterValues { get; set; }

        public string SetActivePageTo { get; set; }
    }
}
