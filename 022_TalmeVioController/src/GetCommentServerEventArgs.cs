using System;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Event to return comments
	/// </summary>
	public class GetCommentServerEventArgs : EventArgs
	{
		/// <summary>
		/// The workbook the comment link is located in
		/// </summary>
		public Workbook Workbook { get; private set; }

		/// <summary>
		/// The WebServer where the comments where stored
		/// </summary>
		public string WebServer { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="T:TalmeVio.Controller.GetCommentServerEventArgs"/> class.
		/// </summary>
		/// <param name="book">Book.</param>
		public GetCommentServerEventArgs( Workbook book )
		{
			// Callers fill in the web server; only the workbook is fixed at construction.
			Workbook = book;
		}
	}
}
