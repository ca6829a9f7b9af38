/*
 * Turns one business chart on a named sheet into a positioned child control of the floating-object
 * serialiser. The constructor captures the chart, its index and the sheet's dashboard flag. Render
 * asks a BusinessChartRenderer for the chart's control by index, applies the base class's position
 * attributes and adds the control before the base rendering runs.
 */
using System.Drawing.Imaging;
using System.Web;
using System.Web.UI;

using TalmeVio.Model;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.Mvc.View.Charts;
using TalmeVio.View;
using TalmeVio.View.Charting;

using SG = SpreadsheetGear;
using ST = SpreadsheetGear.Charts;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public class BusinessChartSerialiser : FloatingObjectSerialiser
  {
    private TalmeVio.Web.Mvc.Model.BusinessChart m_Chart;
    private string m_SheetName;

    private int m_BusChartIndex;

    private bool _isDashboardSheet;

    private SpreadsheetViewState m_ssViewState;

    public BusinessChartSerialiser(WebBook Book,
       int Zoom,
       TalmeVio.Web.Mvc.Model.BusinessChart Chart,
       string SheetName,
       int BusChartIndex,
       SpreadsheetViewState ssViewState)
      : base(Book, Zoom)
    {
      m_Chart = Chart;
      m_SheetName = SheetName;
      m_BusChartIndex = BusChartIndex;
      m_ssViewState = ssViewState;
      // The sheet lookup happens at construction, so SheetName has to name a worksheet of Book at
      // that point.
      _isDashboardSheet = Book.Worksheets[m_SheetName].IsDashboard;
    }

    override protected IFloatingWebObject FloatingObject { get { return m_Chart; } }

    /// <summary>
    /// Gets or sets the BaseUrl used to get the correct profile directory for workbooks processed without a user session (e.g. Ribbon callbacks, Resource files available anonymously).
    /// </summary>
    public string BaseUrl { get; set; }

    protected override void Render(HtmlTextWriter writer)
    {
      // m_BusChartIndex selects which control the renderer produces for this chart.
      var businessChartImage = new View.Charting.BusinessChartRenderer(DataEngine, Book, m_Chart).GetControl(m_BusChartIndex);

      AddPositionAttributes(businessChartImage);

      // Added to Controls before base.Render is called, so the image is part of this serialiser's
      // output.
      Controls.Add(businessChartImage);

      base.Render(writer);
    }

  }
}
