namespace SolreNix.UserControl
{
	public partial class MemberSearchAdvanced
	{
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
		protected global::System.Web.UI.HtmlControls.HtmlInputText searchtext;
		protected global::System.Web.UI.HtmlControls.HtmlInputButton searchbutton;
		protected global::System.Web.UI.HtmlControls.HtmlSelect searchby;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl basicsettings;
		protected global::System.Web.UI.HtmlControls.HtmlAnchor toggleadvanced;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl advancedsettings;
		protected global::System.Web.UI.HtmlControls.HtmlAnchor togglebasic;
		protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox restricttolevel;
		protected global::System.Web.UI.HtmlControls.HtmlSelect level;
		protected global::System.Web.UI.HtmlControls.HtmlSelect property;
		protected global::System.Web.UI.HtmlControls.HtmlSelect casesensitivity;
		protected global::System.Web.UI.HtmlControls.HtmlGenericControl results;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden connection;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden hierarchy;
		protected global::System.Web.UI.HtmlControls.HtmlInputHidden ctrlprops;
	}
}
