namespace TalmeVio.Extensions
{
	/// <summary>
	/// Represents an TalmeVio worksheet
	/// </summary>
	public interface IWorksheet
	{
		/// <summary>
		/// Gets the name of the worksheet
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Gets the workbook to which this worksheet belongs
		/// </summary>
		IWorkbook Workbook { get; }

		/// <summary>
		/// Gets the slicers.
		/// </summary>
		/// <value>The Slicers.</value>
		ISlicerCollection Slicers { get; }
	}
}
