/*
 * Wraps a CubeCommentAttachment as a list item whose displayed text is the attachment's name,
 * keeping the model for later use.
 */
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.ViewModel
{
    public class CubeCommentAttachmentViewModel : ListItemViewModelBase
    {
        public CubeCommentAttachment Attachment { get; private set; }
        public CubeCommentAttachmentViewModel(ApplicationContext ctx, CubeCommentAttachment attachment) : base(ctx, attachment.Name, null)
        {
            Attachment = attachment;
        }
    }
}
