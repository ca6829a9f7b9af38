/*
 * Backs the cube comment panel: it loads comments for a set of cube members through
 * CubeCommentController, builds a tree of CubeCommentViewModel objects ordered newest first, and
 * sends adds, edits, deletes and attachments to the workbook's comment web server through the
 * repository. Editing state (EditingComment, ReplyingComment, EditingText/Rtf/Formats/Html and the
 * pending attachments) is filled by the UI and consumed by OnSaveComment, which then clears it and
 * reloads the tree. Each reload records which comment IDs were expanded and reapplies them to the
 * rebuilt nodes. CubeCommentAuditViewModel wraps one audit entry and produces a text diff between
 * its old and new comment.
 */
using System;
using DiffMatchPatch;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Data;
using System.Linq;
using TalmeVio.Controller;
using System.Collections.Generic;
using System.Windows.Input;
using Forms = TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Forms;
using System.Drawing;
using System.IO;
using TalmeVio.ViewModel.Utility;

namespace TalmeVio.ViewModel
{
	/// <summary>
	/// A class for managing cube comments
	/// </summary>
	public class CubeCommentsViewModel : ViewModelBase
	{
		/// <summary>
		/// Members that identify the cube slice; passed to GetCubeComments on every refresh and
		/// copied into each new comment.
		/// </summary>
		private CubeCommentMemberCollection _commentMembers;
		private Connection _conn;
		private CubeCommentViewModel _singleComment;
		/// <summary>
		/// Only read in single-comment mode: when true, a refresh shows the whole slice instead of
		/// just the highlighted comment and its replies.
		/// </summary>
		private bool _showAllSliceComments;
		private bool _showDescendants;
		/// <summary>
		/// Static, so the tag list is fetched once and shared by every instance; guarded by
		/// _availableTagsLock.
		/// </summary>
		private static Dictionary<string, string> _availableTags;

		private static object _availableTagsLock = new object();

		public override string HelpUrl
		{
			get { return "https://help.vendor.example/comment-on-cubes-a64c3c78-ee34-4145-a5ae-d21761c2fc89"; }
		}

		public CubeCommentController Controller
		{ get; private set; }

		private string _selectedNewAttachment;
		private List<Uri> _hyperlinks;

		/// <summary>
		/// Attachments waiting to be uploaded, keyed by file name only, so adding a second file
		/// with the same name replaces the first.
		/// </summary>
		private readonly Dictionary<string, byte[]> _newattachments;

		private CubeCommentViewModel _replyingComment;
		private CubeCommentViewModel _editingComment;
		private string _editingRtf;
		private CubeCommentFormatCollection _editingFormats;
		private string _editingText;

		/// <summary>
		/// Single-comment mode: always allows adding and never shows descendants, uses the
		/// comment's own members, and loads comments straight away, unlike the other constructor.
		/// </summary>
		public CubeCommentsViewModel(ApplicationContext ctx, Connection conn, CubeCommentViewModel singleComment, bool showAllSliceComments = false)
			: this(ctx, conn, singleComment.Comment.Members, true, false)
		{
			_singleComment = singleComment;
			_showAllSliceComments = showAllSliceComments;

			RefreshComments();
		}

		/// <summary>
		/// Background colours for generated avatars, used in turn by GenerateDefaultUserImage.
		/// </summary>
		readonly System.Drawing.Color[] _bgColous = new System.Drawing.Color[]
		{
			System.Drawing.Color.FromArgb(211, 47, 47),
			System.Drawing.Color.FromArgb(123, 31, 162),
			System.Drawing.Color.FromArgb(48, 63, 159),
			System.Drawing.Color.FromArgb(2, 136, 209),
			System.Drawing.Color.FromArgb(0, 121, 107),
			System.Drawing.Color.FromArgb(130, 119, 23),
			System.Drawing.Color.FromArgb(191, 54, 12),
			System.Drawing.Color.FromArgb(194, 24, 91),
			System.Drawing.Color.FromArgb(81, 45, 168),
			System.Drawing.Color.FromArgb(25, 118, 210),
			System.Drawing.Color.FromArgb(0, 151, 167),
			System.Drawing.Color.FromArgb(46, 125, 50),
			System.Drawing.Color.FromArgb(255, 143, 0)
		};

