/*
 * Renders a pager floating object as a div of four navigation buttons, with an optional text box
 * showing the result count and page position. Nothing is rendered unless interactive elements are
 * on and the pager isn't hidden; base.Render still runs either way. Render registers the pager
 * once in the shared view state's Pagers list and sets the buttons' disabled states from the
 * pager's enablement, total size and page position. It gives each button an inline SVG icon from
 * the path strings through SetupButton. The text box takes its styling from the workbook's slicer
 * highlight format for the pager's name.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using TalmeVio;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.Web.Licensing;
using TalmeVio.Web.Mvc.Model;
using SpreadsheetGear;
using TalmeVio.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Serialises one Pager; FloatingObject hands it to the base class for placement.
    /// </summary>
    public class PagerSerialiser : FloatingObjectSerialiser
    {
        private TalmeVio.Web.Mvc.Model.Pager m_Pager;
        private int m_PagerIndex;
        /// <summary>
        /// Shared view state whose Pagers list collects every rendered pager.
        /// </summary>
        private SpreadsheetViewState m_Ssview;

        private bool m_WriteInteractiveElements;
        public bool WriteInteractiveElements
        {
            get { return m_WriteInteractiveElements; }
            set { m_WriteInteractiveElements = value; }
        }

        /// <summary>
        /// Indexed by TableUIHelper.GetButtonSize, so that result must fall in 0..3.
        /// </summary>
        private static string[] _imgSizeSuffixes = new string[] { "16", "24", "32", "48" };

        /// <summary>
        /// Pixel sizes reserved for the text box and around each button in the size arithmetic.
        /// </summary>
        private const int TextboxHeight = 16;
        private const int TextboxMargin = 2;
        private const int ButtonMargin = 2;

        public PagerSerialiser(SpreadsheetViewState ssview, WebBook Book, int Zoom, TalmeVio.Web.Mvc.Model.Pager Pager, int PagerIndex)
            : base(Book, Zoom)
        {
            m_Pager = Pager;
            m_PagerIndex = PagerIndex;
            m_Ssview = ssview;
        }

        protected override IFloatingWebObject FloatingObject
        {
            get { return m_Pager; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Hidden or non-interactive pagers add no controls, but base.Render is still called.
            if (WriteInteractiveElements && !m_Pager.Hidden)
            {
                // The Contains check keeps each pager listed once even if it is rendered more than
                // once.
                if (!m_Ssview.Pagers.Contains(m_Pager))
                {
                    m_Ssview.Pagers.Add(m_Pager);
                }

              
                    HtmlGenericControl container = new HtmlGenericControl("div");
                    container.Attributes["guid"] = m_Pager.Guid.ToString();
                    container.Attributes["class"] = "xl3-pager";

                    HtmlButton firstbtn = new HtmlButton();
                    HtmlButton prevbtn = new HtmlButton();
                    HtmlButton nextbtn = new HtmlButton();
                    HtmlButton lastbtn = new HtmlButton();

                    // With the text box hidden, its height and margins count as zero in the button
                    // arithmetic.
                    int textboxHeight = m_Pager.TextboxVisible ? TextboxHeight : 0;
                    int textboxMargin = m_Pager.TextboxVisible ? TextboxMargin : 0;
                    int buttonMargin = ButtonMargin;
                    int width;
                    int height;
                    // Horizontal layout gives each button the full width and a quarter of the
                    // remaining height; e.g. 72x144 pt at ratio 4/3 with text box is width
                    // 96-4=92, height (192-20)/4-4=39. The vertical layout quarters the width
                    // instead.
                    if (m_Pager.Layout == Directions.Horizontal)
                    {
                        //This math will produce slightly smaller buttons at times
                        //but the user can just adjust the size
                        width = (int) (m_Pager.Width * Book.WindowInfo.PointToPixelRatio - buttonMargin * 2);
                        height = (int)((m_Pager.Height * Book.WindowInfo.PointToPixelRatio - (textboxHeight + textboxMargin * 2)) / 4f - buttonMargin * 2);
                    }
                    else
                    {
                        width = (int)((m_Pager.Width * Book.WindowInfo.PointToPixelRatio) / 4f - buttonMargin * 2);
                        height = (int)(m_Pager.Height * Book.WindowInfo.PointToPixelRatio - (textboxHeight + buttonMargin * 2 + textboxMargin * 2));
                    }

                    // Button size is measured 2 px inside the computed box; horizontal layout adds
                    // a "v" to the suffix.
                    string imgSuffix = _imgSizeSuffixes[TableUIHelper.GetButtonSize(new System.Drawing.Size(width - 2 ,height - 2))];
                    if(m_Pager.Layout == Directions.Horizontal)
                    {
                        imgSuffix += "v";
                    }

                    // A total size of -1 disables all four buttons; first and previous also need
                    // pages before, and next and last need pages after.
                    firstbtn.Disabled = prevbtn.Disabled = !m_Pager.Enabled || m_Pager.TotalSize.Value == -1 || !m_Pager.HasPagesBefore;
                    nextbtn.Disabled = lastbtn.Disabled = !m_Pager.Enabled || m_Pager.TotalSize.Value == -1 || !m_Pager.HasPagesAfter;

                    // Each button gets its page type plus one of the SVG path strings below as its
                    // icon.
                    SetupButton(firstbtn, "first", firstPath);
                    SetupButton(prevbtn, "prev", prevPath);
                    SetupButton(nextbtn, "next", nextPath);
                    SetupButton(lastbtn, "last", lastPath);
                    AddPositionAttributes(container);

                    if (m_Pager.TextboxVisible)
                    {
                        HtmlGenericControl textbox = new HtmlGenericControl("div");
                        textbox.Attributes["class"] = "xl3-pager-text";

                        int numResults = m_Pager.TotalSize.Value;

                        HtmlGenericControl textboxResults = new HtmlGenericControl("span");
                        // The result count fills the localised "nResultsFormat" resource string.
                        textboxResults.InnerText = string.Format(TextResources.GetString("nResultsFormat"), numResults.ToString());
                        textboxResults.Style["display"] = m_Pager.Enabled ? "inline-block" : "none";
                        textbox.Controls.Add(textboxResults);

                        HtmlGenericControl textboxPage = new HtmlGenericControl("div");
                        textboxPage.Attributes["class"] = "xl3-pager-text-input";
                       
                        HtmlInputText input = new HtmlInputText();
                        HtmlGenericControl spanLabel = new HtmlGenericControl("span");

                        // Example: CurrentPage 2 of 5 pages shows "3/5".
                        int displayNumber = (m_Pager.PageCount == 0) ? // 0/0 if no records
                                                                        m_Pager.CurrentPage : m_Pager.CurrentPage + 1; // add 1 if there are records
                        input.Value = displayNumber.ToString();
                        input.Attributes["class"] = "label";
                        // The input starts hidden behind a label showing the same number; a
                        // disabled pager hides the label, result text and page count and disables
                        // the input.
                        input.Attributes["style"] = "display:none;";
                        spanLabel.InnerText = displayNumber.ToString();
                        spanLabel.Style["display"] = m_Pager.Enabled ? "inline-block" : "none";
                        input.Disabled = !m_Pager.Enabled;
                        textboxPage.Controls.Add(input);
                        textboxPage.Controls.Add(spanLabel);

                        HtmlGenericControl spanPageCount = new HtmlGenericControl("span");
                        spanPageCount.InnerText = "/" + m_Pager.PageCount.ToString();
                        spanPageCount.Style["display"] = m_Pager.Enabled ? "inline-block" :  "none" ;
                        textboxPage.Controls.Add(spanPageCount);

                        textbox.Controls.Add(textboxPage);

                        // Text box CSS comes from the slicer highlight item format registered
                        // under the pager's Name.
                        CellFormat  cf= Book.GridFormats.GetDimensionSlicerHighlight(m_Pager.Name).ItemFormat;
                        CssWriter css = new CssWriter();
                        css.WriteCss(cf, textbox.Style);

                        container.Controls.Add(textbox);
                    }

                    HtmlGenericControl buttonContainer = new HtmlGenericControl("div");
                    buttonContainer.Attributes["class"] = "xl3-pager-buttons"; // causes flex container styles
                    
                    // Buttons are added after the optional text box, so the text comes first in
                    // the markup.
                    container.Controls.Add(firstbtn);
                    container.Controls.Add(prevbtn);
                    container.Controls.Add(nextbtn);
                    container.Controls.Add(lastbtn);

                    Controls.Add(container);
               
              
            }
            base.Render(writer);
        }

        /// <summary>
        /// Sizes the button in pixels, clears floats in horizontal layout and points an img at
        /// Images/Nav/nav{type}{suffix}.png, adding "_d" when disabled; Disabled must be set before
        /// calling.
        /// </summary>
        private void SetupButton(HtmlButton btn, string type, string suffix, int w, int h)
        {
            btn.Attributes["page"] = type;
            btn.Style["width"] = w + "px";
            btn.Style["height"] = h + "px";
            if (m_Pager.Layout == Directions.Horizontal)
            {
                btn.Style["clear"] = "left";
            }
            btn.InnerHtml = '<' + "img src=\"" + Path.CombinePath(ApplicationUrl, "Images/Nav/nav" + type + suffix + (btn.Disabled ? "_d" : "") + ".png") + "\" " + '/'+ '>';
        }
        /// <summary>
        /// SVG path data for the icons, drawn in SetupButton's 24x24 viewBox.
        /// </summary>
        private string firstPath =
            "M 7.1007269,3.3411583 V 19.284343 h 2.606276 V 3.3411583 Z m 11.1762261,0 -7.971935,7.9719357" +
            " 7.971935,7.971249 1.873004,-1.873003 -6.085201,-6.098246 6.085201,-6.098933 z";
        private string lastPath =
           "M 20.160979,3.3411583 V 19.284343 H 17.554703 V 3.3411583 Z m -11.1762265,0 L "+
            "16.956688,11.313094 8.9847525,19.284343 7.1117485,17.41134 13.19695,11.313094 7.1117485,5.214161 Z";
        private string prevPath =
            "m 16.945211,17.394619 -6.07789,-6.09116 6.07789,-6.0911599 L 15.07407,3.3411583 7.1117687,11.303459 15.07407,19.26576 Z";
        private string nextPath =
            "M 7.1117481,17.394619 13.189638,11.303459 7.1117481,5.2122991 8.9828891,3.3411583 16.94519,11.303459 8.9828891,19.26576 Z";
        
        /// <summary>
        /// Builds the icon as inline SVG markup by concatenation; the path is placed inside single
        /// quotes, so it must not contain one.
        /// </summary>
        private void SetupButton(HtmlButton btn, string type,string path)
        {
            btn.Attributes["page"] = type;
            btn.Attributes["class"] = "xl3-pager-button";
            btn.InnerHtml = '<' + "svg viewBox='0 0 24 24' width='18' class='xl3-pager-button-icon'>";
            btn.InnerHtml += '<' + $"path d='{path}' fill='#84919b' " + '/' + '>';
            btn.InnerHtml += '<' + "/svg" + '>';
        }
    }
}
