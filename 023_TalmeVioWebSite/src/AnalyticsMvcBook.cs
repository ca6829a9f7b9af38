using System;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model.Analytics;

namespace TalmeVio.Web.Site
{
	/// <summary>
	/// Wraps a AnalyticsbookController as a IDisposable interface so that we can iterate the books in our workbook list and dispose
	/// of them when the workbooklist is disposed
	/// </summary>
	public class AnalyticsMvcBook : IDisposable
	{
		/// <summary>
		/// Set once in the constructor; Book and Dispose both go through it, so a null controller
		/// fails only on first use.
		/// </summary>
		private readonly AnalyticsbookController m_Controller;
		public AnalyticsMvcBook(AnalyticsbookController controller)
		{
			m_Controller = controller;
		}

		public AnalyticsbookController Controller
		{
			get{ return m_Controller; }
		}

		public Book Book
		{
			get{ return (TalmeVio.Web.Mvc.Model.Analytics.Book)Controller.Book; }
		}

		/// <summary>
		/// Disposing this wrapper disposes the wrapped controller, so the controller must not be
		/// disposed again by whoever passed it in.
		/// </summary>
		public void Dispose()
		{
			Controller.Dispose();
		}
	}
}
