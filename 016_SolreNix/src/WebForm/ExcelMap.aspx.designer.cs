namespace SolreNix.WebForm {
    public partial class ExcelMap {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