		/// <summary>
		/// Index of the next colour in _bgColous; wraps to 0 once it reaches the array length.
		/// </summary>
		int _curBGCol = 0;

		/// <summary>
		/// Builds the commands and works out CanAddComments; it does not load comments, so callers
		/// must call RefreshComments or UpdateComments.
		/// </summary>
		public CubeCommentsViewModel(ApplicationContext ctx, Connection conn, CubeCommentMemberCollection commentMembers, bool canAddComments, bool showDescendants): base(ctx)
		{
			_userImages = new Dictionary<int, byte[]>();
			_commentMembers = commentMembers;
			_conn = conn;
			_showDescendants = showDescendants;

			Comments = new ObservableCollectionEx<CubeCommentViewModel>();

			Controller = new CubeCommentController(_ctx.DataEngine, _ctx.Workbook);

			this.EditingFormats = new CubeCommentFormatCollection();

			// SaveComment can only run while CanSaveComment holds; delete and edit need a comment
			// the user can edit.
			SaveComment = new RelayCommand(
				_ => OnSaveComment(),
				_ => CanSaveComment()
				);
			CancelEdit = new RelayCommand(
				_ => OnCancelEdit());
			DeleteComment = new RelayCommand(
				c => OnDeleteComment(c as CubeCommentViewModel),
				c => CanEditComment(c as CubeCommentViewModel));
			EditComment = new RelayCommand(
				 c => OnEditComment(c as CubeCommentViewModel),
				 c => CanEditComment(c as CubeCommentViewModel));
			ReplyComment = new RelayCommand(
				c => OnReplyComment(c as CubeCommentViewModel),
				c => CanReplyComment(c as CubeCommentViewModel));
			ViewHistory = new RelayCommand(
				c => OnViewHistory(c as CubeCommentViewModel));

			AttachFile = new RelayCommand(_ => OnAttachFile());
			ViewAttachments = new RelayCommand(
				c => OnViewAttachments(c as CubeCommentViewModel),
				c => CanViewAttachments(c as CubeCommentViewModel));

			_newattachments = new Dictionary<string, byte[]>();
			DeleteNewAttachment = new RelayCommand(
				_ => OnDeleteNewAttachment(),
				_ => !string.IsNullOrEmpty(this.SelectedNewAttachment)
				);

			// Permission is only evaluated when a repository exists; otherwise CanAddComments
			// stays false.
			if (_ctx.Repository != null)
			{
				// A database with the DataComments capability counts as 'Z'; otherwise the first
				// character returned by the server is used. An empty reply gives '\0', which fails
				// the > 'B' check below. The wait on Result blocks the calling thread.
				var Perm = DatabaseCapabilities.Enabled(DataEngine, _conn, DatabaseCapabilities.Capabilities.DataComments)
					? 'Z'
					: _ctx.Repository.GetCubeCommentPermissionAsync(CubeCommentController.GetCommentWebServer(this.Workbook)).Result.FirstOrDefault();

				CanAddComments = canAddComments && Perm > 'B';
			}
		}

		/// <summary>
		/// Removes the selected pending attachment, then notifies both attachment properties so
		/// bound lists refresh.
		/// </summary>
		private void OnDeleteNewAttachment()
		{
			if (_newattachments.ContainsKey(this.SelectedNewAttachment))
			{
				_newattachments.Remove(this.SelectedNewAttachment);
				this.OnPropertyChanged("HasNewAttachments");
				this.OnPropertyChanged("NewAttachments");
				this.SelectedNewAttachment = null;
			}
		}

		public string SelectedNewAttachment
		{
			get { return _selectedNewAttachment; }
			set
			{
				if (_selectedNewAttachment != value)
				{
					_selectedNewAttachment = value;
					this.OnPropertyChanged("SelectedNewAttachment");
				}
			}
		}

		public CubeCommentViewModel HighlightComment
		{
			get { return _singleComment; }
		}

