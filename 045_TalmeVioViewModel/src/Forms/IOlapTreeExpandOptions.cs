/*
 * Declares a form that is initialised with a child count and an expansion maximum, and returns
 * either ReturnAll or a count in ReturnX.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IOlapTreeExpandOptions : TalmeVio.ViewModel.Forms.IForm
	{
		bool ReturnAll { get; }
		int ReturnX { get; }

		void Init(int childCount, int expandMax);
	}
}
