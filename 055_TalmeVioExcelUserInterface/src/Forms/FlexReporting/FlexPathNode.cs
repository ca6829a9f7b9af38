using System.Linq;
using System.Windows.Forms;
using TalmeVio.Model.FlexReporting;

namespace TalmeVio.Excel.UserInterface.Forms.FlexReporting
{
    /// <summary>
    ///     A tree node that represents a flex path.
    /// </summary>
    internal class FlexPathNode : TreeNode
    {
        /// <summary>
        ///     Creates a FlexPathNode from a FlexPath object.
        /// </summary>
        /// <param name="flexPath"> The path that this node represents. </param>
        public FlexPathNode(FlexPath flexPath)
        {
            // Text is read once here, so a later change to the path's ToString result does not
            // update the label.
            Text = flexPath.ToString();
            FlexPath = flexPath;
            // One child per flex set, in the order FlexSets yields them. Calling ExpandAll before
            // this would expand an empty node and leave the children collapsed.
            Nodes.AddRange(flexPath.FlexSets.Select(fs => new FlexSetNode(fs)).ToArray());
            ExpandAll();
        }

        /// <summary>
        ///     The FlexPath object that this node represents.
        /// </summary>
        public FlexPath FlexPath { get; }
    }
}
