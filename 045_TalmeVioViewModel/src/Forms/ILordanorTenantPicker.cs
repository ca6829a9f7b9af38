/*
 * Declares a form that exposes a chosen server and tenant as read-only strings.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface ILordanorTenantPicker : TalmeVio.ViewModel.Forms.IForm
	{
		string Server { get; }

		string Tenant { get; }

	}
}
