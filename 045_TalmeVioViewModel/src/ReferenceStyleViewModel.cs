using System.Collections.Generic;
using TalmeVio.Model;

namespace TalmeVio.ViewModel
{
	// This class creates the reference style view model.
	// It just contains the ReferenceStyles.A1 and ReferenceStyles.R1C1 options.
	public class ReferenceStyleViewModel
	{
		/// <summary>
		/// A new list is built on every call, so callers may change it freely; the order here is
		/// the order shown, A1 first.
		/// </summary>
		public static List < ReferenceStyleItemViewModel > GetReferenceStylesVM()
		{
			List < ReferenceStyleItemViewModel > referenceStyles = new List < ReferenceStyleItemViewModel >()
			{
				new ReferenceStyleItemViewModel( Model.ReferenceStyles.A1, EnumViewModelHelper.GetLocalCaption( Model.ReferenceStyles.A1 ) ),
				new ReferenceStyleItemViewModel( Model.ReferenceStyles.R1C1, EnumViewModelHelper.GetLocalCaption( Model.ReferenceStyles.R1C1 ) )
			};

			return referenceStyles;
		}
	}

	/// <summary>
	/// One choice in the reference style list, pairing the value with its localized caption.
	/// </summary>
	public class ReferenceStyleItemViewModel
	{
		public string DisplayText
		{
			get;
			private set;
		}
		public ReferenceStyles Value
		{
			get;
			private set;
		}

		public ReferenceStyleItemViewModel( ReferenceStyles id, string displayText )
		{
			Value = id;
			DisplayText = displayText;
		}

		public override string ToString()
		{
			// Lists that have no display member bound fall back to this text.
			return DisplayText; // what appears in user-friendly list box, adviced to use display value
		}
	}
}
