namespace SolreNix.WebForm.Scheduling
{
    public partial class SmtpConfiguration
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl criticalErrorText;
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.WebControls.ListBox smtpConfigurations;
        protected global::System.Web.UI.WebControls.Button editSmtpButton;
        protected global::System.Web.UI.WebControls.Button deleteSmtpButton;
        protected global::System.Web.UI.WebControls.Button addSmtpButton;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl errorText;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl editControls;
        protected global::System.Web.UI.WebControls.Label serverNameLabel;
        protected global::System.Web.UI.WebControls.TextBox serverName;
        protected global::System.Web.UI.WebControls.Label serverPortLabel;
        protected global::System.Web.UI.WebControls.TextBox serverPort;
        protected global::System.Web.UI.WebControls.Label useSslLabel;
        protected global::System.Web.UI.WebControls.CheckBox useSsl;
        protected global::System.Web.UI.WebControls.Label connectionTimeoutLabel;
        protected global::System.Web.UI.WebControls.TextBox connectionTimeout;
        protected global::System.Web.UI.WebControls.Label fromAddressLabel;
        protected global::System.Web.UI.WebControls.TextBox fromAddress;
        protected global::System.Web.UI.WebControls.Label accountNameLabel;
        protected global::System.Web.UI.WebControls.TextBox accountName;
        protected global::System.Web.UI.WebControls.Label passwordLabel;
        protected global::System.Web.UI.WebControls.TextBox password;
        protected global::System.Web.UI.WebControls.Label password2Label;
        protected global::System.Web.UI.WebControls.TextBox password2;
        protected global::System.Web.UI.WebControls.TextBox testEmailAddress;
        protected global::System.Web.UI.WebControls.Button testButton;
        protected global::System.Web.UI.WebControls.Button saveButton;
        protected global::System.Web.UI.WebControls.HiddenField id;
    }
}
