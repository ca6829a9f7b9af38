namespace TalmeVio.Extensions
{
	using TalmeVio.Extensions.UI;

	/// <summary>
	/// Extensions will implement this interface.  It is the factory function that will create all the other extension classes
	/// </summary>
	public interface IExtensionFactory
	{
		/// <summary>
		/// Called at startup.
		/// </summary>
		void ApplicationStart();

		/// <summary>
		/// Called at the end of the application.
		/// </summary>
		void ApplicationEnd();

		/// <summary>
		/// Called when the application throws an exception
		/// </summary>
		/// <param name="e"/>
		void ExceptionThrown(ExceptionThrownEventArgs e);

		/// <summary>
		/// Creates the workbook extension.
		/// </summary>
		/// <returns></returns>
		IWorkbookExtension CreateWorkbookExtension();

		/// <summary>
		/// Creates the UI extension. If no extensions are required this method 
		/// can return null
		/// </summary>
		/// <returns></returns>
		IUIExtension CreateUIExtension();

		/// <summary>
		/// Returns debugging information as a string - optional
		/// </summary>
		/// <returns>Debugging information as a string.</returns>
		string GetDebugInfo();
	}
}
