namespace TalmeVio.ViewModel.Forms
{
	/// <summary>
	/// Form that shows and sets the logging.
	/// </summary>
	public interface ILordanorLogging : IForm
	{
	}
}
