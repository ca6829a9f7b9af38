using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TalmeVio.Controller;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using TalmeVio.ViewModel.Forms;
using TalmeVio.Resources;
using TalmeVio.Data;

namespace TalmeVio.ViewModel.VueControllers
{
  public class CubeCommentsVueController : VueController
  {
    protected CubeCommentsViewModel _vm;

    public CubeCommentsVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl) {
      Handlers.Add("/getcomments", args => GetComments(args.parms));
      Handlers.Add("/editcomment", args => EditComment(args.parms, args.incomingJson));
      Handlers.Add("/replycomment", args => ReplyComment(args.parms, args.incomingJson));
      Handlers.Add("/newcomment", args => NewComment(args.parms));
      Handlers.Add("/attachfile", args => AttachFile(args.parms));
      Handlers.Add("/removenewattachment", args => RemoveNewAttachment(args.parms));
      Handlers.Add("/savecomment", args => SaveComment(args.parms, args.incomingJson));
      Handlers.Add("/deletecomment", args => DeleteComment(args.parms, args.incomingJson));
      Handlers.Add("/getrangeimage", args => GetRangeImage());
      Handlers.Add("/showattachment", args => ShowAttachment(args.parms, args.incomingJson));
    }

    public CubeCommentsVueController(ApplicationContext ctx, CubeCommentsViewModel vm, IVueController ctrl, CubeCommentMemberCollection commentMembers, Connection conn) : this(ctx, ctrl) {
      _vm = vm;
      if (commentMembers != null) {
        foreach(CubeCommentMember commentMember in commentMembers) {
          try {
            commentMember.Caption = ctx.DataEngine.GetMemberProp(conn, commentMember.Member, "MEMBER_CAPTION");
          } catch {
            break; // trouble parsing *all* members in a slice, probably because they are spill or spill sibling ranges.
          }
        }

        CommentMembers = commentMembers;
      }
    }

    public virtual CubeCommentsViewModel GetViewModel(Dictionary<string, string> query) {
      return _vm;
    }

    public CubeCommentMemberCollection CommentMembers { get; set; }

    public string Slice {
      get => CommentMembers?.ToString();
    }
    public IEnumerable<ListItemViewModelBase> AvailableTags { get; set; }


    #region private implementation

    private string GetComments(Dictionary<string, string> query) {

      var vm = GetViewModel(query);

      var comments = new List<object>();
      foreach (var comment in vm.Comments) {
        comments.Add(GetCommentJson(vm, comment));
      }

      var data = new {
        comments,
        canAddComments = vm.CanAddComments,
        slice = Slice,
        availableTags = AvailableTags?.Select(tag => new { tag.Caption, tag.Name }),
        highlightcomment = vm.HighlightComment?.Comment.CommentID
      };

      return JsonConvert.SerializeObject(data);
    }

    private object GetCommentJson(CubeCommentsViewModel vm, CubeCommentViewModel comment) {
      return new {
        comment = comment.Comment,
        when = comment.When,
        createdBy = comment.CreatedByImage != null ? Base64ImageFromSource(comment.CreatedByImage) : null,
        slice = comment.CommentSlice,
        comments = comment.Comments.Select(c => GetCommentJson(vm, c)),
        canAddComments = vm.CanAddComments,
        canEdit = comment.Comment.CanEdit && vm.CanAddComments,
        hasAttachments = comment.HasAttachments && vm.CanAddComments
      };
    }

    private string Base64ImageFromSource(Image img, ImageFormat format = null) {
      using (var ms = new MemoryStream()) {
        img.Save(ms, format ?? img.RawFormat);
        ms.ToArray();
        return Convert.ToBase64String(ms.ToArray());
      }
    }
    private string EditComment(Dictionary<string, string> query, string json) {
      //cancel any creation of new attachments
      var vm = GetViewModel(query);
      vm.CancelEdit.Execute(null);

      var comment = FindComment(vm, json);
      vm.EditComment.Execute(comment);
      return JsonConvert.SerializeObject("ok");
    }

