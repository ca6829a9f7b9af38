namespace TalmeVio.Extensions
{

	/// <summary>
	/// Lets the host raise extension events from outside the workbook implementation.
	/// </summary>
	public interface IFireExtensionEvents
	{
		/// <summary>
		/// Fire the IWorkbookOnConnectionChanged Event.
		/// </summary>
		/// <param name="conn">The conn.</param>
		void FireIWorkbookOnConnectionChanged(IConnection conn );
	}
}
