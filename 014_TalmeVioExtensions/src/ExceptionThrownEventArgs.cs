namespace TalmeVio.Extensions
{
	using System;

	/// <summary>
	/// This class has the exception information to pass back to the application
	/// </summary>
	public class ExceptionThrownEventArgs : EventArgs
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExceptionThrownEventArgs" /> class.
		/// </summary>
		/// <param name="ex">
		/// The exception.
		/// </param>
		public ExceptionThrownEventArgs(Exception ex)
		{
			// Stored as given with no null check, so handlers must allow for a null Exception.
			Exception = ex;
		}

		/// <summary>
		/// Gets the exception
		/// </summary>
		public Exception Exception { get; private set; }

		/// <summary>
		/// Gets or sets the optional message to place on the dialog
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Gets or sets the optional URl to redirect to
		/// </summary>
		public string Redirect { get; set; }
	}
}
