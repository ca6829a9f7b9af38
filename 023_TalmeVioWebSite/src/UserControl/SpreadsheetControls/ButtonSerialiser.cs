/*
 * Emits an HTML button for one spreadsheet button when it is visible and interactive elements are
 * requested; otherwise only the base rendering runs. Render first updates the TM1 action button
 * from the sheet cells, then picks an image button or a plain input button and fills its content.
 * It tags the element with its index and action type, reflects any execution status, and applies
 * control, position and CSS attributes in that order. Whether a non-empty process image exists
 * decides both the element type and how SetButtonContent fills it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;
using TalmeVio.Web.SpreadsheetFunctions;
using TalmeVio.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public class ButtonSerialiser : ExportedExcelControlSerialiser
  {
    private WebSheet m_Sheet;
    private WebButton m_Button;
    private int m_ButtonIndex;

    /// <summary>
    /// Defaults to false, so no button is written until a caller sets WriteInteractiveElements.
    /// </summary>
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

    public ButtonSerialiser(WebBook Book,
      WebSheet Sheet,
      int Zoom,
      WebButton Button,
      int ButtonIndex)
      : base(Book, Zoom)
    {
      m_Sheet = Sheet;
      m_Button = Button;
      m_ButtonIndex = ButtonIndex;
    }

    override protected IFloatingWebObject FloatingObject { get { return m_Button; } }
    override protected ExportedExcelControl Control { get { return m_Button; } }

    protected override void Render(HtmlTextWriter writer)
    {
      if (m_Button.Visible && WriteInteractiveElements)
      {
        // Runs before the TM1 appearance is read in CreateButton, SetButtonContent and
        // AddCssAttributes, so those see the values updated from the cells.
        UpdateButton();

        var btn = CreateButton();
        // View state is off, so the element's state comes from m_Button on every render.
        btn.EnableViewState = false;
        btn.Attributes["BTNID"] = m_ButtonIndex.ToString();

        SetButtonContent(btn);

        btn.Disabled = !m_Button.Enabled;

        // ExecuteScript takes precedence: a button with both flags set is tagged only as
        // ExecuteScript.
        if (m_Button.ExecuteScript)
        {
          // This is used for performing ExecuteScript operations in an async manner and back filling the spreadsheet with partial results
          btn.Attributes["XL3ButtonType"] = "ExecuteScript";
        }
        else if (m_Button.Recalculate)
        {
          btn.Attributes["XL3ButtonType"] = "Recalculate";
        }

        var executionInfo = m_Button.ExecutionInfo;
        if (executionInfo != null)
        {
          if (executionInfo.Status == TaskStatus.Running)
          {
            // A running execution also disables the element through the raw attribute, on top of
            // Disabled set from Enabled.
            btn.Attributes["disabled"] = "disabled";
          }
          var className = HtmlSerialiser.GetExecutionStatusCssClassName(executionInfo, out var title);
          if (title != null)
            btn.Attributes["title"] = title;
          // The status class is written whenever execution info exists; the title is only set when
          // the helper returns one.
          btn.Attributes["class"] = className;
        }

        // AddCssAttributes writes only into Style, so it does not disturb the class and title set
        // above.
        AddControlAttributes(btn);
        AddPositionAttributes(btn);
        AddCssAttributes(btn);

        this.Controls.Add(btn);
      }

      base.Render(writer);
    }

    private System.Web.UI.HtmlControls.HtmlControl CreateButton()
    {
      // In the null-conditional chain, a missing action button, appearance or image, or an empty
      // image array, compares as false and yields a plain input button.
      if (m_Button.TM1ActionButton?.Appearance?.ProcessImage?.Length > 0)
      {
        return new System.Web.UI.HtmlControls.HtmlButton();
      }

      return new System.Web.UI.HtmlControls.HtmlInputButton();
    }

    private void SetButtonContent(System.Web.UI.HtmlControls.HtmlControl btn)
    {
      // This branch is taken only for an HtmlButton, which CreateButton returns only when
      // ProcessImage is non-empty.
      if (btn is HtmlButton) {
        btn.Style["padding"] = "0px";
        var img = m_Button.TM1ActionButton.Appearance.ProcessImage;
        var imgCtrl = new HtmlGenericControl("img");
        // The image bytes are inlined as a PNG data URI sized to fill the button.
        imgCtrl.Attributes["src"] = "data:image/png;base64," + Convert.ToBase64String(img);
        imgCtrl.Style["width"] = "100%";
        imgCtrl.Style["height"] = "100%";

        ((HtmlButton)btn).Controls.Add(imgCtrl);
      }
      else if (btn is HtmlInputButton) { 
        ((HtmlInputButton)btn).Value = m_Button.Text;
      }
    }

    /// <summary>
    /// Updates the ActionButton from the cells for TM1ActionButtons.
    /// </summary>
    private void UpdateButton()
    {
      m_Button.TM1ActionButton?.UpdateFromCells(m_Sheet);
    }


    private void AddCssAttributes(System.Web.UI.HtmlControls.HtmlControl btn)
    {
      // A missing action button or appearance counts as not a hyperlink and falls back to the
      // button's own colours.
      if (m_Button.TM1ActionButton?.Appearance?.DisplayHyperlink ?? false)
      {
        btn.Style["border"] = "0px";
        btn.Style["background-color"] = System.Drawing.ColorTranslator.ToHtml(Color.White);
        btn.Style["color"] = System.Drawing.ColorTranslator.ToHtml(Color.Blue);
        btn.Style["text-decoration"] = "underline";
        btn.Style["cursor"] = "pointer";
      }
      else
      {
        btn.Style["background-color"] = System.Drawing.ColorTranslator.ToHtml(m_Button.BackColour);
        btn.Style["color"] = System.Drawing.ColorTranslator.ToHtml(m_Button.ForeColour);
      }

      if (!string.IsNullOrEmpty(m_Button.FontName))
      {
        btn.Style["font-family"] = TalmeVio.View.CssWriter.QuoteFontName(m_Button.FontName);
      }
      if (m_Button.FontSize > 0)
      {
        // The size is written in points, e.g. FontSize 10 gives 10pt; zero or a negative size
        // leaves the browser default.
        btn.Style["font-size"] = (m_Button.FontSize).ToString() + "pt";
      }
      if (m_Button.FontBold)
      {
        btn.Style["font-weight"] = "bold";
      }
      if (m_Button.FontItalic)
      {
        btn.Style["font-style"] = "italic";
      }
      if (m_Button.FontUnderline)
      {
        // In hyperlink mode this sets the same underline value already written above.
        btn.Style["text-decoration"] = "underline";
      }
    }



  }
}
