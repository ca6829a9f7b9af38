/*
 * Writes a server CheckBox for one spreadsheet checkbox when it is visible and interactive output
 * is requested. When the control is linked to the book, its checked state comes from the linked
 * cell on the active worksheet; otherwise it comes from the stored value. The LINKED attribute
 * records which of the two sources was used. Attributes and styles are applied before the control
 * is added and the base rendering runs.
 */
using System;
using System.Web;

using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public class CheckboxSerialiser : ExportedExcelControlSerialiser
  {
    private WebCheckBox m_Checkbox;
    private int m_CheckboxIndex;

    private bool m_WriteInteractiveElements;
    /// <summary>
    /// Should only use one instance for the life-time of a request.
    /// </summary>
    /// <remarks>Required for TM1 and TI action processing</remarks>
    public bool WriteInteractiveElements
    {
      get { return m_WriteInteractiveElements; }
      set { m_WriteInteractiveElements = value; }
    }

    public CheckboxSerialiser(WebBook Book, int Zoom, WebCheckBox Checkbox, int CheckboxIndex)
      : base(Book, Zoom)
    {
      m_Checkbox = Checkbox;
      m_CheckboxIndex = CheckboxIndex;
    }

    override protected IFloatingWebObject FloatingObject { get { return m_Checkbox; } }
    override protected TalmeVio.Web.Mvc.Model.ExportedExcelControl Control { get { return m_Checkbox; } }

    protected override void Render(System.Web.UI.HtmlTextWriter writer)
    {
      if (m_Checkbox.Visible && WriteInteractiveElements)
      {
        var chk = new System.Web.UI.WebControls.CheckBox();
        chk.EnableViewState = false;
        chk.Attributes["CHKID"] = m_CheckboxIndex.ToString();
        if (m_Checkbox.IsLinkedToBook)
        {
          chk.Attributes["LINKED"] = "Y";
          // The linked address is evaluated against the workbook's active worksheet.
          var linkedValue = Book.Workbook.ActiveWorksheet.EvaluateRange(m_Checkbox.LinkedCellAddress);
          // Only a logical cell value sets the state; a number, text or null result leaves the new
          // checkbox unchecked.
          if ((linkedValue != null) && (linkedValue.ValueType == SpreadsheetGear.ValueType.Logical))
          {
            chk.Checked = (bool)linkedValue.Value;
          }
        }
        else
        {
          chk.Attributes["LINKED"] = "N";
          chk.Checked = m_Checkbox.Checked;
        }
        // The label is HTML-encoded before assignment, so markup characters in it show as text.
        chk.Text = HttpUtility.HtmlEncode(m_Checkbox.Text);
        chk.Enabled = m_Checkbox.Enabled;

        AddControlAttributes(chk);
        AddPositionAttributes(chk);
        AddCssAttributes(chk);

        this.Controls.Add(chk);
      }

      base.Render(writer);
    }

    private void AddCssAttributes(System.Web.UI.WebControls.CheckBox chk)
    {
      // Colours go through the WebControl colour properties, while the font settings go into the
      // Style collection.
      chk.BackColor = m_Checkbox.BackColour;
      chk.ForeColor = m_Checkbox.ForeColour;

      if (!string.IsNullOrEmpty(m_Checkbox.FontName))
      {
        chk.Style["font-family"] = TalmeVio.View.CssWriter.QuoteFontName(m_Checkbox.FontName);
      }
      if (m_Checkbox.FontSize > 0)
      {
        // The size is written in points, e.g. FontSize 9 gives 9pt; zero leaves the browser
        // default.
        chk.Style["font-size"] = (m_Checkbox.FontSize).ToString() + "pt";
      }
      if (m_Checkbox.FontBold)
      {
        chk.Style["font-weight"] = "bold";
      }
      if (m_Checkbox.FontItalic)
      {
        chk.Style["font-style"] = "italic";
      }
      if (m_Checkbox.FontUnderline)
      {
        chk.Style["text-decoration"] = "underline";
      }
    }

  }
}
