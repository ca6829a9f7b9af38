namespace SolreNix.UserControl.Dialogs
{
    public partial class GradientPickerDialog
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl gradPicker;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton gradSmooth;
        protected global::System.Web.UI.HtmlControls.HtmlSelect colorSystem;
        protected global::System.Web.UI.HtmlControls.HtmlInputText startColor;
        protected global::System.Web.UI.HtmlControls.HtmlInputButton swapStartEnd;
        protected global::System.Web.UI.HtmlControls.HtmlInputText endColor;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton centreLow;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton centreMidLow;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton centreMiddle;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton centreMidHigh;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton centreHigh;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton gradSegments;
        protected global::System.Web.UI.HtmlControls.HtmlSelect segmentPicker;
        protected global::System.Web.UI.HtmlControls.HtmlInputRadioButton gradBands;
        protected global::System.Web.UI.HtmlControls.HtmlInputGenericControl bandCount;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl bandColors;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl bandNumbers;
        protected global::System.Web.UI.HtmlControls.HtmlInputHidden json;
        protected global::System.Web.UI.HtmlControls.HtmlImage preview;
    }
}
