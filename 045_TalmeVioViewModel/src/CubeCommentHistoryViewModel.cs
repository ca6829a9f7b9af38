/*
 * Loads the audit history of one cube comment when it is constructed. It fetches the history XML
 * from the workbook's comment server, loads it into a CubeCommentHistory model, and projects each
 * audit entry into a CubeCommentAuditViewModel through cmi to fill History.
 */
using System.Linq;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Model.CubeComments;

namespace TalmeVio.ViewModel
{
    public class CubeCommentHistoryViewModel : ViewModelBase
    {
        public override string HelpUrl => "https://help.example/comment-on-cubes";

        /// <summary>
        /// Reads the comment's audit history from the workbook's comment server.
        /// </summary>
        public CubeCommentHistoryViewModel(ApplicationContext ctx, int commentId) : base(ctx)
        {
            CommentID = commentId;
            Model = new CubeCommentHistory();
            // Result blocks the constructing thread until the request finishes, and a failed
            // request surfaces from the constructor as an AggregateException.
            Model.Xml = _ctx.Repository.GetCubeCommentHistoryAsync(CubeCommentController.GetCommentWebServer(Workbook), commentId).Result;
            History = new ObservableCollectionEx<CubeCommentAuditViewModel>(Model.Select(cmi));
        }


        public CubeCommentHistory Model { get; private set; }
        public int CommentID { get; private set; }
        public ObservableCollectionEx<CubeCommentAuditViewModel> History { get; private set; }

        CubeCommentAuditViewModel cmi(CubeCommentAudit m) => new CubeCommentAuditViewModel(_ctx, m);
    }
}
