/*
 * Base for renderer helpers, holding the WebBook and IContext that derived classes read through
 * Book and Context.
 */
using TalmeVio.Web.Mvc.Model;


namespace TalmeVio.Web.Mvc.View
{
	public class RendererCommonWS
	{
		protected WebBook m_Book;
		IContext m_Context;
		internal const int SpreadsheetGearMaxTextLength = 32766;

		public WebBook Book
		{
			get { return m_Book; }
			set { m_Book = value; }
		}

		public IContext Context
		{
			get { return m_Context; }
			set { m_Context = value; }
		}
	}
}
