namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that inserts a business rule.
	/// </summary>
	public interface IBusinessRuleInserter : IForm
	{
	}
}
