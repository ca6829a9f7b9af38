namespace SolreNix.UserControl.Dialogs
{
    public partial class RepositoryPickerWithParametersDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl container;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl RepTree;
        protected ReportParameterPicker Params;
        protected DatabaseRolePicker Roles;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox ReportEmailLink;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox ReportEmailFile;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox ReportSaveFile;
        protected global::System.Web.UI.HtmlControls.HtmlInputText ReportSaveFilePath;
        protected global::System.Web.UI.HtmlControls.HtmlInputCheckBox ReportEmailSaveFileLink;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton ReportAttachAs_Pdf;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton ReportAttachAs_StaticExcel;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton AttachSheets_All;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton AttachSheets_One;
        protected WorkbookSheetPicker Worksheets;
    }
}
