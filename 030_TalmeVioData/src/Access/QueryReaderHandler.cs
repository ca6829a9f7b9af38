using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Collections;

namespace TalmeVio.Data.Access
{
	public abstract class QueryReaderHandler
	{
		public QueryReaderHandler()
		{
			Cancelled = false;
		}

		public static int[] GetCoordinatesFromAxisSizes(int[] AxisSizes, int CellOrdinal)
		{
			return GetCoordinatesFromTotalSizes(GetTotalSizes(AxisSizes), CellOrdinal);
		}

		/// <summary>
		/// Each axis's stride is the product of the sizes of all lower axes. Example: sizes {3,4,2}
		/// give {1,3,12}.
		/// </summary>
		public static int[] GetTotalSizes(int[] AxisSizes)
		{
			var totalSizes = new int[AxisSizes.Length];
			if (totalSizes.Length > 0)
			{
				totalSizes[0] = 1;
				for (int i = 1; i < AxisSizes.Length; i++)
				{
					totalSizes[i] = totalSizes[i - 1] * AxisSizes[i - 1];
				}
			}

			return totalSizes;
		}

		public static int[] GetCoordinatesFromTotalSizes(int[] TotalSizes, int CellOrdinal)
		{
			var coordinates = new int[TotalSizes.Length];
			if (coordinates.Length == 0)
				return coordinates;

			var rem = CellOrdinal;
			// Coordinates are peeled off from the highest axis down; axis 0 takes what is left,
			// since its stride is always 1. Example: totals {1,3,12} and ordinal 29 give (2,1,2).
			for (int i = TotalSizes.Length - 1; i > 0; i--)
			{
				coordinates[i] = rem / TotalSizes[i];
				rem = rem % TotalSizes[i];
			}

			coordinates[0] = rem;

			return coordinates;
		}

		public static int GetCellOrdinalFromTotalSizes(int[] TotalSizes, params int[] Coordinates)
		{
			// Expects at least one coordinate, and uses axis 0 without its stride because that
			// stride is always 1.
			int cellOrdinal = Coordinates[0];
			for (int i = 1; i < Coordinates.Length; i++)
			{
				cellOrdinal += Coordinates[i] * TotalSizes[i];
			}

			return cellOrdinal;
		}

		public static int GetCellCountFromAxisSizes(int[] AxisSizes)
		{
			// No axes gives zero cells rather than the empty product of one.
			var cellCount = (AxisSizes.Length == 0) ? 0 : AxisSizes[0];

			for (int i = 1; i < AxisSizes.Length; i++)
			{
				cellCount *= AxisSizes[i];
			}

			return cellCount;
		}

		public virtual bool ReadAxesInfo
		{
			get { return false; }
		}

		public virtual bool ReadAxes
		{
			get { return false; }
		}

		public virtual bool ReadAxesFilters
		{
			get { return false; }
		}

		public virtual bool ReadCellData
		{
			get { return false; }
		}

		public bool Cancelled { get; set; }

