namespace TalmeVio.Extensions.UI
{
	/// <summary>
	/// Class to represent a button for TalmeVio's UI
	/// </summary>
	public class Button
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Button"/> class.
		/// </summary>
		public Button()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Button"/> class.
		/// </summary>
		/// <param name="name">
		/// The name.
		/// </param>
		/// <param name="caption">
		/// The caption.
		/// </param>
		/// <param name="imageUrl">
		/// The image url.
		/// </param>
		public Button(string name, string caption, string imageUrl)
		{
			// No value is checked here; the parameterless constructor instead leaves all three
			// properties null for the caller to set.
			Name = name;
			Caption = caption;
			ImageUrl = imageUrl;
		}

		/// <summary>
		/// Gets or sets the Name of the button
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the Caption of the button.
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// Gets or sets the Image URL of the button.
		/// </summary>
		public string ImageUrl { get; set; }
	}
}
