using System.Collections.Generic;

namespace TalmeVio.Data.ReportDefinition
{
	/// <summary>
	/// A selection item made of a computed set of members instead of a single unique name.
	/// </summary>
	public abstract class CustomSelectionItem : SelectionItem
	{
		public enum MemberModes
		{
			Validate,
			UniqueName,
			Caption,
			Key,
			Default,
			ForwardFunction
		}

		/// <summary>
		/// Determines how we handle blank members in a set.
		/// </summary>
		public enum BlankHandling
		{
			/// <summary>
			/// Query the default member for the hierarchy and use that instead.
			/// </summary>
			DefaultMember,

			/// <summary>
			/// Just copy the last member in the hierarchy into the cell.
			/// Warning: This can result in the wrong members being chosen if the set contains only part of a complete hierarchy.
			/// </summary>
			CopyPrevious,

			/// <summary>
			/// Add an error for this cell.
			/// </summary>
			Error,

			/// <summary>
			/// Keep the blank: the member before it spans the blank cells.
			/// </summary>
			Preserve,
			Exclude,
			WhenSelected
		}

		public string CaptionOverride { get; set; }

		/// <summary>
		/// An override that is not empty beats the computed caption; an empty override falls back
		/// to GetCaption.
		/// </summary>
		public override string Caption
		{
			get
			{
				if (!CaptionOverride.IsNullOrEmpty())
					return CaptionOverride;

				return GetCaption();
			}
		}

		/// <summary>
		/// Only subclasses that return true are expected to implement GetSelections.
		/// </summary>
		public virtual bool UseSelections => false;

		public abstract IList<string> GetMembers();

		public virtual IList<SelectionItem> GetSelections()
		{
			throw new System.NotImplementedException();
		}

		public abstract string GetCaption();

		public abstract CustomSelectionItem Clone();

		public abstract Report Report { get; }
	}
}
