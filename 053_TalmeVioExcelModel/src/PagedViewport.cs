using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
	/// <summary>
	/// Represents the area a single query result should take up when output to a Spreadsheet-Compatible device.
	/// </summary>
	public class PagedViewport : TalmeVio.Model.PagedViewport
	{
        /// <summary>
        /// Makes the base class fill this paged viewport with spreadsheet viewports rather than
        /// plain model ones.
        /// </summary>
        protected override TalmeVio.Model.ViewportCollection NewViewportCollection()
        {
            return new ViewportCollection();
        }

        public override void CopyFrom(TalmeVio.Model.PagedViewport src, TalmeVio.Model.Workbook book)
        {
            base.CopyFrom(src, book);

            // Pairs viewports by index, so this copy must already hold at least as many viewports
            // as the source after the base copy.
            for (int i = 0; i < src.Viewports.Count; i++)
            {
                Viewports[i].CopySpreadsheetProperies(src.Viewports[i]);
            }
        }
    }
}
