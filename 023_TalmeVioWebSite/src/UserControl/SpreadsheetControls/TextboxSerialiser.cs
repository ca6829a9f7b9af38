/*
 * Renders one spreadsheet textbox as HTML, unless it is hidden. The constructor stores the sheet
 * and the textbox. Render then builds an outer div that carries the position and format, with an
 * inner content div inside it. The inner div shows either the textbox's literal text or the text
 * that its formula evaluates to on the sheet. The outer div is added to this control's Controls
 * before base.Render is called.
 */
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.Web.Mvc.Model;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Textbox = TalmeVio.Web.Mvc.Model.Textbox;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Serialises a Textbox (Web area only at the moment)
    /// </summary>
    public class TextboxSerialiser : FloatingObjectSerialiser
    {
        private WebSheet m_Sheet;
        private Textbox m_Textbox;
        private int m_TextboxIndex;

        /// <summary>
        /// Creates a textbox serialiser for a textbox
        /// </summary>
        /// <param name="Book"></param>
        /// <param name="Zoom"></param>
        /// <param name="Sheet"></param>
        /// <param name="tb"></param>
        /// <param name="TextboxIndex"></param>
        public TextboxSerialiser(WebBook Book, int Zoom, WebSheet Sheet, Textbox tb, int TextboxIndex) : base(Book, Zoom)
        {
            m_Sheet = Sheet;
            m_Textbox = tb;
            m_TextboxIndex = TextboxIndex;
        }

        /// <summary>
        /// The Textbox
        /// </summary>
        protected override IFloatingWebObject FloatingObject { get { return m_Textbox; } }

        /// <summary>
        /// Controls rendering
        /// </summary>
        /// <param name="writer"></param>
        protected override void Render(HtmlTextWriter writer)
        {
            // A hidden textbox adds no controls and never calls base.Render, so it produces no
            // output at all.
            if (!m_Textbox.Hidden)
            {
                HtmlGenericControl enclosingDiv = new HtmlGenericControl("div");
                enclosingDiv.Attributes["class"] = "textbox borderbox";

                HtmlGenericControl div = new HtmlGenericControl("div");
                div.Attributes["class"] = "textbox-content";

                enclosingDiv.Controls.Add(div);

                // Text set through InnerText is HTML-encoded, so markup in the cell text is shown
                // as literal characters.
                if (string.IsNullOrEmpty(m_Textbox.Formula))
                    div.InnerText = m_Textbox.Text;
                else
                {
                    try
                    {
                        // Any exception while evaluating the formula is swallowed, and the stored
                        // Text is shown instead.
                        div.InnerText = m_Sheet.EvaluateRange(m_Textbox.Formula).Text;
                    }
                    catch
                    {
                        div.InnerText = m_Textbox.Text;
                    }
                }

                // Position and CSS go on the outer div only, so the inner content div sits inside
                // the positioned, formatted box.
                AddPositionAttributes(enclosingDiv);
                AddCssAttributes(enclosingDiv);

                this.Controls.Add(enclosingDiv);

                base.Render(writer);
            }
        }

        private void AddCssAttributes(HtmlGenericControl div)
        {
            if (m_Textbox.Format != null)
                new CssWriter().WriteCss(m_Textbox.Format, div.Style);

            // Padding is converted with the book's point-to-pixel ratio, so it scales the same way
            // as the other point-based sizes.
            if (m_Textbox.Padding != null)
                div.Style["padding"] = CssWriter.GetCss(m_Textbox.Padding, Book.WindowInfo.PointToPixelRatio);
        }
    }
}
