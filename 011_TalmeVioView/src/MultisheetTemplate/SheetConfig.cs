using System;
using System.Collections.Generic;
using System.Drawing;

using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.View.MultisheetTemplate
{
	/// <summary>
	/// Part one of a multisheet template definition.  This configuration relates to one sheet.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("{SheetName}")]
	internal class SheetConfig
	{
		/* Configurable settings */
		public Dictionary<string, object> Settings;
		/// <summary>
		/// Also used in the exception message from SourceWorksheet.
		/// </summary>
		public string SheetName;
		public Connection Connection;
		public string ColumnsName;
		public Range ColumnHierarchiesRange;
		public Range ColumnsRange;
		public string RowsName;
		public Range RowHierarchiesRange;
		public Range RowsRange;
		public Range FiltersRange;

		/// <summary>
		/// The Worksheet containing the configuration (where row and column members are)
		/// </summary>
		public Worksheet SourceWorksheet
		{
			get
			{
				// ColumnsRange is preferred; RowsRange is used only when ColumnsRange is null or
				// its Worksheet is null. With neither found, reading this property throws rather
				// than returning null.
				return ColumnsRange?.Worksheet
					?? RowsRange?.Worksheet
					?? throw new InvalidOperationException("No ColumnMembers or RowMembers found for " + SheetName + ".");
			}
		}

		/// <summary>
		/// The calculated details of the target worksheet and output area
		/// </summary>
		public TargetInformation TargetInfo { get; private set; } = new TargetInformation();

		/// <summary>
		/// Where does the data go...
		/// </summary>
		internal class TargetInformation
		{
			public Worksheet Worksheet;
			/// <summary>
			/// Rectangle holds integer X, Y, Width and Height; the fields' meaning (cells, rows or
			/// pixels) is set wherever the area is calculated.
			/// </summary>
			public Rectangle OutputDataArea;
		}
	}
}
