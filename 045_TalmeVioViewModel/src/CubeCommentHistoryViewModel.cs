using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.ViewModel
{
    /// <summary>
    /// Audit history of one cube comment; cmi turns each audit record into its list item view
    /// model.
    /// </summary>
    public class CubeCommentHistoryViewModel : ViewModelBase
    {
        public override string HelpUrl => "https://help.example/comment-on-cubes";


        public CubeCommentHistory Model { get; private set; }
        public int CommentID { get; private set; }
        public ObservableCollectionEx<CubeCommentAuditViewModel> History { get; private set; }

        CubeCommentAuditViewModel cmi(CubeCommentAudit m) => new CubeCommentAuditViewModel(_ctx, m);
    }
}
