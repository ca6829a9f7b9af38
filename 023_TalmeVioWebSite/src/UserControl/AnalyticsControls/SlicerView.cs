/*
 * User control that renders the active sheet's visible slicers as DimensionSlicerSerialiser child
 * controls, and RenderParts returns the whole control as an HTML string. Book must be set before
 * rendering.
 */
using System.Web;
using TalmeVio.Collections;
using TalmeVio.Model.Analytics;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;

namespace TalmeVio.Web.Site.UserControl.AnalyticsControls
{
    /// <summary>
    /// View for the analytics slicers. Mainly duplicating logic from
    /// the analytics page but without any reliance on javascript
    /// </summary>
    public class SlicerView : System.Web.UI.UserControl
    {
        public TalmeVio.Web.Mvc.Model.Analytics.Book _book;
        public TalmeVio.Web.Mvc.Model.Analytics.Book Book
        {
            set
            {
                _book = value;
            }
            get { return _book; }
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {

            for (int si = 0; si < Book.ActiveSheet.Slicers.Count; si++)
            {
                // Every slicer is cast to DimensionSlicer, so a slicer of another type throws
                // InvalidCastException here.
                var slicer = (DimensionSlicer)Book.ActiveSheet.Slicers[si];
                if (slicer.Visible)
                {

                    // si is the position in the full slicer list, hidden ones included, so if
                    // slicer 0 is hidden the two visible slicers get indexes 1 and 2.
                    DimensionSlicerSerialiser rdSerialiser = new DimensionSlicerSerialiser(Book.WebBook, null, 100, slicer, si);
                    rdSerialiser.WriteInteractiveElements = true;
                    rdSerialiser.EnableViewState = false;
                    rdSerialiser.WriteTopLeft = false;
                    Controls.Add(rdSerialiser);
                }
            }
            // The serialisers are added during Render, so base.Render writes them out within this
            // same call.
            base.Render(writer);
        }

        public void RenderParts(out string html)
        {
            var output = WebControls.WebControlMethods.ToHtml(this, 2000);
            html = output;
        }
    }
}
