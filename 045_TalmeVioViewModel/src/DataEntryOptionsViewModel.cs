/*
 * Edits a workbook's data-entry options. Each option is wrapped in a range-aware view model for
 * the dialog, and AcceptEdit writes the edited values back into the same options object. The hard
 * and soft validation pairs are written only when their flag is on; otherwise both parts of the
 * pair are cleared to null.
 */
using TalmeVio.Model;
using TalmeVio.Repository;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.ViewModel
{
	public class DataEntryOptionsViewModel : ObjectPropertiesBaseViewModel
	{
		public DataEntryOptionsViewModel(ApplicationContext ctx, DataEntryOptions options) : base(ctx, options)
        {
            Options = options;
            // Each validation check and message is wrapped so the dialog can bind it either to a
            // cell or to a literal value; the two save triggers are plain range pickers.
            ValidateWorkbookCheck = new BoolRangeViewModel(ctx, options.ValidateWorkbookCheck, true, null, false );
            ValidateWorkbookMessage = new StringRangeViewModel( ctx, options.ValidateWorkbookMessage, true, null, false );
            SaveTriggerRange = new RangeViewModel(ctx, options.SaveTriggerRange, false );
            PostSaveTriggerRange = new RangeViewModel(ctx, options.PostSaveTriggerRange, false);
            ValidateWorkbookSoftCheck = new BoolRangeViewModel(ctx, options.ValidateWorkbookSoftCheck, true, null, false);
            ValidateWorkbookSoftMessage = new StringRangeViewModel( ctx, options.ValidateWorkbookSoftMessage, true, null, false );
		}

        public DataEntryOptions Options { get; private set; }

        public StringRangeViewModel ValidateWorkbookSoftMessage
        {
            get; set;
        }

        public BoolRangeViewModel ValidateWorkbookSoftCheck
        {
            get; set;
        }

        public StringRangeViewModel ValidateWorkbookMessage
        {
            get; set;
        }

        public BoolRangeViewModel ValidateWorkbookCheck
        {
            get; set;
        }

		public RangeViewModel SaveTriggerRange
        {
            get; set;
        }

		public RangeViewModel PostSaveTriggerRange
		{
			get; set;
		}

		/// <summary>
		/// Backed by the base class's value store rather than by fields; AcceptEdit reads these
		/// flags to decide which validation pairs to keep.
		/// </summary>
		public bool IsWorkbookValidated
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

		public bool IsWorkbookSoftValidated
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

		public bool EnableDataEntry
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public override void AcceptEdit()
		{
			// Base changes are accepted first; after that the options object is changed in place.
			base.AcceptEdit();

            // A switched-off validation nulls both the check and the message, so the options never
            // keep half of a pair.
            if( IsWorkbookValidated )
            {
                Options.ValidateWorkbookMessage = ValidateWorkbookMessage.GetVariable();
                Options.ValidateWorkbookCheck = ValidateWorkbookCheck.GetVariable();
            }
            else
            {
                Options.ValidateWorkbookMessage = null;
                Options.ValidateWorkbookCheck = null;
            }

			if (IsWorkbookSoftValidated)
			{
				Options.ValidateWorkbookSoftMessage = ValidateWorkbookSoftMessage.GetVariable();
				Options.ValidateWorkbookSoftCheck = ValidateWorkbookSoftCheck.GetVariable();
			}
			else
			{
				Options.ValidateWorkbookSoftMessage = null;
                Options.ValidateWorkbookSoftCheck = null;
			}

			// Trigger ranges are copied without any condition, taking whatever range the pickers
			// currently hold.
			Options.SaveTriggerRange = SaveTriggerRange.Range;
			Options.PostSaveTriggerRange = PostSaveTriggerRange.Range;
		}
	}
}