		/// <summary>
		/// Uses double-checked locking so that only one caller fetches the tags. The result is
		/// sorted by display value, ignoring case under the current culture, and a new item is
		/// built on each enumeration.
		/// </summary>
		public IEnumerable<ListItemViewModelBase> GetAvailableTags()
		{
			if (_availableTags == null)
			{
				lock (_availableTagsLock)
				{
					if (_availableTags == null)
					{
						_availableTags = _ctx.Repository.GetAvailableCommentTagsAsync(CubeCommentController.GetCommentWebServer(this.Workbook)).Result;
					}
				}
			}

			foreach (var c in _availableTags.OrderBy(kvp => kvp.Value, StringComparer.CurrentCultureIgnoreCase))
			{
				yield return new ListItemViewModelBase(_ctx, c.Key, c.Value);
			}
		}

		/// <summary>
		/// After the attachments dialog closes, the tree is reloaded because attachments may have
		/// changed.
		/// </summary>
		private void OnViewAttachments(CubeCommentViewModel c)
		{
			if (c != null)
			{
				FormExtensions.ShowDialog<ICubeCommentAttachments>(f =>
				{
					f.CubeCommentViewModel = c;
				});

				this.RefreshComments();
			}
		}

		private bool CanViewAttachments(CubeCommentViewModel c)
		{
			return c?.HasAttachments == true && this.CanAddComments;
		}

		/// <summary>
		/// Reads the whole chosen file into memory and stores it under its bare file name; nothing
		/// is uploaded until the comment is saved.
		/// </summary>
		private void OnAttachFile()
		{
			var Filename = "";
			if (FormExtensions.ShowDialog<IFilePicker>(
				f =>
				{
					f.ForWriting = false;
					f.FileExtensions = new string[] { "All Files|*.*" };
				},
				f =>
				{
					Filename = f.Filename;
				}) == true)
			{
				var bytes = System.IO.File.ReadAllBytes(Filename);
				var filepart = System.IO.Path.GetFileName(Filename);

				this.AddAttachment(filepart, bytes);
			}
		}

		public void AddAttachment(string filename, byte[] bytes)
		{
			_newattachments[filename] = bytes;
			this.OnPropertyChanged("HasNewAttachments");
			this.OnPropertyChanged("NewAttachments");
		}

		/// <summary>
		/// Checks every comment at one level before descending into each comment's replies in
		/// order, returning the first match found, or null.
		/// </summary>
		internal CubeCommentViewModel FindComment(ObservableCollectionEx<CubeCommentViewModel> comments, Func<CubeCommentViewModel, bool> predicate)
		{
			CubeCommentViewModel ret = comments.FirstOrDefault(predicate);
			if (ret == null)
			{
				foreach (CubeCommentViewModel cur in comments)
				{
					ret = FindComment(cur.Comments, predicate);
					if (ret != null)
					{
						break;
					}
				}
			}
			return ret;
		}

		private void OnViewHistory(CubeCommentViewModel c)
		{
			if (c != null)
			{
				FormExtensions.ShowDialog<ICubeCommentHistory>(f =>
				{
					f.CommentID = c.Comment.CommentID;
				});
			}
		}

		private void OnReplyComment(CubeCommentViewModel c)
		{
			this.ReplyingComment = c;
		}

		private bool CanReplyComment(CubeCommentViewModel c)
		{
			return this.CanAddComments;
		}

		/// <summary>
		/// Deletes on the server first and then removes the node locally, so the tree is updated
		/// without a reload.
		/// </summary>
		private void OnDeleteComment(CubeCommentViewModel c)
		{
			_ctx.Repository.DeleteCubeCommentAsync(CubeCommentController.GetCommentWebServer(this.Workbook), c.Comment.CommentID).Wait();

			DoDeleteComment(c, this.Comments);
			this.CommentsChanged = true;
		}

		/// <summary>
		/// Removes c from the first collection that holds it; if this level does not hold it, it
		/// recurses into the replies of every comment at this level.
		/// </summary>
		private void DoDeleteComment(CubeCommentViewModel c, ObservableCollectionEx<CubeCommentViewModel> comments)
		{
			if (comments.Contains(c))
			{
				comments.Remove(c);
			}
			else
			{
				foreach (var cur in comments)
				{
					DoDeleteComment(c, cur.Comments);
				}
			}
		}

