namespace TalmeVio.Extensions
{
	/// <summary>
	/// Provides an Interface to list Workbook Parameters.
	/// </summary>
	public interface IWorkbookParameterCollection
	{
		/// <summary>
		/// Gets the Count.
		/// </summary>
		/// <value>The count.</value>
		int Count { get; }

		/// <summary>
		/// Workbook Parameter Indexer, 1 based to match Excel.
		/// </summary>
		/// <param name="Index">The index.</param>
		/// <returns></returns>
		IWorkbookParameter this[int Index] { get; }

		/// <summary>
		/// Gets the <see cref="IWorkbookParameter"/> with the specified name.
		/// </summary>
		/// <param name="Name">The name.</param>
		/// <returns></returns>
		IWorkbookParameter this[string Name] { get; }
	}
}
