/*
 * Declares a form that exposes a read-write, untyped DataSource object.
 */
namespace TalmeVio.ViewModel.Forms.Debugging
{
	public interface ITableVisualiser : IForm
	{
		object DataSource { get; set; }
	}
}
