/*
 * Display-folder node for measures: subfolders become further MeasureFolderNode instances, and
 * leaf measures are built by the static MeasuresDimensionNode.CreateLeafNode, so the leaf node
 * type is chosen in MeasuresDimensionNode.
 */
using TalmeVio.Data;

namespace TalmeVio.View
{
    public class MeasureFolderNode : FolderNode<IMeasureBaseMetadata>
    {
        public MeasureFolderNode(DataEngine dataEngine, Connection connection, OlapNode parentNode, string parentFolderPath, string folderName, DisplayFolderManager<IMeasureBaseMetadata> manager, OlapNodeOptions options)
            : base(dataEngine, connection, parentNode, parentFolderPath, folderName, manager, options)
        {
        }

        protected override OlapNode CreateLeafNode(IMeasureBaseMetadata metadata)
        {
            return MeasuresDimensionNode.CreateLeafNode(DataEngine, Connection, metadata, Options);
        }

        protected override OlapNode CreateFolderNode(string parentFolderPath, string folderName, DisplayFolderManager<IMeasureBaseMetadata> manager)
        {
            return new MeasureFolderNode(DataEngine, Connection, this, parentFolderPath, folderName, manager, Options);
        }
    }
}
