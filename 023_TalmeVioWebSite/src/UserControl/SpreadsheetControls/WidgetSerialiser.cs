/*
 * Renders a floating widget container as a positioned div tagged with its Guid. It registers the
 * container in the shared view state and fills the div with whatever the widget's own Render
 * returns, sized in pixels.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.Widgets;

using TalmeVio.Web.Extensions;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    public class WidgetSerialiser : FloatingObjectSerialiser
    {
        private WidgetContainer _widget;
        private SpreadsheetViewState _ssvState; 

        public WidgetSerialiser(WebBook Book, int Zoom, WidgetContainer widget, SpreadsheetViewState ssvState) : base(Book, Zoom)
        {
            _widget = widget;
            _ssvState = ssvState;
        }

        protected override IFloatingWebObject FloatingObject { get { return _widget; } }

        protected override void Render(HtmlTextWriter writer)
        {
            // The container is recorded in the view state on each render, before any markup is
            // built, even when it holds no widget.
            _ssvState.Widgets.Add(_widget);

            HtmlGenericControl widgetDiv = new HtmlGenericControl("div");
            widgetDiv.Attributes["guid"] = _widget.Guid.ToString();
            // With no widget, the div shows the text "No widget" instead of content.
            if (_widget.Widget == null)
            {
                widgetDiv.InnerText = "No widget";
            }
            else
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // The pixel size is cast to int, which truncates: 10.7 becomes 10.
                Size size = new Size((int)Book.WindowInfo.PointToPixel(_widget.Width),
                    (int)Book.WindowInfo.PointToPixel(_widget.Height));
                // The widget gets an empty parameter dictionary. A null result leaves the div
                // empty but still positioned.
                var contents = ((IWidget)_widget.Widget).Render(_widget.Guid.ToString(), parameters, size);

                if (contents != null)
                {
                    widgetDiv.Controls.Add(contents);
                }
            }

            AddPositionAttributes(widgetDiv);

            Controls.Add(widgetDiv);

            base.Render(writer);
        }
    }
}
