namespace SolreNix.WebForm
{
    public partial class Banner
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm Form1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl AdHocButton;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl AnalyticsButton;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl ScheduleButton;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl HelpButton;

        protected global::System.Web.UI.WebControls.Image BrandImage;
    }
}
