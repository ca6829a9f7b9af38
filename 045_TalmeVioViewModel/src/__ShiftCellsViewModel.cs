using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
	// This class creates the shift cells view model.
	// It just contains the ShiftCells.Down, ShiftCells.Right and ShiftCells.NoShift options.
	public class __ShiftCellsViewModel
	{
		/// <summary>
		/// A new list is built on every call, in the order Down, Right, None, which is the order
		/// shown to the user.
		/// </summary>
		public static List < ShiftCellsItemViewModel > GetShiftCellsVM()
		{
			List < ShiftCellsItemViewModel > shiftCellsItems = new List < ShiftCellsItemViewModel >()
			{
				new ShiftCellsItemViewModel( Model.ShiftCells.Down, EnumViewModelHelper.GetLocalCaption( Model.ShiftCells.Down ) ),
				new ShiftCellsItemViewModel( Model.ShiftCells.Right, EnumViewModelHelper.GetLocalCaption( Model.ShiftCells.Right ) ),
				new ShiftCellsItemViewModel( Model.ShiftCells.NoShift, EnumViewModelHelper.GetLocalCaption( Model.ShiftCells.NoShift ) )
			};

			return shiftCellsItems;
		}
	}

	/// <summary>
	/// One choice in the shift cells list; set only through the constructor, so it cannot change
	/// after it is made.
	/// </summary>
	public class ShiftCellsItemViewModel
	{
		public string DisplayText
		{
			get;
			private set;
		}
		public ShiftCells Value
		{
			get;
			private set;
		}

		public ShiftCellsItemViewModel( ShiftCells id, string displayText )
		{
			Value = id;
			DisplayText = displayText;
		}

		public override string ToString()
		{
			// Lists that have no display member bound show this caption instead of the enum name.
			return DisplayText; // what appears in user-friendly list box, adviced to use display value
		}
	}
}
