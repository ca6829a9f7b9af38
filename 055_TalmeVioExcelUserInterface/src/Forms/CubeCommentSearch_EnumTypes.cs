using System.Linq;

namespace TalmeVio.Excel.UserInterface.Forms
{
    public partial class CubeCommentSearch
    {
        /// <summary>
        /// Represents the database column names from the Comments table that can be used in a search
        /// </summary>
        internal enum GridCommentSearchItemType
        {
            /// <summary>
            /// the actual comment text e.g. Revenue Contract ABC
            /// </summary>
            Text,
            /// <summary>
            /// The user who created the comment
            /// </summary>
            CreatedBy,
            /// <summary>
            /// The date when the comment was created
            /// </summary>
            CreatedDate,
            /// <summary>
            /// The user who updated the comment
            /// </summary>
            UpdatedBy,
            /// <summary>
            /// The date when the comment was updated
            /// </summary>
            UpdatedDate,
            /// <summary>
            /// The member that is in the comment
            /// </summary>
            Member
        }

        /// <summary>
        /// A Criteria is the way in which to judge whether a search term is met
        /// </summary>
        internal enum GridCommentSearchCriteriaType
        {
            /// <summary>
            /// The value is true if substring occurs in the column at any point
            /// </summary>
            Contains,
            /// <summary>
            /// The value is true if the substring is at the start of the column value
            /// </summary>
            StartsWith,
            /// <summary>
            /// The value is true if the substring is at the end of the column value
            /// </summary>
            EndsWith,
            /// <summary>
            /// The value is true when the substring matches the complete column value
            /// </summary>
            Equals,
            /// <summary>
            /// The value is true when the column value is larger than or after the substring(especially for dates)
            /// </summary>
            GreaterThen,
            /// <summary>
            /// The value is true when the column value is less than or before the substring(especially for dates)
            /// </summary>
            LessThen,
            /// <summary>
            /// The value is true when the column value lies between the first date and the second date
            /// </summary>
            Between
        }
    }
}
