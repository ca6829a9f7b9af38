namespace TalmeVio.Extensions
{
	/// <summary>
	/// Encapsulates member data returned from a Pivot or from a database connection.
	/// </summary>
	/// <remarks>
	/// This is the member on an axis capable of being expanded and contracted.
	/// It is not suitable for slicers where the member hierarchical ordering is not
	/// important.
	/// </remarks>
	public interface IMember
	{
		/// <summary>
		/// Gets the unique name of the member.
		/// </summary>
		/// <remarks>
		/// This reflects the unique name of the underlying data source.
		/// </remarks>
		string UniqueName { get; }

		/// <summary>
		/// Gets the friendly name of the member.
		/// </summary>
		/// <remarks>
		/// The caption of the member may reflect a formatted version of
		/// the unique name of the underlying data source.
		/// </remarks>
		string Caption { get; }
	}
}
