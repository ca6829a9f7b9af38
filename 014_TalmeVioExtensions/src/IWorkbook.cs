namespace TalmeVio.Extensions
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Represents a workbook in TalmeVio
	/// </summary>
	public interface IWorkbook
	{
		/// <summary>
		/// Gets the workbook name.
		/// </summary>
		/// <value>The name.</value>
		string Name { get; }

		/// <summary>
		/// Gets the path to the workbook
		/// </summary>
		/// <value>The file path.</value>
		string FilePath { get; }

		/// <summary>
		/// Gets the Connections collection.
		/// </summary>
		/// <value>The Connections.</value>
		IConnectionCollection Connections { get; }

		/// <summary>
		/// Gets the Connections collection.
		/// </summary>
		/// <value>The Connections.</value>
		ISqlConnectionCollection SqlConnections { get; }

		/// <summary>
		/// Gets the Parameters collection.
		/// </summary>
		/// <value>The Parameters.</value>
		IWorkbookParameterCollection Parameters { get; }

		/// <summary>
		/// Gets the worksheets.
		/// </summary>
		/// <value>The Worksheets.</value>
		IWorksheetCollection Worksheets { get; }

		/// <summary>
		/// Gets the currently active worksheet.
		/// </summary>
		/// <value>The active sheet.</value>
		IWorksheet ActiveSheet { get; }

		/// <summary>
		/// Global workbook collection of name-value pairs. This allows extensions
		/// to read and write persistent name-value pairs which are saved in the
		/// workbook
		/// </summary>
		Dictionary<string, string> CustomProperties { get; }

		/// <summary>
		/// Occurs when the book has finished opening
		/// </summary>
		event EventHandler Open;

		/// <summary>
		/// Occurs before the book closes
		/// </summary>
		event EventHandler Close;

		/// <summary>
		/// Occurs before the entire book is re-calculated e.g. when the Refresh All button is clicked.
		/// </summary>
		event EventHandler BeforeCalculate;

		/// <summary>
		/// Occurs after the first pass of the re-calculation has happened. Enables modification of widgets and/or parameters for second pass
		/// </summary>
		event EventHandler AfterFirstCalculatePass;

		/// <summary>
		/// Occurs after the entire book has been re-calculated e.g. after the Refresh All button is clicked or a slicer on cube pivot is changed.
		/// </summary>
		event EventHandler AfterCalculate;

		/// <summary>
		/// Occurs when a Connection has been changed by a Widget or Extension.
		/// </summary>
		event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

		/// <summary>
		/// Occurs when Toolbar Button has been clicked.
		/// </summary>
		event EventHandler<ToolbarButtonClickEventArgs> ToolbarButtonClick ;

		/// <summary>
		/// Refreshes all the grids on the workbook
		/// </summary>
		/// <param name="ConnectionID">If not null, only those grids using the specified 
		/// connection will be refreshed. Otherwise, all grids will be refreshed</param>
		void RefreshGrids(int? ConnectionID);

		/// <summary>
		/// Apply the parameters to the local parameters collection.
		/// </summary>
		void ApplyParameters(IEnumerable<IWorkbookParameter> Parameters);
	}
}
