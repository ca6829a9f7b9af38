/*
 * Declares a controller that resolves a workbook from query string pairs, returns a book's GUID
 * string and shows exception messages with the caller's name.
 */
using System;
using System.Collections.Generic;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface IVueController
	{
		Model.Workbook GetWorkbook(Dictionary<string, string> query);
		string GetBookGuid(Model.Workbook book);
		void ShowExceptionMessage(Exception ex, string caller);
	}
}
