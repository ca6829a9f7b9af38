/*
 * Fills the gradient picker's controls. When Gradient has been assigned, Page_Load copies its
 * type, colour system, colours, centre point and band count into the inputs, and stores the whole
 * gradient as JSON in a hidden field. In every case it then lists each gradient palette and builds
 * the row of band inputs.
 */
namespace SolreNix.UserControl.Dialogs
{
    using Newtonsoft.Json;
    using TalmeVio;
    using TalmeVio.Model;
    using TalmeVio.View;
    using TalmeVio.Web.Site.WebControls;
    using System;
    using System.Collections.Generic;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Drawing;
    using System.Xml.XPath;

    public partial class GradientPickerDialog : TalmeVio.Web.Site.WebControls.UserControl
    {
        public ColorGradient Gradient { get; internal set; }

        /// <summary>
        /// Handler for when the page loads.
        /// </summary>
        /// <param name="sender">Parent object.</param>
        /// <param name="e">Event source.</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            // Gradient can only be set from inside the assembly; when it is null the controls keep
            // their markup defaults.
            if (this.Gradient != null)
            {
                if (Gradient.GradientType == ColorGradient.GradientTypes.Smooth)
                {
                    this.gradSmooth.Checked = true;
                }
                else if (Gradient.GradientType == ColorGradient.GradientTypes.Segmented)
                {
                    this.gradSegments.Checked = true;
                }
                else if (Gradient.GradientType == ColorGradient.GradientTypes.Banded)
                {
                    this.gradBands.Checked = true;
                }

                // HSL selects the second option; every other colour system falls back to the
                // first.
                this.colorSystem.SelectedIndex = (this.Gradient.ColorSystem == ColorSystem.HSL) ? 1 : 0;

                this.startColor.Value = ColorTranslator.ToHtml(Gradient.StartColor);
                this.endColor.Value = ColorTranslator.ToHtml(Gradient.EndColor);

                // Each radio's value is compared as an integer with the numeric value of Center.
                // Only the first match is checked, and if none matches no radio is checked. A
                // non-numeric radio value makes int.Parse throw.
                foreach (HtmlInputRadioButton radio in CenterPoints)
                    if (int.Parse(radio.Value) == (int)Gradient.Center)
                    {
                        radio.Checked = true;
                        break;
                    }

                // Band values are the boundaries between bands, so there is one more band than
                // values: three values give a band count of 4.
                this.bandCount.Value = (Gradient.BandValues.Count + 1).ToString();

                this.json.Value = JsonConvert.SerializeObject(this.Gradient);
            }

            foreach (ColorPalette palette in TalmeVio.View.ChartBuilder.GradientPalettes)
            {
                ListItem i = new ListItem();
                i.Text = palette.Name;
                i.Attributes["colors"] = JsonConvert.SerializeObject(palette.Colors);
                this.segmentPicker.Items.Add(i);
            }

            Label lblLow = new Label();
            lblLow.Text = GetString("Low");
            this.bandNumbers.Controls.Add(lblLow);

            // Builds ten colour inputs and nine number inputs with bandNo 0 to 8. bandNumbers
            // therefore reads Low, nine boundaries, High, which matches the count-plus-one rule
            // above.
            for (int band = 0; band < 10; band++)
            {
                HtmlInputText txt = new HtmlInputText();
                txt.Attributes["bandNo"] = band.ToString();
                this.bandColors.Controls.Add(txt);

                if (band < 9)
                {
                    HtmlGenericControl txt2 = new HtmlGenericControl("input");
                    txt2.Attributes["type"] = "number";
                    txt2.Attributes["bandNo"] = band.ToString();
                    this.bandNumbers.Controls.Add(txt2);
                }
            }

            Label lblHigh = new Label();
            lblHigh.Text = GetString("High");
            this.bandNumbers.Controls.Add(lblHigh);
        }

        private IEnumerable<HtmlInputRadioButton> CenterPoints
        {
            get
            {
                yield return this.centreLow;
                yield return this.centreMidLow;
                yield return this.centreMiddle;
                yield return this.centreMidHigh;
                yield return this.centreHigh;
            }
        }
    }
}
