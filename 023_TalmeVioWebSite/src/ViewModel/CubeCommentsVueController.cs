/*
 * Drives the cube comments panel of a web workbook. The "/setupcommentscontroller" handler reads
 * the tab, comment type, cell location and grid guid from the query. It then resolves the
 * connection and the member tuple the comments belong to, builds the view model and loads the
 * comment tree from the repository. Save, edit, reply and delete go to the workbook controller,
 * with either grid and connection arguments (CommentFrame) or type, location and guid, and then
 * the tree is reloaded. Setup must run before the other handlers, because it creates the
 * repository, the comment key, the pending attachment map and the view model.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Web.Auth;
using TalmeVio.Web.Core;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.Model.CubeComments;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Repository;
using Range = TalmeVio.Model.Range;

namespace TalmeVio.Web.Site.ViewModel
{
    public class CubeCommentsVueController : TalmeVio.ViewModel.VueControllers.CubeCommentsVueController
    {
        private VueController _webctrl;
        private TalmeVio.Web.Repository.Repository _repo;
        /// <summary>
        /// Repository lookup key: the book's comments key prefix followed by the key built from the
        /// member tuple and the descendants flag; set during setup and read by RefreshComments.
        /// </summary>
        private string _key;
        private bool _showDescendants;
        /// <summary>
        /// Names of the tuple members flagged IsDefaultMember, passed to every repository query.
        /// </summary>
        private List<string> _defaultMembers;
        private WebBook _book;
        private MvcWorkbook _mvcbook;
        private CommentFrameVueController _frameCtrl;
        /// <summary>
        /// Connection the commented members live on; stays null when no grid, formula or connId
        /// supplies one.
        /// </summary>
        private Connection conn;

        private CubeCommentMemberCollection gridmems;
        /// <summary>
        /// Uploads waiting for the next save, keyed by their session guid; each value is also held
        /// in Context.Session under the same key until saved or removed.
        /// </summary>
        private Dictionary<string, Attachment> _attachments;

        public CubeCommentsVueController(ApplicationContext ctx, VueController ctrl, IExtensionContext context) : base(ctx, ctrl)
        {
            _webctrl = ctrl;
            Context = context;
            Handlers.Add("/setupcommentscontroller", (args) =>
            {
                return SetUpController(args.parms, args.incomingJson);
            });
            // Kept in a field so GetViewModel and Frames can reach the frame view models it owns.
            _frameCtrl = new CommentFrameVueController(ctx, ctrl);
            Controllers.Add(_frameCtrl);
        }

        public IExtensionContext Context { get; set; }

        public string TabID { get; private set;}
        public string CommentType { get; private set;}
        public Point Location { get; private set;}
        public Guid GridGuid { get; private set;}

        public Dictionary<Guid, CommentFrameViewModel> Frames => _frameCtrl.Frames;

        public override CubeCommentsViewModel GetViewModel(Dictionary<string, string> query)
        {
            // A non-empty frameid selects that frame's own comments view model instead of the one
            // built by setup.
            if (query.ContainsKey("frameid") && !string.IsNullOrEmpty(query["frameid"]))
            {
                return _frameCtrl.GetViewModel(query).CubeComments;
            }
            return base.GetViewModel(query);
        }

        private string SetUpController(Dictionary<string, string> query, string json)
        {
            TabID = query["tabid"];
            CommentType = query["commenttype"];
            // Location is set only when both x and y are present, otherwise it keeps its earlier
            // value; non-numeric text makes int.Parse throw.
            if (query.TryGetValue("x", out string x) && query.TryGetValue("y", out string y))
            {
                Location = new Point(int.Parse(x), int.Parse(y));
            }

            _mvcbook = _webctrl.GetMvcbook(query);
            if (_mvcbook != null)
            {
                _book = _mvcbook.Book;
                Grid grid = null;

                // A missing or empty guid leaves GridGuid unchanged and grid null, so the grid
                // branch below is skipped.
                if (query.ContainsKey("guid") && !string.IsNullOrEmpty(query["guid"]))
                {
                    GridGuid = new Guid(query["guid"]);
                    grid = _book.FindGrid(GridGuid);
                }

                // Comments are allowed and descendants shown unless a grid supplies its own
                // settings.
                bool allow = true;
                _showDescendants = true;
                if ((CommentType == "Grid" ||
                     CommentType == "CommentFrame") && grid != null)
                {
                    conn = grid.Report.Connection;
                    allow = grid.AllowComments;
                    _showDescendants = grid.ShowChildrenComments;
                }
                else if (CommentType == "Formula")
                {
                    // Only a formula containing "xl3cubecomment(" in any letter case yields a
                    // connection, taken by the index found in its arguments.
                    Range cell = _book.ActiveWorksheet.Cells[Location];
                    if (cell.Formula.IndexOf("xl3cubecomment(", StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        _book.ArgumentSniffer.EvaluateXL3CubeCommentArguments(cell, out int connIdx, out _, out _);
                        conn = _book.Connections[connIdx];
                    }
                }

                if (CommentType == "CommentFrame")
                {
                    // A frame may name a connection by index when no grid gave one; the body must
                    // be a JSON array of objects with Hierarchy, Member and IsDefaultMember.
                    if (conn == null && query.TryGetValue("connId", out string connId))
                        conn = _book.Connections[int.Parse(connId)];
                    dynamic members = JsonConvert.DeserializeObject(json);
                    gridmems = new CubeCommentMemberCollection();
                    foreach (dynamic mem in members)
                    {
                        gridmems.Add(new CubeCommentMember((string)mem.Hierarchy, (string)mem.Member, (bool)mem.IsDefaultMember));
                    }
                }
                else
                {
                    // Other types ask the workbook controller for the tuple at Location or in the
                    // grid, inside a helper scope disposed right after the call.
                    using (RendererEventHelper.AttachRendererEventHelper(_mvcbook, null, Context))
                    {
                        gridmems = _mvcbook.Controller.GetCommentTuple(CommentType, Location, GridGuid);
                    }
                }

                // Captions are filled before the tuple is published and before the key and default
                // member list are built from it.
                GetMemberCaptions(gridmems);
                CommentMembers = gridmems;
                _defaultMembers = gridmems.Where(m => m.IsDefaultMember).Select(m => m.Member).ToList();
                _repo = new TalmeVio.Web.Repository.Repository((Workbook) _book, (HttpContext) null);
                char c;
                // When the engine supports data comments the permission character is fixed;
                // otherwise the first character of the repository permission string is used, and
                // an empty string gives '\0', which fails the test below.
                if (DatabaseCapabilities.Enabled(dhl.DataEngine, conn,
                    DatabaseCapabilities.Capabilities.DataComments))
                {
                    c = 'Z';
                }
                else
                {
                    c = _repo.GetCubeCommentPermission().FirstOrDefault();
                }
                _key = _book.CommentsKeyToUse + CubeCommentController.GetCommentKey(gridmems, _showDescendants);
                _vm = new CubeCommentsViewModel(dhl, conn, gridmems, allow, _showDescendants);      
                // Adding is allowed only where the grid allows comments and for a permission
                // character ordered after 'B'.
                _vm.CanAddComments = allow && (c > 'B');
                _attachments = new Dictionary<string, Attachment>();
                // Any failure while loading tags leaves an empty tag list instead of failing
                // setup.
                try
                {
                    var l = _repo.GetAvailableCommentTags().Select(t => new ListItemViewModelBase(dhl, t.Key, t.Value))
                        .OrderBy(t => t.Caption, StringComparer.CurrentCultureIgnoreCase).ToList();
                    AvailableTags = l;
                }
                catch
                {
                    AvailableTags = new List<ListItemViewModelBase>();
                }

                RefreshComments(_vm);
            }

            // The same "ok" is returned when no workbook was found, in which case nothing above
            // has been initialized.
            return JsonConvert.SerializeObject("ok");
        }

        private void RefreshComments(CubeCommentsViewModel vm)
        {
            // Comments are read for the single key, ordered by Created in the direction set by
            // AppSettings, passed through FixupGridComments and then rebuilt into the view model
            // from scratch.
            IEnumerable<CubeComment> comments = _repo.GetCubeComments(new List<string>() { _key }, false, true, _showDescendants, _defaultMembers);
            comments = AppSettings.CommentReverseChronology ? comments.OrderByDescending(c => c.Created) : comments.OrderBy(c => c.Created);
            new CubeCommentController(dhl.DataEngine, _book).FixupGridComments(conn, comments);
            vm.Comments.Clear();
            // A parent id of -1 selects the top-level comments.
            GetComments(dhl, _repo, -1, comments, vm.Comments);
        }

        private void GetMemberCaptions(CubeCommentMemberCollection mems)
        {
            // Only members without a caption are looked up; the first lookup that throws ends the
            // loop, leaving later captions empty.
            foreach (CubeCommentMember mem in mems.Where(m => string.IsNullOrEmpty(m.Caption)))
            {
                try
                {
                    mem.Caption = dhl.DataEngine.GetMemberProp(conn, mem.Member, "MEMBER_CAPTION");
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the reply tree recursively: each comment whose ParentCommentID equals parentId
        /// becomes a view model, gets its creator's image when the repository has one, and gets its
        /// replies by recursing with its CommentID before it is added. Example: comments 1 (parent
        /// -1), 2 (parent 1) and 3 (parent -1) give top level [1, 3] with 2 under 1, keeping the
        /// input order within each level.
        /// </summary>
        public static void GetComments(ApplicationContext ctx, TalmeVio.Web.Repository.Repository repo, int parentId, IEnumerable<CubeComment> allComments, ObservableCollectionEx<CubeCommentViewModel> collection)
        {
            foreach (CubeComment c in allComments.Where(c => c.ParentCommentID == parentId))
            {
                var item = new CubeCommentViewModel(ctx, c);
                var image = repo.GetUserImage(c.CreatedByID);
                if (image != null)
                    item.CreatedByImage = image.GetImageFromByteArray();
                GetComments(ctx, repo, c.CommentID, allComments, item.Comments);
                collection.Add(item);
            }
        }

        /// <summary>
        /// When both are set, editing wins over replying and replying over adding. Every path sends
        /// the current pending attachments. After the helper scope ends, the list is reloaded and
        /// those attachments are dropped from the session and the view model.
        /// </summary>
        protected override void SaveComment(CubeCommentsViewModel vm, CubeComment comment)
        {
            using (RendererEventHelper.AttachRendererEventHelper(_mvcbook, null, Context))
            {
                if (vm.EditingComment != null)
                {
                    EditComment(vm, comment);
                }
                else if (vm.ReplyingComment != null)
                {
                    ReplyComment(vm, comment);
                }
                else
                {
                    AddComment(comment);
                }
            }
            RefreshComments(vm);
            DeleteUploadedAttachments(vm);
        }

        private void AddComment(CubeComment comment)
        {
            // CommentFrame passes the connection, the grid found by GridGuid and the stored tuple;
            // the other types let the workbook controller resolve the tuple from type, Location
            // and GridGuid.
            if (CommentType == "CommentFrame")
            {
                _mvcbook.Controller.CubeCommentAdd(conn, _book.FindGrid(GridGuid), null,
                                                   gridmems, comment.Html,
                                                   _attachments.Values.ToArray(),
                                                   comment.Context);
            }
            else
            {
                _mvcbook.Controller.CubeCommentAdd(CommentType, Location, GridGuid, comment.Html, _attachments.Values.ToArray(),
                                                   comment.Context);
            }
        }

        private void EditComment(CubeCommentsViewModel vm, CubeComment comment)
        {
            if (CommentType == "CommentFrame")
            {
                _mvcbook.Controller.CubeCommentEdit(conn, _book.FindGrid(GridGuid), null, vm.EditingComment.Comment.CommentID,
                                                    comment.Html, null,
                                                    _attachments.Values.ToArray(),
                                                    comment.Context);
            }
            else
            {
                _mvcbook.Controller.CubeCommentEdit(CommentType, vm.EditingComment.Comment.CommentID, Location, GridGuid,
                                                    comment.Html, null,
                                                    _attachments.Values.ToArray(),
                                                    comment.Context);
            }
        }

        private void ReplyComment(CubeCommentsViewModel vm, CubeComment comment)
        {
            if (CommentType == "CommentFrame")
            {
                _mvcbook.Controller.CubeCommentReply(conn, _book.FindGrid(GridGuid), null, vm.ReplyingComment.Comment.CommentID,
                                                     comment.Html, _attachments.Values.ToArray(),
                                                     comment.Context);
            }
            else
            {
                _mvcbook.Controller.CubeCommentReply(CommentType, vm.ReplyingComment.Comment.CommentID,
                                                     Location, GridGuid, comment.Html, _attachments.Values.ToArray(),
                                                     comment.Context);
            }
        }

        protected override void DeleteComment(CubeCommentsViewModel vm, CubeCommentViewModel comment)
        {
            using (RendererEventHelper.AttachRendererEventHelper(_mvcbook, null, Context))
            {
                if (CommentType == "CommentFrame")
                    _mvcbook.Controller.CubeCommentDelete(comment.Comment.CommentID, conn, _book.FindGrid(GridGuid), null);
                else
                    _mvcbook.Controller.CubeCommentDelete(CommentType, comment.Comment.CommentID, Location, GridGuid);
                // Unlike SaveComment, the reload runs while the helper is still attached.
                RefreshComments(vm);
            }
        }

        protected override string AttachFile(Dictionary<string, string> query)
        {
            // The query must contain "guid", or the indexer throws; a non-empty value is the
            // session key of an uploaded Attachment, which is recorded as pending and shown in the
            // view model. An empty value just returns the current list.
            var vm = GetViewModel(query);
            var guid = query["guid"];
            if (!string.IsNullOrEmpty(guid))
            {
                var b = (Attachment) Context.Session[guid];
                _attachments.Add(guid, b);
                vm.AddAttachment(b.Name, b.Content);
            }
            return JsonConvert.SerializeObject(vm.NewAttachments);
        }

        protected override string RemoveNewAttachment(Dictionary<string, string> query)
        {
            // Matches by file name, so with several pending files of that name only the first is
            // dropped; with no match FirstOrDefault gives a pair with a null Key, which the check
            // below skips.
            var item = _attachments.FirstOrDefault(a => a.Value.Name == query["attachment"]);
            if (item.Key != null)
            {
                Context.Session.Remove(item.Key);
                _attachments.Remove(item.Key);
            }
            return base.RemoveNewAttachment(query);
        }

        private void DeleteUploadedAttachments(CubeCommentsViewModel vm)
        {
            // Keys are copied first so entries can be removed while looping.
            foreach (string g in _attachments.Keys.ToList())
            {
                Context.Session.Remove(g);
                _attachments.Remove(g);
            }
            vm.ClearNewAttachments();
        }

        protected override void ShowAttachment(CubeCommentViewModel comment, CubeCommentAttachmentViewModel attachment)
        {
        }
    }
}
