/*
 * Result shapes for a view request and its errors. A view result reports column and row counts,
 * fixed counts and nesting. It also carries label pages for the column, row and selector axes,
 * plus data pages. Each label page holds jagged arrays of string ids, long ids and labels, and
 * each data page holds the cell values of one block as a flat array.
 */
namespace TalmeVio.Data.Dorrilia.Refresh
{
    public class ErrorInfo
    {
        public ErrorDetails details;
        public string errorMessage;
        public bool isKnownError;
    }

    public class ErrorDetails
    {
        public string description;
        public string context;
        public string type;
    }

    public class ViewRequestResult
    {
        public int columnCount;
        public int fixedColumnCount;
        public int columnNesting;
        public int rowCount;
        public int fixedRowCount;
        public int rowNesting;

        public long viewIndex;

        public LabelPageResponse[] columnLabelPages;
        public LabelPageResponse[] rowLabelPages;
        public LabelPageResponse[] selectorLabelPages;
        public DataPage[] dataPages;
    }

    public class LabelPageResponse
    {
        public int start;
        public int count;
        public int nestingCount;
        public string[][] entityIDs;
        public long[][] entityLongIDs;
        public string[][] labels;
    }

    public class DataPage
    {
        public int startColumn;
        public int columnCount;
        public int startRow;
        public int rowCount;
        public object[] cellValues;
    }
}
