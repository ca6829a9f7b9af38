namespace TalmeVio.Extensions
{
	/// <summary>
	/// Defines a Workbook Parameter.
	/// </summary>
	public interface IWorkbookParameter
	{
		/// <summary>
		/// Gets the name of the Parameter.
		/// </summary>
		/// <value>The name.</value>
		string Name { get; }

		/// <summary>
		/// Gets the value of this Parameter.
		/// </summary>
		/// <value>The value.</value>
		string Value { get; set;}

		/// <summary>
		/// Gets the multi-value.
		/// </summary>
		/// <value>The multi-value.</value>
		object[] Values { get; set; }
	}
}
