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

	/// <summary>
	/// The newer properties dialog of a small multiple (dynamic) chart.
	/// </summary>
	public interface IDynamicChartProperties : IForm
	{
		/// <summary>
		/// Supplies the chart whose properties are edited.
		/// </summary>
		void SetContext(SmallMultipleChart Chart);
	}
}