		public void ClearNewAttachments()
		{
			_newattachments.Clear();
			this.SelectedNewAttachment = null;
			this.OnPropertyChanged("HasNewAttachments");
			this.OnPropertyChanged("NewAttachments");
		}

		/// <summary>
		/// Pending attachments are discarded when editing starts, so only files added during this
		/// edit are uploaded.
		/// </summary>
		private void OnEditComment(CubeCommentViewModel c)
		{
			this.ClearNewAttachments();
			this.EditingComment = c;
		}

		private bool CanEditComment(CubeCommentViewModel c)
		{
			return c?.Comment.CanEdit == true && this.CanAddComments;
		}

		/// <summary>
		/// Clearing EditingComment and ReplyingComment through their setters also removes the
		/// highlight from those comments.
		/// </summary>
		private void OnCancelEdit()
		{
			this.EditingText = "";
			this.EditingRtf = "";
			this.EditingComment = null;
			this.ReplyingComment = null;
		}

		/// <summary>
		/// Stores a copy of the list, which OnSaveComment passes to UpdateTags.
		/// </summary>
		public void SetTags(List<Uri> hyperlinks)
		{
			_hyperlinks = hyperlinks.ToList();
		}

		/// <summary>
		/// Saving with no HTML and no pending attachments does nothing.
		/// </summary>
		private void OnSaveComment()
		{
			if (string.IsNullOrEmpty(this.EditingHtml) && _newattachments.Count == 0)
			{
				return;
			}

			var bIsNew = false;
			var comment = new CubeComment();
			// Editing reuses the existing CubeComment object; otherwise a new comment gets the
			// slice members and, when replying, the parent's ID.
			if (this.EditingComment != null)
			{
				comment = this.EditingComment.Comment;
			}
			else
			{
				comment.Members.AddRange(_commentMembers);
				if (this.ReplyingComment != null)
				{
					comment.ParentCommentID = this.ReplyingComment.Comment.CommentID;
				}
				bIsNew = true;
			}

			comment.Text = this.EditingText;
			comment.Formats.Clear();
			comment.Formats.AddRange(this.EditingFormats);

			comment.Rtf = this.EditingRtf;
			// The GUID comment makes this Html unique, which lets the new comment be found by its
			// Html after the refresh below.
			comment.Html = this.EditingHtml + "<!--" + Guid.NewGuid().ToString() + "-->";
			comment.MHtml = CubeCommentController.PrepareMHTML(comment.Html);

			if (_hyperlinks != null)
			{
				CubeCommentController.UpdateTags(comment, _hyperlinks);
			}

			// Runs FixupGridComments on the comment before it is sent to the server.
			this.Controller.FixupGridComments(_conn, new CubeComment[] { comment });

			if (this.EditingComment != null)
			{
				_ctx.Repository.UpdateCubeCommentAsync(CubeCommentController.GetCommentWebServer(_ctx.Workbook), comment.Xml).Wait();
			}
			else
			{
				_ctx.Repository.AddCubeCommentAsync(CubeCommentController.GetCommentWebServer(_ctx.Workbook), _ctx.Workbook.CommentsKeyToUse, comment.Xml, this.Controller.GetParentMembers(_conn, _commentMembers)).Wait();
			}

			this.CommentsChanged = true;

			// The edit state must be cleared and the tree reloaded before attachments are added,
			// because a new comment only gets a server ID once it has been reloaded.
			this.OnCancelEdit();
			this.RefreshComments();

			if (_newattachments.Count > 0)
			{
				var commentID = comment.CommentID;
				// An edited comment keeps its ID; a new one is found by searching the reloaded
				// tree for its unique Html.
				if (bIsNew)
				{
					var fullComment = this.FindComment(this.Comments, c => c.Comment.Html == comment.Html);
					commentID = fullComment.Comment.CommentID;
				}

				foreach (var cur in _newattachments)
				{
					_ctx.Repository.AddCubeCommentAttachmentAsync(CubeCommentController.GetCommentWebServer(_ctx.Workbook), cur.Key, commentID, cur.Value).Wait();
				}

				// Reloads again so the uploaded attachments show on the comment.
				this.RefreshComments();
			}

			this.ClearNewAttachments();
		}

