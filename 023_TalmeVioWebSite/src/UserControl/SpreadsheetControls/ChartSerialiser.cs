/*
 * Renders one chart of a sheet as a positioned div holding an img element; a hidden chart writes
 * nothing, not even the base rendering. For histogram charts it first rewrites the chart's series
 * in place: the first series is bound to computed bins, and a Pareto result adds a secondary
 * percentage series. The image source is either an inline PNG data URI drawn now, or a renderer
 * page URL that is also recorded in the view state's image list. AddPositionAttributes converts
 * the chart's point geometry to pixels and handles a special docking case.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml.Linq;
using TalmeVio.Model;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.Charts;
using TalmeVio.View;
using SG = SpreadsheetGear;
using ST = SpreadsheetGear.Charts;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public class ChartSerialiser : FloatingObjectSerialiser
  {
    private WebChart m_Chart;
    private string m_SheetName;

    private int m_ChartIndex;

    private SpreadsheetViewState m_ssvState;

    // Carries the actual timeseries associated with this chart, in case of a TVR chart;
    // Carries null otherwise.
    private TalmeVio.Model.GridChart m_GridChart;

    public ChartSerialiser(WebBook Book, int Zoom, WebChart Chart, string SheetName, int ChartIndex, SpreadsheetViewState ssvState)
      : base(Book, Zoom)
    {
      m_Chart = Chart;
      m_SheetName = SheetName;

      m_ChartIndex = ChartIndex;

      m_ssvState = ssvState;
    }

    override protected IFloatingWebObject FloatingObject
    {
      get
      {
        return m_Chart;
      }
    }

    /// <summary>
    /// Gets or sets the BaseUrl used to get the correct profile directory for workbooks processed without a user session (e.g. Ribbon callbacks, Resource files available anonymously).
    /// </summary>
    public string BaseUrl { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
      WebSheet ws;
      Grid tvrChartGrid;
      if (m_Chart.Visible)
      {
        // When this returns true, tvrChartGrid supplies the GUID written into the container below.
        bool IsGridChart = Book.ChartIsGridChart(m_Chart, out ws, out tvrChartGrid, out m_GridChart);

        if (m_Chart.Histogram != null)
        {
          PrepareHistogram();
        }

        HtmlGenericControl imgcontainer = new HtmlGenericControl("div");
        // Without a BaseUrl the prefix is null and the renderer URL stays relative; e.g. BaseUrl
        // "/app" gives "/app/Webform/".
        string UrlPrefix = string.IsNullOrEmpty(BaseUrl) ? null : BaseUrl + "/Webform/";
        imgcontainer.EnableViewState = false;
        imgcontainer.ID = "Graph_Div_" + m_ChartIndex.ToString();
        imgcontainer.Attributes["ChartIndex"] = m_ChartIndex.ToString();
        // Lower-cased so the attribute reads true or false rather than True or False.
        imgcontainer.Attributes["IsGridChart"] = IsGridChart.ToString().ToLower();
        // The origin enum is written as its integer value.
        imgcontainer.Attributes["ChartOrigin"] = ((int)m_Chart.Origin).ToString();
        if (IsGridChart)
        {
          imgcontainer.Attributes["GridGuid"] = tvrChartGrid.Guid.ToString();
        }

        imgcontainer.Controls.Add(CreateSpreadsheetGearChartImage(UrlPrefix));

        AddPositionAttributes(imgcontainer);

        Controls.Add(imgcontainer);
        base.Render(writer);
      }
    }

    private void PrepareHistogram()
    {
      var chartInfo = Imaging.GetChartInfo(Book, m_SheetName, m_ChartIndex, m_Chart.RepeaterInfo);
      ST.IChart chart = chartInfo.Item3.Chart;

      // Need to throw uses multiple series out, and only select the first
      while (chart.SeriesCollection.Count > 1)
      {
        // Deleting from the end keeps the remaining indexes stable until only the first series is
        // left; e.g. three series delete index 2, then index 1.
        chart.SeriesCollection[chart.SeriesCollection.Count - 1].Delete();
      }
      ST.ISeries ser = chart.SeriesCollection[0];

      // The original formulas are captured only once, before the series is overwritten with
      // computed arrays, so later renders reuse them rather than the array literals. The leading =
      // is stripped, and a non-string value gives null.
      if (m_Chart.HistogramOriginalValues == null)
      {
        m_Chart.HistogramOriginalValues = (ser.Values as string)?.TrimStart('=');
        m_Chart.HistogramOriginalXValues = (ser.XValues as string)?.TrimStart('=');
      }

      IEnumerable<Tuple<string, double>> values2;
      // values holds the bins as label/value pairs; values2, when non-null, feeds the Pareto
      // percentage series below.
      var values = ChartBuilder.CalculateHistogramOrPareto(Book, chartInfo.Item1.Name, m_Chart.HistogramOriginalValues, m_Chart.HistogramOriginalXValues, m_Chart.Histogram, SG.ValueError.NA, out values2).ToArray();

      BindSeriesToData(ser, values);

      ST.IAxis mainYAxis = null;
      if (chart.HasAxis[ST.AxisType.Value, ST.AxisGroup.Primary])
      {
        mainYAxis = chart.Axes[ST.AxisType.Value, ST.AxisGroup.Primary];
      }

      //
      // If pareto, then we need to add an additional axis and series to convert the y-axis to a percentage
      // Chart axie seem to require ot be bound to a series, so we need to add a new series to add a new axis.
      //
      if (values2 != null)
      {
        values2 = values2.ToArray(); // Force execution
        ST.ISeries newSeries = chart.SeriesCollection.Add();
        newSeries.AxisGroup = ST.AxisGroup.Secondary;
        newSeries.ChartType = ST.ChartType.Line;
        ST.IAxis secondaryYAxis = chart.Axes[ST.AxisType.Value, ST.AxisGroup.Secondary];
        // The scale is fixed at 0 to 1 with a 0% format, so a cumulative fraction of 0.75 shows as
        // 75%.
        secondaryYAxis.MinimumScaleIsAuto = false;
        secondaryYAxis.MinimumScale = 0;
        secondaryYAxis.MaximumScaleIsAuto = false;
        secondaryYAxis.MaximumScale = 1;
        secondaryYAxis.TickLabels.NumberFormat = "0%";
        secondaryYAxis.MajorTickMark = secondaryYAxis.MinorTickMark = ST.TickMark.None;
        // Line styling is copied from the primary value axis only when the chart has one, so both
        // value axes match.
        if (mainYAxis != null)
        {
          secondaryYAxis.Format.Line.Visible = mainYAxis.Format.Line.Visible;
          secondaryYAxis.Format.Line.Weight = mainYAxis.Format.Line.Weight;
          secondaryYAxis.Format.Line.ForeColor.RGB = mainYAxis.Format.Line.ForeColor.RGB;
        }

        BindSeriesToData(newSeries, values2);
      }
    }

    private void BindSeriesToData(ST.ISeries ser, IEnumerable<Tuple<string, double>> data)
    {
      // Builds array-constant formulas joined by the workbook's list separator inside ={ and },
      // e.g. labels A and B with a comma separator give ={"A","B"}; the numbers are formatted in
      // the book's culture.
      ser.XValues = data.Select(d => "\"" + d.Item1 + "\"").Join(Book.FuncRuntime.Queries.SpreadsheetCommon.ListSeparator.ToString(), "={", "}");
      ser.Values = data.Select(d => d.Item2.ToString(Book.CurrentCulture)).Join(Book.FuncRuntime.Queries.SpreadsheetCommon.ListSeparator.ToString(), "={", "}");
    }

    private Control CreateSpreadsheetGearChartImage(string UrlPrefix)
    {
      // The <img> construction only requires 100% width/height relative to parent and is therefore zoomable at low cost.
      SimpleImg ctrl = new SimpleImg(); //<img></img>

      string url;

      // When the setting is on, the chart is drawn now and embedded; otherwise the browser fetches
      // it later from the renderer page URL.
      if (AppSettings.ChartImageEncodeExcel)
      {
        var chartInfo = Imaging.GetChartInfo(Book, m_SheetName, m_ChartIndex, m_Chart.RepeaterInfo);
        // High-DPI browsers get a high-resolution bitmap, which SizeToParent then stretches to the
        // container.
        bool useHighResolution = Browser.UseHighDpiImages(Context.Request.Browser);
        string base64Image = null;
        // base64Image is assigned inside the callback, and url below uses whatever it holds once
        // GetBitmap returns.
        Imaging.GetBitmap(DataEngine, Book, chartInfo, useHighResolution, m_Chart.RepeaterInfo, (bmp) =>
        {
          try
          {
            using (var memStream = new System.IO.MemoryStream())
            {
              bmp.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
              base64Image = Convert.ToBase64String(memStream.ToArray());
            }
          }
          catch
          {
            // If saving the supplied bitmap fails, it is copied into a new Bitmap and that copy is
            // saved as PNG instead.
            using (Bitmap bitmap = new Bitmap(bmp))
            {
              using (var memStream = new System.IO.MemoryStream())
              {
                bitmap.Save(memStream, System.Drawing.Imaging.ImageFormat.Png);
                base64Image = Convert.ToBase64String(memStream.ToArray());
              }
            }
          }
        });
        url = $"data:image/png;base64,{base64Image}";
      }
      else
      {
        // The ticks value makes each URL differ from earlier ones, and the sheet name is
        // URL-encoded because it travels as a query value.
        url = UrlPrefix + "SpreadsheetGearChartRenderer.aspx?guid=" + Book.Guid.ToString() + "&s=" + HttpUtility.UrlEncode(m_SheetName) + "&c=" + m_ChartIndex.ToString() + "&t=" + DateTime.Now.Ticks.ToString();
        // Need to know this information if the workbook is recalculated and then the chart is generated.
        if (m_Chart.RepeaterInfo != null)
        {
          // The repeater offset is serialised with ToXmlString and URL-encoded, since it travels
          // as a query value.
          url += "&rep=" + m_Chart.RepeaterInfo.Guid.ToString() + "&repidx=" + m_Chart.RepeaterInfo.ChartIndex.ToString() + "&reppt=" + HttpUtility.UrlEncode(m_Chart.RepeaterInfo.Offset.ToXmlString());
        }
        // Only renderer URLs are recorded in the view state; inline data URIs are not.
        m_ssvState.Images.Add(url);
      }

      ctrl.ImageUrl = url;
      // When using the high-quality image, we must specify a size with the style element so the image is defined.  WebControl.Width only defines element size, not the image size.

      ctrl.SizeToParent = Browser.UseHighDpiImages(Context.Request.Browser);

      return ctrl;
    }

    /// <summary>
    /// Writes a bare img tag with only src and an optional full-size style.
    /// </summary>
    private class SimpleImg : Control
    {
      public string ImageUrl { get; set; }

      public bool SizeToParent { get; set; }

      protected override void Render(HtmlTextWriter writer)
      {
        writer.WriteBeginTag("img");
        writer.WriteAttribute("src", ImageUrl);
        if (this.SizeToParent)
        {
          writer.WriteAttribute("style", "width:100%;height:100%;");
        }
        // WriteBeginTag leaves the tag open, so it is self-closed here after the attributes.
        writer.Write(" />");
      }
    }

    /// <summary>
    /// One extra pixel is added to the computed width and height in AddPositionAttributes.
    /// </summary>
    public override int WidthAdjustment { get { return 1; } }
    public override int HeightAdjustment { get { return 1; } }

    protected override void AddPositionAttributes(System.Web.UI.AttributeCollection attrs, System.Web.UI.CssStyleCollection style)
    {
      var fo = this.FloatingObject;

      // Points convert to pixels through the window ratio, e.g. 300pt at a ratio of 1.5 gives 450
      // + 1 = 451px, formatted with no decimals.
      style["width"] = ((fo.Width * Book.WindowInfo.PointToPixelRatio) + WidthAdjustment).ToString("0") + "px";
      style["height"] = ((fo.Height * Book.WindowInfo.PointToPixelRatio) + HeightAdjustment).ToString("0") + "px";
      if (WriteTopLeft)
      {
        // A bottom-right chart still at 0,0 is docked 20px from the right and 50px from the top
        // instead of being placed by its position.
        if (m_Chart.Origin == WebChart.Origins.Bottom_Right && m_Chart.Left == 0 && m_Chart.Top == 0)
        {
          style["right"] = 20.ToString("0") + "px";
          style["top"] = 50.ToString("0") + "px";
        }
        else
        {
          int leftAdjust = LeftAdjustment;
          int topAdjust = TopAdjustment;
          // Browser-specific tweaks change the base class offsets before they are added.
          FixAdjustmentsByBrowser(ref leftAdjust, ref topAdjust);
          style["left"] = ((RelativePosition.X * Book.WindowInfo.PointToPixelRatio) + leftAdjust).ToString("0") + "px";
          style["top"] = ((RelativePosition.Y * Book.WindowInfo.PointToPixelRatio) + topAdjust).ToString("0") + "px";
        }

        style["position"] = "absolute";
      }
      // z-index is written even when WriteTopLeft is false.
      style["z-index"] = FloatingObject.ZIndex.ToString();
    }
  }
}
