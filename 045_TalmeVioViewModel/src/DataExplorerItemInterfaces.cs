namespace TalmeVio.ViewModel
{
	/// <summary>
	/// Marks a database (or data set) item of a query editor's object tree.
	/// </summary>
	public interface IDatabaseViewModel
	{
	}

	/// <summary>
	/// Marks a column item of a query editor's object tree.
	/// </summary>
	public interface IColumnViewModel
	{
	}
}
