namespace SolreNix.UserControl
{
  public partial class MultipleMemberPickerDropDown
  {
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
  }
}
