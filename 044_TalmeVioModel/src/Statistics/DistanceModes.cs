namespace TalmeVio.Model.Statistics
{
	/// <summary>
	/// Selects how the distance between two clusterable value arrays is measured.
	/// </summary>
	public enum DistanceModes
	{
		/// <summary>
		/// Calculate deviations based on absolute values of differences between members
		/// </summary>
		Pythagorean,
		/// <summary>
		/// Calculate deviations based on mean deviation of differences between members
		/// </summary>
		Manhattan
	}
}
