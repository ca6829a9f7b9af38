/*
 * Compares Excel workbooks by name and checks that a workbook object still gives back a non-empty
 * name before it is used.
 */
using TalmeVio.Collections;

namespace TalmeVio.Collections
{
    public class MSWorkbookComparer : DynamicComparer<Microsoft.Office.Interop.Excel.Workbook>
    {
        public override bool AreEqual(Microsoft.Office.Interop.Excel.Workbook book1, Microsoft.Office.Interop.Excel.Workbook book2)
        {
            // A null on either side means not equal, even when both are null.
            if (book1 == null || book2 == null)
                return false;

            // Names only; two open workbooks with the same name count as equal.
            return book1.Name == book2.Name;
        }

        public override bool IsValid(Microsoft.Office.Interop.Excel.Workbook book)
        {
            if (book == null)
                return false;

            return GetBookNameAccessible(book);
        }

        [System.Diagnostics.DebuggerStepThrough]
        private static bool GetBookNameAccessible(Microsoft.Office.Interop.Excel.Workbook book)
        {
            try
            {
                // The dynamic call reads Name at run time, and any exception thrown during the
                // read is caught and reported as an invalid workbook.
                return ((string)((dynamic)book).Name).Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