		public bool HasNewAttachments
		{
			get { return _newattachments.Any(); }
		}

		public IEnumerable<string> NewAttachments
		{
			get { return _newattachments.Select(kv => kv.Key); }
		}

		public CubeCommentViewModel ReplyingComment
		{
			get { return _replyingComment; }
			set
			{
				// Highlighting runs before the equality check, so assigning the same comment sets
				// it to false and then back to true.
				HightlightComment(_replyingComment, value);

				if (_replyingComment != value)
				{
					_replyingComment = value;
					this.OnPropertyChanged("ReplyingComment");
					this.OnPropertyChanged("ShowHighlight");
					this.OnPropertyChanged("EditingDescription");
				}
			}
		}

		/// <summary>
		/// Caption text: editing wins over replying, and with neither set the caption reads as
		/// adding a comment.
		/// </summary>
		public string EditingDescription
		{
			get
			{
				if (this.EditingComment != null)
				{
					return this.GetString("commentEditing");
				}
				if (this.ReplyingComment != null)
				{
					return this.GetString("commentReplying");
				}
				return this.GetString("commentAdding");
			}
		}

		private void HightlightComment(CubeCommentViewModel OldValue, CubeCommentViewModel NewValue)
		{
			if (OldValue != null)
			{
				OldValue.Highlighted = false;
			}
			if (NewValue != null)
			{
				NewValue.Highlighted = true;
			}
		}

		public bool ShowHighlight
		{
			get { return this.EditingComment != null || this.ReplyingComment != null; }
		}

		/// <summary>
		/// Has no equality check, so every assignment raises all four notifications.
		/// </summary>
		public CubeCommentViewModel EditingComment
		{
			get { return _editingComment; }
			set
			{
				HightlightComment(_editingComment, value);

				_editingComment = value;
				if (_editingComment != null)
				{
					var Comment = _editingComment.Comment;
					// RTF content is loaded when present; otherwise plain text and a copy of the
					// formats are loaded, so edits do not change the stored comment's Formats
					// before saving.
					if (!string.IsNullOrEmpty(Comment.Rtf))
					{
						this.EditingRtf = Comment.Rtf;
					}
					else
					{
						this.EditingText = Comment.Text;

						var f = new CubeCommentFormatCollection();
						f.AddRange(Comment.Formats);
						this.EditingFormats = f;
					}
				}

				this.OnPropertyChanged("EditingComment");
				this.OnPropertyChanged("SaveCaption");
				this.OnPropertyChanged("ShowHighlight");
				this.OnPropertyChanged("EditingDescription");
			}
		}

		public string SaveCaption
		{
			get
			{
				if (this.EditingComment != null)
				{
					return this.GetString("Save");
				}
				else
				{
					return this.GetString("Add");
				}
			}
		}

		/// <summary>
		/// Plain auto-property without notification; the view is expected to write it before
		/// SaveComment runs.
		/// </summary>
		public string EditingHtml
		{ get; set;}

		public string EditingRtf
		{
			get { return _editingRtf; }
			set
			{
				if (_editingRtf != value)
				{
					_editingRtf = value;
					this.OnPropertyChanged("EditingRtf");
				}
			}
		}

		public CubeCommentFormatCollection EditingFormats
		{
			get { return _editingFormats; }
			set
			{
				if (_editingFormats != value)
				{
					_editingFormats = value;
					this.OnPropertyChanged("EditingFormats");
				}
			}
		}

		public string EditingText
		{
			get { return _editingText; }
			set
			{
				if (_editingText != value)
				{
					_editingText = value;
					this.OnPropertyChanged("EditingText");
				}
			}
		}
		public bool CanAddComments
		{
			get; set;
		}

		/// <summary>
		/// In single-comment mode a save needs an edit or reply in progress, so the panel cannot
		/// add a new top-level comment.
		/// </summary>
		private bool CanSaveComment()
		{
			return this.CanAddComments && (_singleComment == null || this.EditingComment != null || this.ReplyingComment != null);
		}

