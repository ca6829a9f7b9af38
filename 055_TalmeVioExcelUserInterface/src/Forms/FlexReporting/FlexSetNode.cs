using System.Windows.Forms;
using TalmeVio.Model.FlexReporting;

namespace TalmeVio.Excel.UserInterface.Forms.FlexReporting
{
    /// <summary>
    /// A node that represents a flex set.
    /// </summary>
    internal class FlexSetNode : TreeNode
    {
        /// <summary>
        /// Creates a FlexSetNode from a FlexSet object.
        /// </summary>
        /// <param name="flexSet"> The FlexSet that this node represents. </param>
        public FlexSetNode(FlexSet flexSet)
        {
            // Like the path node, the label is fixed at creation and is not refreshed if the set
            // changes.
            Text = flexSet.ToString();
            FlexSet = flexSet;
        }

        /// <summary>
        /// The FlexSet object that this node represents.
        /// </summary>
        public FlexSet FlexSet { get; }
    }
}
