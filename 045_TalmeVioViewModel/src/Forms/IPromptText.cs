/*
 * Declares two prompt forms. The first has a settable text result, a write-only prompt and an MDX
 * flag. The second has a write-only prompt, a settable value and a WebClicked flag.
 */
namespace TalmeVio.ViewModel.Forms
{
	public interface IPromptText : TalmeVio.ViewModel.Forms.IForm
	{
		string Result { get; set; }
		string Prompt { set; }
		bool IsMdx { set; }
	}

	public interface IPromptTextWithWebOption : TalmeVio.ViewModel.Forms.IForm
	{
		string Prompt { set; }
		bool WebClicked { get; }
		string Value { get; set; }
	}
}
