using TalmeVio.Model;

namespace TalmeVio.ViewModel.Forms
{
	public interface ISmallMultipleProperties : IForm
	{
		/// <summary>
		/// Supplies the chart whose properties are edited.
		/// </summary>
		void SetContext(SmallMultipleChart Chart);
	}
}
