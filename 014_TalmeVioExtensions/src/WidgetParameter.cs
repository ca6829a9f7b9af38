namespace TalmeVio.Extensions
{
	/// <summary>
	/// Defines a Widget Parameter.
	/// </summary>
	public class WidgetParameter
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="WidgetParameter"/> class.
		/// </summary>
		public WidgetParameter()
		{
			// The defaults are a single-valued parameter that is visible.
			MultiValue = false;
			Visible = true;
		}

		/// <summary>
		/// Gets or sets the name of the parameter.
		/// </summary>
		/// <value>The name of the parameter.</value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether [multi value].
		/// </summary>
		/// <value><c>true</c> if [multi value]; otherwise, <c>false</c>.</value>
		public bool MultiValue { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="WidgetParameter"/> is visible.
		/// </summary>
		/// <value><c>true</c> if visible; otherwise, <c>false</c>.</value>
		public bool Visible { get; set; }
	}
}
