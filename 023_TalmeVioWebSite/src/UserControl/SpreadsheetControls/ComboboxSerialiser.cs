/*
 * Writes a drop-down list for one spreadsheet combo box when it is visible and interactive output
 * is requested. Each item's value is its zero-based position, and its text has spaces turned into
 * non-breaking spaces, so text matching below compares against that altered form. A book-linked
 * combo gets a client onchange handler and reads its linked cell on the active worksheet,
 * selecting by one-based index or by text according to OutputType. An unlinked combo uses its
 * stored SelectedIndex.
 */
using System;
using System.Linq;
using System.Web;

using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Site.UserControl.SpreadsheetControls
{
  public class ComboboxSerialiser : ExportedExcelControlSerialiser
  {
    private WebComboBox m_Combo;
    private int m_ComboIndex;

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

    public ComboboxSerialiser(WebBook Book, int Zoom, WebComboBox Combo, int ComboIndex)
      : base(Book, Zoom)
    {
      m_Combo = Combo;
      m_ComboIndex = ComboIndex;
    }

    override protected IFloatingWebObject FloatingObject { get { return m_Combo; } }
    override protected TalmeVio.Web.Mvc.Model.ExportedExcelControl Control { get { return m_Combo; } }

    /// <summary>
    /// Computed once, so both the item texts and the linked cell text can be converted with the
    /// same non-breaking character.
    /// </summary>
    static readonly char nbsp = HttpUtility.HtmlDecode("&nbsp;")[0];

    protected override void Render(System.Web.UI.HtmlTextWriter writer)
    {
      if (m_Combo.Visible && WriteInteractiveElements)
      {
        var dd = new System.Web.UI.WebControls.DropDownList();
        dd.EnableViewState = false;
        dd.Attributes["CBID"] = m_ComboIndex.ToString();
        if (m_Combo.Items != null)
        {
          int itemIndex = 0;
          foreach (string itemText in m_Combo.Items)
          {
            // The value is the item's position, e.g. the third item gets value 2, regardless of
            // its text.
            var item = new System.Web.UI.WebControls.ListItem(itemText, itemIndex.ToString());
            if (!string.IsNullOrEmpty(item.Text))
            {
              // The same replacement is applied to the linked cell text in the text case, so both
              // sides compare in the same form.
              item.Text = item.Text.Replace(' ', nbsp);
            }
            dd.Items.Add(item);
            ++itemIndex;
          }
        }

        if (m_Combo.IsLinkedToBook)
        {
          dd.Attributes["LINKED"] = "Y";
          // Only linked combos get this handler, which passes the list element to the workbook's
          // client script.
          dd.Attributes["onchange"] = "TalmeVio.WorkbookManager.GetWorkbook(event).ComboBoxValueChanged(TalmeVio.GetEventTarget(event))";

          var linkedValue = Book.Workbook.ActiveWorksheet.EvaluateRange(m_Combo.LinkedCellAddress);
          if (linkedValue != null)
          {
            // Any OutputType other than these two cases leaves the default selection.
            switch (m_Combo.OutputType)
            {
              case "indexbase1":
                {
                  int selectedIndex = 0;
                  if (linkedValue.ValueType == SpreadsheetGear.ValueType.Number)
                  {
                    // The cell number is truncated to an int, then made zero-based, e.g. 2.7
                    // becomes 2 and then index 1.
                    selectedIndex = (int)(double)linkedValue.Value;
                    selectedIndex -= 1;
                  }
                  // Indexes past the end leave the default selection; a cell value of 0 or less
                  // gives a negative index, which also leaves the default selection.
                  if (selectedIndex >= 0 && selectedIndex < dd.Items.Count)
                  {
                    dd.SelectedIndex = selectedIndex;
                  }
                  break;
                }
              case "text":
                {
                  // Falls back to the raw value's string form when the cell has no text.
                  string text = linkedValue.Text;
                  if (string.IsNullOrEmpty(text) && (linkedValue.Value != null))
                  {
                    text = linkedValue.Value.ToString();
                  }
                  if (!string.IsNullOrEmpty(text))
                  {
                    text = text.Replace(' ', nbsp);
                  }
                  foreach (System.Web.UI.WebControls.ListItem item in dd.Items)
                  {
                    // The first item whose converted text matches exactly is selected; no match
                    // leaves the default selection.
                    if (item.Text == text)
                    {
                      item.Selected = true;
                      break;
                    }
                  }
                  break;
                }
            }
          }
        }
        else
        {
          dd.Attributes["LINKED"] = "N";
          dd.SelectedIndex = m_Combo.SelectedIndex;
        }

        dd.Enabled = m_Combo.Enabled;

        AddControlAttributes(dd);
        AddPositionAttributes(dd);
        AddCssAttributes(dd);

        this.Controls.Add(dd);
      }

      base.Render(writer);
    }

    private void AddCssAttributes(System.Web.UI.WebControls.DropDownList dd)
    {
      dd.BackColor = m_Combo.BackColour;
      dd.ForeColor = m_Combo.ForeColour;

      if (!string.IsNullOrEmpty(m_Combo.FontName))
      {
        dd.Style["font-family"] = TalmeVio.View.CssWriter.QuoteFontName(m_Combo.FontName);
      }
      if (m_Combo.FontSize > 0)
      {
        // The size is written in points, e.g. FontSize 11 gives 11pt; zero or a negative size
        // leaves the browser default.
        dd.Style["font-size"] = (m_Combo.FontSize).ToString() + "pt";
      }
      if (m_Combo.FontBold)
      {
        dd.Style["font-weight"] = "bold";
      }
      if (m_Combo.FontItalic)
      {
        dd.Style["font-style"] = "italic";
      }
      if (m_Combo.FontUnderline)
      {
        dd.Style["text-decoration"] = "underline";
      }
    }

  }
}