    private string ReplyComment(Dictionary<string, string> query, string json) {
      //cancel any creation of new attachments
      var vm = GetViewModel(query);
      vm.ClearNewAttachments();
      vm.CancelEdit.Execute(null);

      var comment = FindComment(vm, json);
      vm.ReplyComment.Execute(comment);
      return JsonConvert.SerializeObject("ok");
    }

    private string DeleteComment(Dictionary<string, string> query, string json) {
      var comment = FindComment(GetViewModel(query), json);
      DeleteComment(GetViewModel(query), comment);
      return JsonConvert.SerializeObject("ok");
    }

    protected virtual void DeleteComment(CubeCommentsViewModel vm, CubeCommentViewModel comment) {
      vm.DeleteComment.Execute(comment);
    }

    public CubeCommentViewModel FindComment(CubeCommentsViewModel vm, string json) {
      var findComment = JsonConvert.DeserializeObject<CubeComment>(json);
      var comment = vm.FindComment(vm.Comments, c => c.Comment.CommentID == findComment.CommentID);
      return comment;
    }

    private string NewComment(Dictionary<string, string> query) {
      var vm = GetViewModel(query);
      vm.ClearNewAttachments();
      vm.CancelEdit.Execute(null);
      return JsonConvert.SerializeObject("ok");
    }

    protected virtual string AttachFile(Dictionary<string, string> query) {
      var vm = GetViewModel(query);
      vm.AttachFile.Execute(null);
      return JsonConvert.SerializeObject(vm.NewAttachments);
    }

    protected virtual string RemoveNewAttachment(Dictionary<string, string> query) {
      var vm = GetViewModel(query);

      var attachment = query["attachment"];
      vm.SelectedNewAttachment = attachment;
      vm.DeleteNewAttachment.Execute(null);
      return JsonConvert.SerializeObject("ok");
    }

    private string SaveComment(Dictionary<string, string> query, string json) {
      var vm = GetViewModel(query);
      dynamic data = JsonConvert.DeserializeObject(json);
      var comment = vm.Controller.ReadHtml((string)data.html);
      comment.Context = data.context;
      vm.EditingText = comment.Text;
      vm.EditingHtml = comment.Html;
      vm.EditingRtf = comment.Rtf;
      vm.EditingFormats = comment.Formats;
      List<string> links = new List<string>();
      foreach (string url in data.links)
        links.Add(url);
      vm.SetTags(links.Select(url => { return new Uri(url); }).ToList());
      SaveComment(vm, comment);
      return JsonConvert.SerializeObject("ok");
    }

    protected virtual void SaveComment(CubeCommentsViewModel vm, CubeComment comment) {
      vm.SaveComment.Execute(null);
    }

    private string GetRangeImage() {

      Model.Range rng = null;
      bool res = FormExtensions.ShowDialog<IRangePicker>((IRangePicker f) => { f.SingleSelect = false; }, (IRangePicker dlg) => rng = dlg.Selection).GetValueOrDefault();

      if (res) {
        var img = rng.GetBitmap();
        return JsonConvert.SerializeObject(Base64ImageFromSource(img, ImageFormat.Png));
      }
      return null;
    }

    private string ShowAttachment(Dictionary<string, string> query, string json) {
      dynamic data = JsonConvert.DeserializeObject(json);

      CubeCommentViewModel comment = FindComment(GetViewModel(query), JsonConvert.SerializeObject(data.comment));
      CubeCommentAttachment tempAttachment = JsonConvert.DeserializeObject<CubeCommentAttachment>(JsonConvert.SerializeObject(data.attachment));

      var attachment = new CubeCommentAttachmentViewModel(Context, tempAttachment);

      this.ShowAttachment(comment, attachment);

      return JsonConvert.SerializeObject("ok");
    }

    protected virtual void ShowAttachment(CubeCommentViewModel comment, CubeCommentAttachmentViewModel attachment) {
      comment.ShowAttachment.Execute(attachment);
    }

    #endregion
  }
}
