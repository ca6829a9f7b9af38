/*
 * List of attachments serialised under an attachments element, the name CubeComment.ReadXml
 * matches before handing the reader to this collection.
 */
namespace TalmeVio.Model.CubeComments
{
    using System.Xml;

    public class CubeCommentAttachmentCollection : TalmeVio.Xml.Serialization.SerialisableObjectCollection<CubeCommentAttachment>
    {
        public CubeCommentAttachmentCollection():
            base("attachments")
        {
        }
       }
}
