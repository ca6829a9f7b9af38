/*
 * At prerender, creates one MemberPickerDropDown per entry in MemberPickers, in list order. Every
 * picker shares this control's connection and hierarchy and takes its own label and member.
 * Entries must be added before prerender.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using TalmeVio;
using TalmeVio.Data;
using TalmeVio.Web.Site.UserControl;
using TalmeVio.Web.Site.WebControls;

namespace SolreNix.UserControl
{
  public partial class MultipleMemberPickerDropDown : TalmeVio.Web.Site.WebControls.UserControl
  {
    /// <summary>
    /// This is a plain label and member pair; either may be left null by the shorter constructors.
    /// </summary>
    public class MemberPicker
    {
      public MemberPicker()
      {
      }

      public MemberPicker(string lbl)
      {
        this.Label = lbl;
      }

      public MemberPicker(string lbl, string mem)
      {
        this.Label = lbl;
        this.Member = mem;
      }

      public string Label { get; set; }
      public string Member { get; set; }
    }

    public MultipleMemberPickerDropDown()
    {
      this.MemberPickers = new List<MemberPicker>();
    }

    public Connection Connection { get; set; }
    public string Hierarchy { get; set; }
    public List<MemberPicker> MemberPickers { get; private set; }

    protected void Page_PreRender(object sender, EventArgs e)
    {
      for (int i = 0; i < this.MemberPickers.Count; i++)
      {
        // The control is loaded from its app-relative path and cast. It is created anew on each
        // prerender.
        MemberPickerDropDown mpdd = (MemberPickerDropDown) this.Page.LoadControl("~/UserControl/MemberPickerDropDown.ascx");
        // IDs follow the list index (mpdd0, mpdd1, ...), so they are unique within container.
        mpdd.ID = "mpdd" + i.ToString();
        mpdd.Connection = this.Connection;
        mpdd.Hierarchy = this.Hierarchy;
        mpdd.LabelText = this.MemberPickers[i].Label;
        mpdd.Member = this.MemberPickers[i].Member;
        this.container.Controls.Add(mpdd);
      }
    }
  }
}
