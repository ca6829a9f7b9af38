using System.Drawing;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
    /// <summary>
    /// <see cref="CommentFrame"/> with render settings for web output.
    /// </summary>
    public class CommentFrame : TalmeVio.Model.CommentFrame, IFloatingWebObject
	{
        /// <summary>
        /// When rendering a comment, store the retrieved comments.
        /// </summary>
        public CubeComment[] RetrievedComments { get; set; }

        /// <summary>
        /// When rendering a comment, store the retrieved range parameters.
        /// </summary>
        public object[,] RetrievedRangeParameters { get; set; }

        /// <inheritdoc/>
        public int ZIndex { get; set; }

        /// <inheritdoc/>
        public RectangleF BoundingRectangle { get; set; }
	}
}
