namespace TalmeVio.Model.Statistics
{
	/// <summary>
	/// Selects how each value is rescaled before members are compared.
	/// </summary>
	public enum NormalizationModes
	{
		/// <summary>
		/// Calculate standard deviations from mean of set
		/// </summary>
		Gaussian,
		/// <summary>
		/// Use range between minimum and maximum members to normalize members
		/// </summary>
		Linear
	}
}