		public virtual void Cancel()
		{
			Cancelled = true;
		}
		/// <summary>
		/// Called before OnAxesInfo items are enumerated.
		/// </summary>
		public virtual void OnBegin() { }
		/// <summary>
		/// Called for each member in the fixed axis (named SLICER for 2007, and FILTER in 2008 and later), if requested.
		/// </summary>
		/// <param name="DimensionIndex">Same as Dimension Index passed in OnAxesInfo.</param>
		/// <param name="UniqueName">Same as Unique Name passed in OnAxesInfo.</param>
		public virtual void OnFilterAxes(int DimensionIndex, string UniqueName) { }
		/// <summary>
		/// Called before OnAxes info is enumerated.
		/// </summary>
		public virtual void OnBeforeAxesInfo() { }
		/// <summary>
		/// Called for each fact in each dimension in every restricted axis in order along the axis.
		/// </summary>
		/// <param name="Axis">The axis number - 0 for ROWS, 1 for COLUMNS, 2 for PAGES etc.  Note that is this number starts from zero.</param>
		/// <param name="UniqueName">The unique name of the member.</param>
		public virtual void OnAxesInfo(int Axis, string UniqueName, List<string> Properties) { }
		/// <summary>
		/// Called after all axes information has been enumerated.
		/// </summary>
		public virtual void OnAfterAxesInfo() { }
		/// <summary>
		/// Called before axis information is enumerated.
		/// </summary>
		public virtual void OnBeforeAxes() { }
		/// <summary>
		/// Called for each member in a restricted axis in axis order.
		/// </summary>
		/// <param name="Axis">The axis number - 0 for ROWS, 1 for COLUMNS, 2 for PAGES etc.  Note that is this number starts from zero.</param>
		/// <param name="DimensionIndex">The index of the dimension along the restricted axis.</param>
		/// <param name="UniqueName">The Unique Names of all the members along the axis for each dimension are enumerated.</param>
		/// <param name="Caption">The Captions of all the members along the axis for each dimension are enumerated.</param>
		/// <param name="LevelName">The Level Names of all the members along the axis for each dimension are enumerated.</param>
		/// <param name="DisplayInfo">Display information for the member - this is bitwise with FLAGS names suffixed by MDIF_</param>
		/// <param name="Properties">Extra properties returned with the member.</param>
		public virtual void OnAxes(int Axis, int DimensionIndex, string UniqueName, string Caption, string LevelName, int LevelNumber, MemberDisplayInfo DisplayInfo, PropertyCollection Properties) { }
		/// <summary>
		/// Called after all axes information is enumerated.
		/// </summary>
		public virtual void OnAfterAxes() { }

		public virtual void OnFormatInfo(string defaultFormat, Dictionary<string, string> measureFormats)
		{ 
		}
		/// <summary>
		/// Called before all cell information is enumerated.
		/// </summary>
		public virtual void OnBeforeCells() { }
		/// <summary>
		/// Called when each cell is enumerated.
		/// </summary>
		/// <param name="CellIndex">The cell index - this is calculated by totalling the position
		/// on each axis multiplied by the total axis sizes in all the lower axes.  The first
		/// ROWS axis size is 1, and subsequent axis sizes are the total size of the previous
		/// axes multiplied by the sizes.</param>
		/// <param name="Value">The value of the cell.</param>
		public virtual void OnCell(int CellIndex, double? Value, string FormatString, OrderedDictionary<string, string> Properties) { }
		/// <summary>
		/// Called when a text cell is enumerated.
		/// </summary>
		/// <param name="CellIndex">The cell index - this is calculated by totalling the position
		/// on each axis multiplied by the total axis sizes in all the lower axes.  The first
		/// ROWS axis size is 1, and subsequent axis sizes are the total size of the previous
		/// axes multiplied by the sizes.</param>
		/// <param name="Text">The text in the cell.</param>
		public virtual void OnCell(int CellIndex, string Text, OrderedDictionary<string, string> Properties) { }
		/// <summary>
		/// Called when a boolean cell is enumerated.
		/// These cells cannot be edited.
		/// </summary>
		/// <param name="CellIndex">The cell index - this is calculated by totalling the position
		/// on each axis multiplied by the total axis sizes in all the lower axes.  The first
		/// ROWS axis size is 1, and subsequent axis sizes are the total size of the previous
		/// axes multiplied by the sizes.</param>
		/// <param name="Value">The value of the cell - true, false or null.</param>
		public virtual void OnCell(int CellIndex, bool? Value, OrderedDictionary<string, string> Properties)
		{
			// Boolean cells are sent on as invariant text ("True" or "False"), or null when there
			// is no value, unless a subclass overrides this.
			OnCell(CellIndex, Value.HasValue ? Value.Value.ToString(CultureInfo.InvariantCulture) : null, Properties);
		}
		/// <summary>
		/// Called for cells with error values.
		/// </summary>
		/// <param name="CellIndex"></param>
		/// <param name="ErrorNumber"></param>
		/// <param name="ErrorDescription"></param>
		public virtual void OnCell(int CellIndex, long ErrorNumber, string ErrorDescription, OrderedDictionary<string, string> Properties) { }
		/// <summary>
		/// Called after all cell information is enumerated.
		/// </summary>
		public virtual void OnAfterCells() { }
		/// <summary>
		/// Called after all information is enumerated.
		/// </summary>
		public virtual void OnEnd() { }
	}
}
