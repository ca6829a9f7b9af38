/*
 * Renders a worksheet radio button as an ASP.NET RadioButton, only when the control is visible and
 * interactive elements are on. Linked buttons take their checked state from the cell at
 * LinkedCellAddress on the active worksheet, read according to OutputType; unlinked ones use their
 * own Checked flag. The RDOID and LINKED attributes identify the control and whether it is bound
 * to a cell. Base methods add control and position attributes, AddCssAttributes maps colours and
 * fonts to styles, and base.Render writes Controls.
 */
using System;
using System.Web.UI.WebControls;
using System.Web.UI;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Model;
using TalmeVio.View;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
    /// <summary>
    /// Serialises one WebRadioButton, exposed to the base class both as floating object and as
    /// exported control.
    /// </summary>
    public class RadioButtonSerialiser : ExportedExcelControlSerialiser
    {
        private WebRadioButton m_Radio;
        /// <summary>
        /// Written as the RDOID attribute to identify this radio button to client code.
        /// </summary>
        private int m_RadioButtonIndex;

        private bool m_WriteInteractiveElements;
        public bool WriteInteractiveElements
        {
            get { return m_WriteInteractiveElements; }
            set { m_WriteInteractiveElements = value; }
        }

        public RadioButtonSerialiser(WebBook Book, int Zoom, WebRadioButton Radio, int RadioButtonIndex)
            : base(Book, Zoom)
        {
            m_Radio = Radio;
            m_RadioButtonIndex = RadioButtonIndex;
        }

        protected override IFloatingWebObject FloatingObject
        {
            get { return m_Radio; }
        }
        protected override ExportedExcelControl Control
        {
            get { return m_Radio; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Invisible or non-interactive buttons add nothing, but base.Render still runs.
            if (m_Radio.Visible && WriteInteractiveElements)
            {
                RadioButton rdo = new RadioButton();
                rdo.EnableViewState = false;

                rdo.Attributes["RDOID"] = m_RadioButtonIndex.ToString();

                if (m_Radio.IsLinkedToBook)
                {
                    rdo.Attributes["LINKED"] = "Y";
                    SpreadsheetGear.IRange range = Book.Workbook.ActiveWorksheet.EvaluateRange(m_Radio.LinkedCellAddress);
                    // An address that doesn't resolve leaves the button unchecked.
                    if (range != null)
                    {
                        // Other output types, or a cell of the wrong value type, leave the button
                        // unchecked.
                        switch (m_Radio.OutputType)
                        {
                            case "indexbase1":
                                if (range.ValueType == SpreadsheetGear.ValueType.Number)
                                {
                                    // The cast truncates any fraction; e.g. a cell value of 3.7
                                    // becomes 3, then 2 after the decrement, checking the button
                                    // with GroupIndex 2.
                                    int i = (int)((double)range.Value);

                                    //Set the checkbox based on the value of i-1.
                                    //This is because Excel is base-1, but HTML is base-0
                                    i--;

                                    rdo.Checked = (i == m_Radio.GroupIndex);
                                }
                                break;
                            case "boolean":
                                if (range.ValueType == SpreadsheetGear.ValueType.Logical)
                                {
                                    rdo.Checked = (bool)range.Value;
                                }
                                break;
                        }
                    }
                }
                else
                {
                    rdo.Attributes["LINKED"] = "N";
                    rdo.Checked = m_Radio.Checked;
                }

                // GroupName groups the HTML radios so only one per group can be checked in the
                // browser.
                rdo.Text = m_Radio.Text;
                rdo.GroupName = m_Radio.GroupName;
                rdo.Enabled = m_Radio.Enabled;

                AddControlAttributes(rdo);
                AddPositionAttributes(rdo);
                AddCssAttributes(rdo);
                Controls.Add(rdo);
            }
            base.Render(writer);
        }

        /// <summary>
        /// Maps colours and font settings to inline styles; an empty font name or a size of zero or
        /// less adds no style, and sizes are written in points.
        /// </summary>
        private void AddCssAttributes(RadioButton rdo)
        {
            rdo.BackColor = m_Radio.BackColour;
            rdo.ForeColor = m_Radio.ForeColour;

            if (!string.IsNullOrEmpty(m_Radio.FontName))
            {
                rdo.Style["font-family"] = CssWriter.QuoteFontName(m_Radio.FontName);
            }

            if (m_Radio.FontSize > 0)
            {
                rdo.Style["font-size"] = m_Radio.FontSize.ToString() + "pt";
            }

            if (m_Radio.FontBold)
            {
                rdo.Style["font-weight"] = "bold";
            }

            if (m_Radio.FontItalic)
            {
                rdo.Style["font-style"] = "italic";
            }

            if (m_Radio.FontUnderline)
            {
                rdo.Style["text-decoration"] = "underline";
            }
        }

    }
}
