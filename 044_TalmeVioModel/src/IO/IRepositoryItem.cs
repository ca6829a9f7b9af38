namespace TalmeVio.Model.IO
{
	/// <summary>
	/// A file or folder of the repository as shown when publishing.
	/// </summary>
	public interface IRepositoryItem
	{
		string Name { get; }
		string Path { get; set; }
		string AccessRight { get; }
	}
}
