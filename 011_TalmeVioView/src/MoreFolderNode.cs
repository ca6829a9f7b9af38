/*
 * A display-folder node with a localized caption whose children are given up front. It has no data
 * engine or connection, and its AddChildNodes adds nothing, so it never loads children itself.
 */
using TalmeVio.Resources;

namespace TalmeVio.View
{
    public class MoreFolderNode : OlapNode
    {
        public MoreFolderNode(OlapNode[] childNodes, OlapNodeOptions options)
            : base(null, null, options)
        {
            Caption = TextResources.GetString("displayFolderMore", options.LangID);
            Nodes.AddRange(childNodes);
        }

        public override OlapObjectType Type => OlapObjectType.DisplayFolder;

        public override OlapObjectImageType Image => OlapObjectImageType.DisplayFolderMoreFolder;

        protected override void AddChildNodes()
        {
        }

        public override bool AllowDrag => false;
    }
}
