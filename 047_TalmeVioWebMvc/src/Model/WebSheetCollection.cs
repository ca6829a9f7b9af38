/*
 * Keeps a web book's TalmeVio worksheet list in a private List that every override here reads or
 * changes. The create methods pair each entry with a SpreadsheetGear worksheet, found or added by
 * name, wrapped in a WebSheet. Add, Insert, RemoveAt and Clear touch only the list, never the
 * workbook. WrapExistingWorksheets brings the list in line with the workbook's sheets.
 */
using TalmeVio.Model;
using TalmeVio.Model.SpreadsheetFunctions;
using SpreadsheetGear;
using System.Collections;
using System.Collections.Generic;
using TalmeVio.Repository;
using System;

namespace TalmeVio.Web.Mvc.Model
{
	public class WebSheetCollection : WorksheetCollection
	{
		WebBook _book;
		List<Worksheet> _sheets = new List<Worksheet>();

		public WebSheetCollection(WebBook book)
		{
			_book = book;
		}

		/// <summary>
		/// With no workbook, the wrapper gets a null Worksheet instead of failing.
		/// </summary>
		protected internal override Worksheet CreateOrWrapWorksheet(string Name)
		{
			IWorksheet wbSheet = null;
			if (_book.Workbook != null)
			{
				wbSheet = _book.Workbook.Worksheets[Name];
				if (wbSheet == null)
				{
					wbSheet = _book.Workbook.Worksheets.Add();
					wbSheet.Name = Name;
				}
			}

			return new WebSheet(_book) { Worksheet = wbSheet };
		}

		/// <summary>
		/// Needs a loaded workbook; a missing sheet is added before the one now at index.
		/// </summary>
		protected internal override TalmeVio.Model.Worksheet CreateOrWrapWorksheet(int index, string Name)
		{
			IWorksheet wbSheet = _book.Workbook.Worksheets[Name];
			if (wbSheet == null)
			{
				wbSheet = _book.Workbook.Worksheets.AddBefore(_book.Workbook.Sheets[index]);
				wbSheet.Name = Name;
			}
			return new WebSheet(_book) { Worksheet = wbSheet };
		}

		/// <summary>
		/// Wraps any existing worksheets in this collection.
		/// </summary>
		public void WrapExistingWorksheets()
		{
			// Check whether spreadsheet exists
			for (int index=0; index < _book.Workbook.Worksheets.Count; index++)
			{
				IWorksheet wbSheet = _book.Workbook.Worksheets[index];
				Worksheet sheet = this[wbSheet.Name];
				if (sheet == null)
				{
					// Inserting at the workbook index keeps the order: with sheets A, B and C and
					// only A wrapped, B goes in at 1 and C at 2; the sheet is found by name, so
					// none is added.
					Insert(index, CreateOrWrapWorksheet(index, wbSheet.Name));
				}
			}
		}

		public new WebSheet this[int index]
		{
			get { return base[index] as WebSheet; }
		}

		public new WebSheet this[string Name]
		{
			get
			{
				return base[Name] as WebSheet;
			}
		}

		public override void Add(Worksheet item)
		{
			_sheets.Add(item);
		}

		public override void Clear()
		{
			_sheets.Clear();
		}

		public override void CopyTo(Worksheet[] array, int arrayIndex)
		{
			_sheets.CopyTo(array, arrayIndex);
		}

		public override int Count
		{
			get { return _sheets.Count; }
		}

		public override global::System.Collections.Generic.IEnumerator<Worksheet> GetEnumerator()
		{
			return _sheets.GetEnumerator();
		}

		public override void Insert(int index, Worksheet item)
		{
			_sheets.Insert(index, item);
		}

		public override void RemoveAt(int index)
		{
			_sheets.RemoveAt(index);
		}

		protected override Worksheet GetItemAtIndex(int index)
		{
			return _sheets[index];
		}
	}
}
