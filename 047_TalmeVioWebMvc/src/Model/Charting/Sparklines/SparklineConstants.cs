namespace TalmeVio.Web.Mvc.Model.Charting.Sparklines
{
	/// <summary>
	/// Values of SparklineGroup.Type, as Excel numbers its sparkline types (XlSparkType).
	/// </summary>
	public static class SparklineBarChart
	{
		public const int Line = 1;
		public const int Column = 2;
		public const int WinLose = 3;
	}

	/// <summary>
	/// Values of SparklineGroup.DisplayBlanksAs, as Excel numbers them (XlDisplayBlanksAs).
	/// </summary>
	public static class SparklineBlanks
	{
		public const int Gaps = 1;
		public const int Zero = 2;
		public const int Connected = 3;
	}

	/// <summary>
	/// Values of SparkAxis.MinType and MaxType, as Excel numbers the sparkline axis scales (XlSparkScale).
	/// </summary>
	public static class SparklineGroupAxisRange
	{
		public const int Group = 1;
		public const int Individual = 2;
		public const int Custom = 3;
	}
}
