/*
 * Handles a workbook's data-entry save triggers and validation: around a save it writes true into
 * the configured trigger range, and validation reads soft and hard check ranges to return true,
 * null or false along with messages.
 */
using System.Collections.Generic;
using System.Text;
using TalmeVio.Model;
using TalmeVio.Resources;

namespace TalmeVio.Controller
{
    public class WorkbookDataEntryController
    {
        public Workbook Book { get; private set; }

        public WorkbookDataEntryController(Workbook book)
        {
            this.Book = book;
        }

        /// <summary>
        /// Returns true only when a save trigger range is set and valid, after writing true into
        /// it; a missing or invalid range gives false.
        /// </summary>
        public bool OnBeforeSave()
        {
            if (Book.DataEntryOptions.SaveTriggerRange?.IsValid ?? false)
            {
                Book.DataEntryOptions.SaveTriggerRange.Value = true;
                return true;
            }

            return false;
        }

        public bool OnAfterSave()
        {
            if (Book.DataEntryOptions.PostSaveTriggerRange?.IsValid ?? false)
            {
                Book.DataEntryOptions.PostSaveTriggerRange.Value = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Soft messages come before hard ones in the single list.
        /// </summary>
        public bool? IsWorkbookValid(List<string> messages)
        {
            List<string> softMessages = new List<string>();
            List<string> hardMessages = new List<string>();

            var result = IsWorkbookValid(softMessages, hardMessages);

            messages.AddRange(softMessages);
            messages.AddRange(hardMessages);

            return result;
        }
        /// <summary>
        /// Returns null when only the soft check fails, false when the hard check fails (any soft
        /// message is still added), and true otherwise. A check fails only when its value equals
        /// false, so a missing check range passes. An empty custom message falls back to the
        /// resource text.
        /// </summary>
        public bool? IsWorkbookValid(List<string> softMessages, List<string> hardMessages)
        {
            bool? result = true;

            if (Book.DataEntryOptions.IsWorkbookSoftValidated)
            {
                if (Book.DataEntryOptions.ValidateWorkbookSoftCheck?.Value == false)
                {
                    if (string.IsNullOrEmpty(Book.DataEntryOptions.ValidateWorkbookSoftMessage?.Value))
                        softMessages.Add(TextResources.GetString("dataEntryWorkbookNotValidContinue"));
                    else
                        softMessages.Add(Book.DataEntryOptions.ValidateWorkbookSoftMessage.Value);
                    result = default;
                }
            }

            if (Book.DataEntryOptions.IsWorkbookValidated)
            {
                if (Book.DataEntryOptions.ValidateWorkbookCheck?.Value == false)
                {
                    if (string.IsNullOrEmpty(Book.DataEntryOptions.ValidateWorkbookMessage?.Value))
                        hardMessages.Add(TextResources.GetString("dataEntryWorkbookNotValid"));
                    else
                        hardMessages.Add(Book.DataEntryOptions.ValidateWorkbookMessage.Value);
                    return false;
                }
            }
            return result;
        }
    }
}
