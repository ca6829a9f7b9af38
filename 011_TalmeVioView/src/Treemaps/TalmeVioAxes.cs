namespace TalmeVio.View
{
	/// <summary>
	/// The cellset's axis numbers as query reader handlers receive them: columns first.
	/// </summary>
	public enum TalmeVioAxes
	{
		Columns = 0,
		Rows = 1,
		Pages = 2
	}
}
