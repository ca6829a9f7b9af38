/*
 * Declares a user control with a GUID and a read-only TopLeftCell range.
 */
using TalmeVio.Model;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IFloatingUserControl : IUserControl, IGuidObject
	{
		Range TopLeftCell { get; }
	}
}
