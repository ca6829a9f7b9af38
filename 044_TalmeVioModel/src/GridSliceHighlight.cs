/*
 * Stores, for a named grid, a list of dimension names and a list of member names, together with
 * member and data cell formats, optional ranges and a comment. Clone yields a copy whose lists and
 * formats can be edited without touching the source's.
 */
namespace TalmeVio.Model
{
    public class GridSliceHighlight
    {
        public string GridName { get; private set; }

        public System.Collections.Generic.List<string> DimensionList { get; private set; }

        public System.Collections.Generic.List<string> MemberList { get; private set; }

        public Range MemberFormatRange { get; set; }
        public Range DataFormatRange { get; set; }

        public Range MemberConditionalFormatRange { get; set; }
        public Range DataConditionalFormatRange { get; set; }

        public CellFormat MemberFormat { get; set; }
        public CellFormat DataFormat { get; set; }

        public TalmeVio.Model.CubeComments.CubeComment Comment { get; set; }

        /// <summary>
        /// Keeps the given lists and formats by reference, so later changes made by the caller show
        /// here.
        /// </summary>
        public GridSliceHighlight(string strGridName, System.Collections.Generic.List<string> oDims, System.Collections.Generic.List<string> oMems, CellFormat oMemberFormat, CellFormat oDataFormat)
        {
            GridName = strGridName;
            DimensionList = oDims;
            MemberList = oMems;
            MemberFormat = oMemberFormat;
            DataFormat = oDataFormat;
        }

        /// <summary>
        /// The lists are copied and the formats cloned, but the four ranges and Comment are
        /// assigned as they are. A null list throws from the List constructor.
        /// </summary>
        public GridSliceHighlight Clone()
        {
            return new GridSliceHighlight(GridName, new System.Collections.Generic.List<string>(DimensionList), new System.Collections.Generic.List<string>(MemberList), MemberFormat.Clone(), DataFormat.Clone()) { MemberFormatRange = MemberFormatRange, DataFormatRange = DataFormatRange, MemberConditionalFormatRange = MemberConditionalFormatRange, DataConditionalFormatRange = DataConditionalFormatRange, Comment = Comment };
        }
    }
}
