namespace SolreNix.UserControl
{
    public partial class GridOptionsEditor
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tabs;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl connection;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox autosize;
        protected global::System.Web.UI.HtmlControls.HtmlSelect writebackrefreshtype;
        protected global::System.Web.UI.HtmlControls.HtmlInputText title;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox mergecolumncells;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox mergerowcells;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox drillindicator;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox indentdrilled;
        protected global::System.Web.UI.HtmlControls.HtmlInputText indentspaces;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox filtershidden;
        protected global::System.Web.UI.HtmlControls.HtmlSelect mempropdisplay;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox mempropincell;
        protected global::System.Web.UI.HtmlControls.HtmlTextArea mdx;
    }
}