		/// <summary>
		/// Does nothing when no members were given.
		/// </summary>
		public void RefreshComments()
		{
			if (_commentMembers != null)
			{
				var commentColl = this.Controller.GetCubeComments(_commentMembers, _conn, false, _showDescendants);

				// Single-comment mode keeps the same _singleComment object, swaps in its reloaded
				// data and rebuilds only its direct replies and their children.
				if (_singleComment != null && !_showAllSliceComments)
				{
					// Store expanded comments
					var expanded = GetExpandedComments(this.Comments).ToList();

					var cur = commentColl.FirstOrDefault(c => c.CommentID == _singleComment.Comment.CommentID);
					// If the comment no longer exists on the server, the panel shows nothing.
					if (cur == null)
					{
						this.Comments.Clear();
						return;
					}
					_singleComment.Comment = cur;
					_singleComment.Comments.Clear();
					this.Comments.Clear();
					this.Comments.Add(_singleComment);
					this.AddComments(_singleComment.Comments, commentColl.Where(com => com.ParentCommentID == _singleComment.Comment.CommentID), commentColl, expanded, true);
				}
				else
				{
					UpdateComments(commentColl, true, false);
				}
			}
		}

		/// <summary>
		/// Rebuilds the whole tree and keeps expansion by comment ID; autoExpand instead expands
		/// every comment. Top-level nodes are comments with ParentCommentID -1 or whose parent is
		/// missing from the set, so orphans still show. For example, IDs 1 (parent -1), 2 (parent
		/// 1) and 3 (parent 9) give roots 1 and 3, with 2 under 1.
		/// </summary>
		public void UpdateComments(IEnumerable<CubeComment> comments, bool showReplies, bool autoExpand)
		{
			// Store expanded comments
			var expanded = GetExpandedComments(Comments).ToList();

			Comments.Clear();

			if (comments != null)
			{
				var allComments = comments.ToList();

				if (autoExpand)
				{
					expanded = allComments.Select(c => c.CommentID).ToList();
				}

				this.AddComments(
				  this.Comments,
				  allComments.Where(com => com.ParentCommentID == -1 || !allComments.Any(parent => parent.CommentID == com.ParentCommentID)),
				  allComments,
				  expanded,
				  showReplies);
			}
		}

		/// <summary>
		/// Lazily walks the tree depth first, yielding the IDs of expanded nodes; callers call
		/// ToList before clearing Comments.
		/// </summary>
		private IEnumerable<int> GetExpandedComments(ObservableCollectionEx<CubeCommentViewModel> comments)
		{
			foreach (var cur in comments)
			{
				if (cur.CommentsExpanded)
				{
					yield return cur.Comment.CommentID;
				}
				foreach (var subIdx in GetExpandedComments(cur.Comments))
				{
					yield return subIdx;
				}
			}
		}

		/// <summary>
		/// Adds the nodes newest first and, when showReplies is set, adds each node's replies
		/// recursively. allComments is scanned for children on every node.
		/// </summary>
		private void AddComments(ObservableCollectionEx<CubeCommentViewModel> destCol, IEnumerable<CubeComment> src, IList<CubeComment> allComments, List<int> expandedComments, bool showReplies)
		{
			foreach (var cur in src.OrderByDescending(c => c.Created))
			{
				var c = new CubeCommentViewModel(_ctx, cur);
				c.CreatedByImage = GetUserImage(cur.CreatedByID, cur.CreatedBy);
				c.CommentsExpanded = expandedComments.Contains(cur.CommentID);
				destCol.Add(c);
				if (showReplies)
				{
					AddComments(c.Comments, allComments.Where(com => com.ParentCommentID == cur.CommentID).OrderByDescending(com => com.Created), allComments, expandedComments, showReplies);
				}
			}
		}

