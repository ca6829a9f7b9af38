using System.Web.UI.HtmlControls;

namespace SolreNix.UserControl
{
	public partial class NumberFormatSelector
	{
		protected HtmlSelect categories;
		protected HtmlInputText sampletext;
		protected HtmlInputButton previewbutton;
		protected HtmlInputText previewtext;
		protected HtmlGenericControl categorydetailcontainer;
		protected HtmlInputText number_decimalplaces;
		protected HtmlInputCheckBox number_thousandsep;
		protected HtmlSelect number_negative;
		protected HtmlInputText currency_decimalplaces;
		protected HtmlSelect currency_symbol;
		protected HtmlSelect currency_negative;
		protected HtmlInputText accounting_decimalplaces;
		protected HtmlSelect accounting_symbol;
		protected HtmlInputText percentage_decimalplaces;
		protected HtmlInputText scientific_decimalplaces;
		protected HtmlInputText custom_text;
	}
}
