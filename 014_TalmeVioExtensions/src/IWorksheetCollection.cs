namespace TalmeVio.Extensions
{
	/// <summary>
	/// Represents a collection of worksheets within an TalmeVio workbook
	/// </summary>
	public interface IWorksheetCollection
	{
		/// <summary>
		/// Gets the number of worksheets in the collection
		/// </summary>
		int Count { get; }

		/// <summary>
		/// Gets the worksheet at the given index
		/// </summary>
		IWorksheet this[int Index] { get; }

		/// <summary>
		/// Gets the worksheet with the given name
		/// </summary>
		IWorksheet this[string Name] { get; }
	}
}
