using System;
using System.Runtime.InteropServices;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Model
{
	/// <summary>
	/// Arguments for events raised when a Grid is changed.
	/// </summary>
	[Guid("CBDB4B0F-14FC-4F34-8912-E63304BDBC24")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IGridEventArgs))]
	[ComVisible(true)]
	public class GridEventArgs : EventArgs, IGridEventArgs
	{
		/// <summary>
		/// Initialize a new instance of the <see cref="GridEventArgs"/> class.
		/// </summary>
		/// <param name="worksheet">The grid's worksheet</param>
		/// <param name="grid">The grid's definition</param>
		public GridEventArgs(Worksheet worksheet, Grid grid)
		{
			// The arguments are stored as given, and neither is checked for null.
			this.Worksheet = worksheet;
			this.Grid = grid;
		}

		/// <summary>
		/// Gets the grid's definition.
		/// </summary>
		public Grid Grid { get; private set; }

		/// <summary>
		/// The explicit implementation exposes the grid as object to COM clients. The typed
		/// property stays available to .NET callers.
		/// </summary>
		object IGridEventArgs.Grid => this.Grid;

		/// <summary>
		/// Gets the grid's worksheet.
		/// </summary>
		public Worksheet Worksheet { get; private set; }

		object IGridEventArgs.Worksheet => this.Worksheet;
	}

	/// <summary>
	/// Arguments for events raised when a grid's dimension has changed.
	/// </summary>
	[Guid("F094AE5F-C10E-4044-A298-BF1419E0D0BA")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(IGridDimensionEventArgs))]
	[ComVisible(true)]
	public class GridDimensionEventArgs : GridEventArgs, IGridDimensionEventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="GridDimensionEventArgs"/> class.
		/// </summary>
		/// <param name="worksheet">The grid's worksheet.</param>
		/// <param name="grid">The grid's definition.</param>
		/// <param name="dimension">The dimension that the event applies to.</param>
		public GridDimensionEventArgs(Worksheet worksheet, Grid grid, Dimension dimension)
			: base(worksheet, grid)
		{
			// Dimension is stored as given and may be null.
			Dimension = dimension;
		}

		/// <summary>
		/// Gets the dimension that raised the event.
		/// </summary>
		public Dimension Dimension { get; private set; }

		/// <summary>
		/// Each IGridDimensionEventArgs member is implemented separately. That interface declares
		/// its own Grid and Worksheet, which must map to the inherited properties.
		/// </summary>
		object IGridDimensionEventArgs.Dimension => Dimension;

		object IGridDimensionEventArgs.Grid => this.Grid;

		object IGridDimensionEventArgs.Worksheet => this.Worksheet;
	}
}
