/*
 * Declares a prompt form with a settable Title, a settable Text and an IsPassword flag.
 */
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.Forms
{
    public interface ITextPrompt : IForm
    {
		string Title { get; set; }
        string Text { get; set; }
        bool IsPassword { get; set; }
    }
}
