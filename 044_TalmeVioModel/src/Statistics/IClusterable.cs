namespace TalmeVio.Model.Statistics
{
	/// <summary>
	/// An item grouped by clustering; Cluster is written back after the Values are compared.
	/// </summary>
	public interface IClusterable
	{
		/// <summary>
		/// Numeric data associated with IClusterValue
		/// </summary>
		double[] Values { get; }

		/// <summary>
		/// Cluster number calculated from Values
		/// </summary>
		int Cluster { get; set; }
	}
}
