using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

using TalmeVio.Core;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Core;
using TalmeVio.Web.Site.UserControl.SpreadsheetControls;

using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.DashboardControls
{
    using LinkType = TalmeVio.Model.SpreadsheetFunctions.LinkType;
    /// <summary>
    /// Renders a dashboard item's title bar or, when isFooter is set, its footer bar: a label plus
    /// optional action buttons.
    /// </summary>
    public class DashboardTitleSerialiser : Control
    {
        private WebBook book;
        private DashboardTitle title;
        private DashboardItemConfig itemConfig;
        private int zoom;
        private Guid guid;
        private readonly bool _isFooter;

        public DashboardTitleSerialiser(WebBook book, int zoom, DashboardTitle dashboardTitle, DashboardItemConfig dashboarditemConfig, Guid itemGuid, bool isFooter)
        {
            this.book = book;
            this.zoom = zoom;
            this.title = dashboardTitle;
            this.itemConfig = dashboarditemConfig;
            this.guid = itemGuid;
            this._isFooter = isFooter;
        }

        protected override void Render(HtmlTextWriter writer)
        {

            // Border thickness counts only when the item config has a border; otherwise zero is
            // subtracted from the height.
            double borderwidth = (DashboardSerialiser.HasBorder(this.itemConfig) ? this.itemConfig.BorderThickness : 0);

            HtmlGenericControl titleControl = new HtmlGenericControl("div");
            titleControl.Attributes["class"] = "xl3-dashtitle";
            // The bar's height excludes the item border; for example a 30pt title with a 2pt
            // border gets 28pt converted to pixels.
            titleControl.Style["height"] = this.book.WindowInfo.PointToPixel((float)(title.TitleHeight - borderwidth)).ToString("0") + "px"; //Subtract the borders
            // The separating border goes on the side facing the item body: top for a footer,
            // bottom for a title.
            if (title.ShowBorder && borderwidth > 0)
            {
                if (this._isFooter)
                {
                    titleControl.Style["border-top"] = this.itemConfig.BorderThickness.ToString(CultureInfo.InvariantCulture) + "pt solid " + System.Drawing.ColorTranslator.ToHtml(this.itemConfig.BorderColour);
                }
                else
                {
                    titleControl.Style["border-bottom"] = this.itemConfig.BorderThickness.ToString(CultureInfo.InvariantCulture) + "pt solid " + System.Drawing.ColorTranslator.ToHtml(this.itemConfig.BorderColour);
                }
            }

            // A footer is pinned to the bottom of its item instead of flowing after the content.
            if (this._isFooter)
            {
                titleControl.Style["position"] = "absolute";
                titleControl.Style["bottom"] = "0px";
                titleControl.Style["width"] = "100%";
            }

            DashboardLabelSerialiser dLabelSerialise = new DashboardLabelSerialiser(this.book, this.zoom, this.title.Label);
            titleControl.Controls.Add(dLabelSerialise);

            //Buttons
            if (this.title.Buttons.Any())
            { //Buttons container
                // idx is the button's position in Buttons, written out so client script can map a
                // click back to the button.
                int idx = 0;
                HtmlGenericControl buttonsCont = new HtmlGenericControl("div");
                buttonsCont.Attributes["class"] = "xl3-dashtitlebuttons";
                foreach (var tBut in this.title.Buttons)
                {
                    buttonsCont.Controls.Add(RenderButton(tBut, idx));
                    idx++;
                }

                titleControl.Controls.Add(buttonsCont);

            }

            this.Controls.Add(titleControl);

            base.Render(writer);
        }

        /// <summary>
        /// Builds one title button with its size, margins, content and action attributes.
        /// </summary>
        private Control RenderButton(DashboardTitleButton but, int btnIdx)
        {
            HtmlGenericControl butCont = new HtmlGenericControl("button");
            butCont.Attributes["idx"] = btnIdx.ToString(CultureInfo.InvariantCulture);
            butCont.Attributes["class"] = "xl3-dashtitlebutton";
            butCont.Attributes["isfooter"] = this._isFooter ? "true" : "false";
            // type="button" stops the button from submitting the page form by default.
            butCont.Attributes["type"] = "button";

            float btnBorderThick = 0;
            // A border is drawn only when both thickness and colour are set; otherwise no
            // thickness is subtracted.
            if (but.BorderThickness > 0)
            {
                if (!but.BorderColour.IsEmpty)
                {
                    // For example a 1pt border removes 2pt from the height, top plus bottom.
                    btnBorderThick = (float)but.BorderThickness * 2;  //Multiple by 2 to reflect the total on each side
                    butCont.Style["border"] = but.BorderThickness.ToString(CultureInfo.InvariantCulture) + "pt solid " + System.Drawing.ColorTranslator.ToHtml(but.BorderColour);
                }
            }
            butCont.Style["width"] = this.book.WindowInfo.PointToPixel((float)but.Width).ToString("0") + "px";
            butCont.Style["height"] = this.book.WindowInfo.PointToPixel((float)but.Height - btnBorderThick).ToString("0") + "px"; //Remove the border thickness from the height, as the border adds to the total size
            butCont.Style["margin-top"] = this.book.WindowInfo.PointToPixel((float)but.TopMargin).ToString("0") + "px";
            butCont.Style["margin-bottom"] = this.book.WindowInfo.PointToPixel((float)but.BottomMargin).ToString("0") + "px";
            butCont.Style["margin-left"] = this.book.WindowInfo.PointToPixel((float)but.LeftMargin).ToString("0") + "px";
            butCont.Style["margin-right"] = this.book.WindowInfo.PointToPixel((float)but.RightMargin).ToString("0") + "px";

            butCont.Style["background-color"] = but.BackColour.ToHtml();
            var tooltip = but.Tooltip?.Value;
            if (!tooltip.IsNullOrEmpty())
            {
                butCont.Attributes["title"] = tooltip;
            }
            // An image button without an image falls back to its label.
            if ((but.IsImage && (but.Image != null)))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // The image is embedded inline as a PNG data URI, so no separate image request
                    // is needed.
                    but.Image.Save(ms, ImageFormat.Png);

                    System.Web.UI.HtmlControls.HtmlImage image = new HtmlImage();
                    image.Src = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    image.Style["width"] = "100%";
                    image.Style["height"] = "100%";
                    butCont.Controls.Add(image);
                }
            }
            else
            {
                DashboardLabelSerialiser dLabelSerialise = new DashboardLabelSerialiser(this.book, this.zoom, but.Label);
                butCont.Controls.Add(dLabelSerialise);
            }

            // DBA carries the dashboard action number; LT marks a drillthrough. Outputs get LT
            // only when at least one output exists, and other actions get neither attribute.
            switch (but.Action)
            {
                case DashboardTitleButtonAction.DashboardAction:
                    butCont.Attributes["DBA"] = ((int)but.DashboardAction).ToString(CultureInfo.InvariantCulture);
                    break;
                case DashboardTitleButtonAction.LinkTo:
                    butCont.Attributes["LT"] = ((int)LinkType.Drillthrough).ToString(CultureInfo.InvariantCulture);
                    break;
                case DashboardTitleButtonAction.ItemAction:
                    if ((but.Outputs.Count > 0))
                    {
                        butCont.Attributes["LT"] = ((int)LinkType.Drillthrough).ToString(CultureInfo.InvariantCulture);
                    }

                    break;
            }
            return butCont;
        }
    }

    /// <summary>
    /// Renders a dashboard label as nested divs, with placeholder-resolved HTML inside.
    /// </summary>
    public class DashboardLabelSerialiser : Control
    {

        private WebBook book;

        private DashboardLabel dashboardLabel;
        private int zoom;

        public bool AllowHtmlColon { get; set; }

        public DashboardLabelSerialiser(WebBook book, int zoom, DashboardLabel dashboardLabel)
        {
            this.book = book;
            this.zoom = zoom;
            this.dashboardLabel = dashboardLabel;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var txtResolver = new HtmlTextResolver(book.CurrentCulture, DataSourceTypes.Cube);
            // The HTML-colon option is on if either this instance or the application setting
            // enables it.
            txtResolver.AllowHtmlColon = AllowHtmlColon || AppSettings.AllowHtmlColon;

            HtmlGenericControl labelWrapper = new HtmlGenericControl("div");
            labelWrapper.Attributes["class"] = "xl3-dashlabel-wrapper";

            HtmlGenericControl label = new HtmlGenericControl("div");
            label.Attributes["guid"] = this.dashboardLabel.Guid.ToString();
            // Any LinkTo makes the label a drillthrough target with a pointer cursor.
            if (this.dashboardLabel.LinkTo != null)
            {
                label.Attributes["LT"] = ((int)LinkType.Drillthrough).ToString();
                label.Style["cursor"] = "pointer";
            }
            label.Attributes["class"] = "xl3-dashlabel borderbox";
            if (dashboardLabel.AutoSizeText)
            {
                label.Attributes["class"] += " xl3-dashlabel-autosize";
            }

            // No background style is written for empty or transparent colours, so the parent
            // background shows through.
            if (this.dashboardLabel.Backcolour != Color.Empty && !dashboardLabel.Backcolour.IsTransparent())
            {
                label.Style["background-color"] = ColorTranslator.ToHtml(dashboardLabel.Backcolour);
            }

            HtmlGenericControl wrapper = new HtmlGenericControl("div");
            wrapper.Attributes["class"] = "xl3-dashlabel-container";
            label.Controls.Add(wrapper);

            // Any alignment other than Bottom or Center renders as top.
            wrapper.Style["vertical-align"] = this.dashboardLabel.VerticalAlignment == CellFormat.VerticalAlignments.Bottom ? "bottom" :
                this.dashboardLabel.VerticalAlignment == CellFormat.VerticalAlignments.Center ? "middle" : "top";

            // Excel placeholders are resolved first; only the body part of the result is inserted.
            string html = txtResolver.ResolveExcelPlaceholders(book, this.dashboardLabel.Html, "HTML");
            html = txtResolver.GetBodyHtml(html);
            wrapper.InnerHtml = html;

            labelWrapper.Controls.Add(label);
            Controls.Add(labelWrapper);

            base.Render(writer);
        }
    }
}
