/*
 * Builds tree nodes for display folders, grouping metadata of type T by folder path through a
 * DisplayFolderManager<T>. Each folder node gets a manager for its own level. AddChildNodes asks
 * that manager for subfolders, each paired with a nested manager, and for leaf metadata, then
 * turns them into nodes through the two abstract factory methods. Subclasses choose the node
 * types: HierarchyFolderNode makes HierarchyNode leaves, while the non-generic FolderNode makes
 * only subfolders. The owner node passes unchanged from folder to folder, so every nested folder's
 * UniqueName starts with the same owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;

namespace TalmeVio.View
{
    public abstract class FolderNode<T> : OlapNode where T : IDisplayFolderedMetadata
    {
        /// <summary>
        /// Covers this folder's level only; each subfolder comes with its own manager from
        /// GetFolders.
        /// </summary>
        private DisplayFolderManager<T> _manager;        
        /// <summary>
        /// The owner node for all the nodes below this folder (eg a dimension, hierarchy, measure group).
        /// </summary>
        protected OlapNode _ownerNode;
        protected abstract OlapNode CreateLeafNode(T metadata);
        protected abstract OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<T> manager);


        public FolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, 
            string parentFolderPath, string folderName, 
            DisplayFolderManager<T> manager, OlapNodeOptions options) : base(dataEngine, connection, options, null)
        {
            // A folder nested in another folder of the same T takes that folder's owner instead of
            // pointing at the folder, so the owner is always the first parent that is not a
            // FolderNode<T>.
            _ownerNode = (parentNode is FolderNode<T> parentFolder) ? parentFolder._ownerNode : parentNode;
            _manager = manager;
            // The parts are joined with a backslash: parent "Sales" and folder "Regional" give
            // "Sales\Regional", and a null or empty parent path leaves just "Regional".
            Path = string.IsNullOrEmpty(parentFolderPath) ? folderName : parentFolderPath + @"\" + folderName;
            // An owner whose UniqueName is "[Product]" gives "[Product]:Sales\Regional"; with no
            // owner the path stands alone, with no colon.
            UniqueName = ((_ownerNode == null) ? "" : _ownerNode.UniqueName + ":") + Path;
            Caption = folderName;

            // If leaves are hidden and there are no subfolders, the folder would have nothing to
            // show, so it is not flagged.
            if (Options.DisplayFoldersShowChildren || HasChildDisplayFolders())
            {
                FlagForLazyLoading();
            }
        }


        public string Path { get; private set; }


        public override OlapObjectType Type { get { return OlapObjectType.DisplayFolder; } }
        public override OlapObjectImageType Image { get { return OlapObjectImageType.DisplayFolder; } }

        protected override void AddChildNodes()
        { 
            // Subfolders are added before leaves, and each one gets this folder's Path as its
            // parent path.
            Nodes.AddRange(_manager.GetFolders().Select(pair => CreateFolderNode(Path, pair.Key, pair.Value)).ToArray());
            if (Options.DisplayFoldersShowChildren)
            {
                Nodes.AddRange(_manager.GetLeafNodes().Select(metadata => CreateLeafNode(metadata)).ToArray());
            }
        }

        public override bool AllowDrag { get { return false; } }

        protected virtual bool HasChildDisplayFolders()
        {
            return _manager.GetFolders().Any();
        }
    }

    public class FolderNode : FolderNode<IDisplayFolderedMetadata>
    {
        public FolderNode(DataEngine dataEngine, Connection connection, OlapNode parent, string parentFolderPath, string folderName, DisplayFolderManager<IDisplayFolderedMetadata> manager, OlapNodeOptions options)
            : base(dataEngine, connection, parent, parentFolderPath, folderName, manager, options)
        {
        }

        /// <summary>
        /// Leaves are not supported here, so building this node's children with
        /// DisplayFoldersShowChildren set while the manager holds leaf metadata ends in
        /// NotSupportedException.
        /// </summary>
        protected override OlapNode CreateLeafNode(IDisplayFolderedMetadata metadata)
        {
            throw new NotSupportedException();
        }

        protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<IDisplayFolderedMetadata> manager)
        {
            return new FolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, Options);
        }
    }

    public class HierarchyFolderNode : FolderNode<HierarchyMetadata>
    {
        public HierarchyFolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, 
            string parentFolderPath, string folderName, 
            DisplayFolderManager<HierarchyMetadata> manager, OlapNodeOptions options)
            : base(dataEngine, connection, parentNode, parentFolderPath, folderName, manager, options)
        {
        }

        protected override OlapNode CreateLeafNode(HierarchyMetadata metadata)
        {
            return new HierarchyNode(DataEngine, Connection, metadata, Options);
        }

        protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<HierarchyMetadata> manager)
        {
            return new HierarchyFolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, Options);
        }
    }
}
