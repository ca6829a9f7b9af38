/*
 * Extends the analytics book with a WebBook workbook built from a DataEngine and culture. The book
 * and its WebBook get the same new Guid, and disposing the book disposes that WebBook.
 */
using System;
using System.Globalization;
using TalmeVio.Data;
using TalmeVio.Model.Analytics;

namespace TalmeVio.Web.Mvc.Model.Analytics
{
	public class Book : TalmeVio.Model.Analytics.Book, IDisposable, TalmeVio.IGuidObject
	{
		public Book(DataEngine de, CultureInfo currentculture)
		{
			Guid = Guid.NewGuid();
			Workbook = new WebBook(de, currentculture);
            WebBook.Guid = this.Guid;

			Sheets = new SheetCollection();
		}

		public Guid Guid { get; private set; }

		public WebBook WebBook { get { return (WebBook)Workbook; } }

		public void Dispose()
		{
			WebBook.Dispose();
		}
	}
}
