namespace TalmeVio.ViewModel.VueControllers
{
	public partial class BusinessTableTemplateVueController : ReportVueController
	{
	}
}
