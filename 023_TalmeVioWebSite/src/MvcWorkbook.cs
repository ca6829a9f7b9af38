/*
 * Pairs a book controller with a render mode, exposes the controller's Book, and passes disposal
 * on to the controller.
 */
using System;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using System.Web;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.Web.Site
{
	public class MvcWorkbook : IDisposable
	{
		private readonly IWebBookController m_Controller;
		
		public MvcWorkbook(IWebBookController controller)
		{
			this.m_Controller = controller;
		}

		public IWebBookController Controller 
		{ 
			get { return this.m_Controller; }
		}
		
		public WebBook Book
		{
			get { return this.Controller.Book; }
			set { this.Controller.Book = value; }
		}
		
		public Browser.RenderModes RenderMode { get; set;}

		/// <summary>
		/// Casts the controller to IDisposable, so a controller that does not implement it throws
		/// InvalidCastException here.
		/// </summary>
		public void Dispose()
		{
			((IDisposable)this.Controller).Dispose();
		}
	}
}