		/// <summary>
		/// Draws a 50x50 PNG circle in the next palette colour with white initials. For "alpha beta
		/// gamma" the initials are "ag", and a single word gives its first letter. An empty name
		/// gives null.
		/// </summary>
		private byte[] GenerateDefaultUserImage(string user)
		{
			if (string.IsNullOrEmpty(user))
			{
				return null;
			}

			// Wraps the index so that with 13 colours the 14th avatar uses the first colour again.
			if (_curBGCol >= _bgColous.Length)
			{
				_curBGCol = 0;
			}

			using (var img = new Bitmap(50, 50))
			{
				using (Graphics g = Graphics.FromImage(img))
				{
					g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
					g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
					g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

					g.Clear(Color.Transparent);

					using (var brBackground = new SolidBrush(_bgColous[_curBGCol++]))
					{
						g.FillEllipse(brBackground, new Rectangle(0, 0, 50, 50));
					}

					var parts = user.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					var toShow = user.Substring(0, 1); // Defaults to first letter of name
					if (parts.Length > 1)
					{
						// To show first letter of firstname & surname
						toShow = parts.First().Substring(0, 1) + parts.Last().Substring(0, 1);
					}

					using (var fntCaption = new Font("Arial", 16))
					{
						var textSize = g.MeasureString(toShow, fntCaption);

						g.DrawString(toShow, fntCaption, Brushes.White,
							new PointF(img.Width / 2 - textSize.Width / 2,
								img.Height / 2 - textSize.Height / 2));
					}
				}

				using (var ms = new System.IO.MemoryStream())
				{
					img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// Caches image bytes per creator ID for the life of this view model, including null when
		/// no image could be produced, so the server is asked once per ID.
		/// </summary>
		private Dictionary<int, byte[]> _userImages;
		private System.Drawing.Image GetUserImage(int createdByID, string createdBy)
		{
			byte[] img = null;
			if (!_userImages.ContainsKey(createdByID))
			{
				// Blocks on the server call; a missing picture falls back to a generated avatar.
				img = _ctx.Repository.GetUserImageAsync(CubeCommentController.GetCommentWebServer(_ctx.Workbook), createdByID).Result;
				if (img == null)
				{
					img = GenerateDefaultUserImage(createdBy);
				}

				_userImages.Add(createdByID, img);
			}
			else
			{
				img = _userImages[createdByID];
			}

			if (img != null)
			{
				return img.GetImageFromByteArray();
			}
			else
			{
				return null;
			}
		}

		public ObservableCollectionEx<CubeCommentViewModel> Comments
		{ get; private set; }

		public bool CommentsChanged
		{ get; private set; }

		public ICommand SaveComment
		{ get; private set; }

		public ICommand ReplyComment
		{ get; private set; }

		public ICommand CancelEdit
		{ get; private set; }

		public ICommand DeleteComment
		{ get; private set; }

		public ICommand EditComment
		{ get; private set; }

		public ICommand ViewHistory
		{ get; private set; }

		public ICommand AttachFile
		{ get; private set; }

		public ICommand ViewAttachments
		{ get; private set; }

		public ICommand DeleteNewAttachment
		{ get; private set; }
	}

	/// <summary>
	/// Display wrapper for one audit entry from a comment's history.
	/// </summary>
	public class CubeCommentAuditViewModel : ViewModelBase
	{
		public CubeCommentAudit Audit
		{ get; private set; }

		public CubeCommentAuditViewModel(ApplicationContext ctx, CubeCommentAudit audit) : base(ctx)
		{
			this.Audit = audit;
		}

		public string Description
		{
			get
			{
				// Resource key is "cubeCommentAction_" plus the action, formatted with the person
				// who acted as its first argument.
				return string.Format(this.GetString("cubeCommentAction_"+this.Audit.Action), this.Audit.Who);
			}
		}

		public string When
		{
			get { return this.Audit.When.ToLongDateString() + " " + this.Audit.When.ToLongTimeString(); }
		}

		public CubeComment NewComment
		{
			get { return this.Audit.NewCubeComment; }
		}

		public CubeComment OldComment
		{
			get { return this.Audit.OldCubeComment; }
		}

		/// <summary>
		/// Computed fresh on each access; semantic cleanup merges small edits into whole words and
		/// phrases for easier reading. Both old and new comments must be present.
		/// </summary>
		public List<Diff> Differences
		{
			get
			{
				var engine = new diff_match_patch();
				var d = engine.diff_main(this.Audit.OldCubeComment.Text, this.Audit.NewCubeComment.Text);
				engine.diff_cleanupSemantic(d);

				return d;
			}
		}
	}
}
