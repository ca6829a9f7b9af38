namespace TalmeVio.Model
{
	/// <summary>
	/// A variable whose value is linked to a worksheet range.
	/// </summary>
	public interface IRangeVariable : IVariable, IRangeContainer
	{
	}
}
