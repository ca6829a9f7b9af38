using TalmeVio.Data;

namespace TalmeVio.View
{
    /// <summary>
    /// An OLAP node, representing a custom member node.
    /// </summary>
    public class CustomMemberNode : MemberNode
    {
        /// <summary>
        /// Constructor for CustomMemberNode, creates an OLAP node in the specified tree with the specific caption.
        /// </summary>
        public CustomMemberNode(DataEngine dataEngine, Connection connection, OlapNodeOptions options, string text)
            : base(dataEngine, connection, null, options, null)
        {
            // Built with no metadata, so the caption supplied here is the only text the node
            // shows.
            Caption = text;
        }

        /// <summary>
        /// The image index to display for this node.
        /// </summary>
        public override OlapObjectImageType Image
        {
            get { return OlapObjectImageType.MemberCalculated; }
        }

        /// <summary>
        /// Custom members do not have children. This sub simply exists to override the member node
        /// functionality which queries the datasource for children.
        /// </summary>
        protected override void AddChildNodes()
        {
        }

        /// <summary>
        /// Custom member nodes cannot be dragged.
        /// </summary>
        public override bool AllowDrag
        {
            get { return false; }
        }
    }
}
