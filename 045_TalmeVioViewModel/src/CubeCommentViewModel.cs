/*
 * Builds the view-model for one cube comment and its attachments. Each attachment command goes to
 * the repository and blocks until the call finishes. Show writes the downloaded bytes to a temp
 * file that does not already exist and opens it. Save writes them to a path chosen in a file
 * picker. Delete removes the attachment on the server and then from the bound list. Delete and
 * Save act on SelectedAttachment, while Show acts on the attachment passed as the command
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Input;
using TalmeVio.Model.CubeComments;
using TalmeVio.Resources;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel
{
	public class CubeCommentViewModel : ViewModelBase
	{
		public CubeComment Comment { get; internal set; }

		public CubeCommentViewModel(ApplicationContext ctx, CubeComment comment) : base(ctx)
		{
			// Comments starts empty, while Attachments wraps every attachment already on the model
			// comment.
			Comment = comment;
			Comments = new ObservableCollectionEx<CubeCommentViewModel>();
			Attachments = new ObservableCollectionEx<CubeCommentAttachmentViewModel>(comment.Attachments.Select(m => new CubeCommentAttachmentViewModel(_ctx, m)));
			// The `as` cast makes any parameter that is not an attachment view-model null.
			ShowAttachment = new RelayCommand(a => OnShowAttachment(a as CubeCommentAttachmentViewModel));
			// Delete and Save are only enabled while an attachment is selected, because both read
			// SelectedAttachment directly.
			DeleteAttachment = new RelayCommand((_) => OnDeleteAttachment(), (_) => SelectedAttachment != null);
			SaveAttachment = new RelayCommand((_) => OnSaveAttachment(), (_) => SelectedAttachment != null);
		}

		/// <summary>
		/// Path and file are joined by plain concatenation, so path must end with a separator. If
		/// "5_a.pdf" exists, the loop tries "05_a.pdf", then "15_a.pdf", and so on, until it finds
		/// a name that is not taken.
		/// </summary>
		private string GetUniqueFileName(string path, string file)
		{
			string fileBase = file;
			int i = 0;
			while (File.Exists(path + file))
			{
				file = i.ToString() + fileBase;
				i++;
			}
			return path + file;
		}


		private void OnSaveAttachment()
		{
			// The repository call blocks until the download finishes.
			var data = _ctx.Repository.GetCubeCommentAttachmentAsync(TalmeVio.Controller.CubeCommentController.GetCommentWebServer(_ctx.Workbook), Comment.CommentID, SelectedAttachment.Attachment.AttachmentID).Result;
			string filename = SelectedAttachment.Attachment.Name;
			// The picker starts with the attachment's name and writes the chosen path back into
			// filename. The bytes are written only when data arrived and the dialog returned true;
			// GetValueOrDefault treats a null result as false.
			if (data != null && FormExtensions.ShowDialog<IFilePicker>(f => { f.ForWriting = true; f.Filename = filename; }, f => filename = f.Filename, null, null).GetValueOrDefault())
				File.WriteAllBytes(filename, data);
		}
		
		private void OnShowAttachment(CubeCommentAttachmentViewModel a)
		{
			var data = _ctx.Repository.GetCubeCommentAttachmentAsync(TalmeVio.Controller.CubeCommentController.GetCommentWebServer(_ctx.Workbook), Comment.CommentID, a.Attachment.AttachmentID).Result;
			if (data != null)
			{
				// Putting the attachment ID before the name keeps different attachments with the
				// same name apart in the temp folder.
				var filename = GetUniqueFileName(Path.GetTempPath(), a.Attachment.AttachmentID.ToString() + "_" + Path.GetFileName(a.Name));
				File.WriteAllBytes(filename, data);
				ProcessExtensions.TryOpenFileWithDefaultHandler(filename);
			}
		}
		private void OnDeleteAttachment()
		{
			// The server delete is awaited first, so if it throws, the attachment stays in the
			// local list.
			_ctx.Repository.DeleteCubeCommentAttachmentAsync(TalmeVio.Controller.CubeCommentController.GetCommentWebServer(_ctx.Workbook), Comment.CommentID, SelectedAttachment.Attachment.AttachmentID).Wait();
			Attachments.Remove(SelectedAttachment);
		}

		public string EditedBy
		{
			get { return Comment.CreatedBy; }
		}

		public Image CreatedByImage
		{
			get; set;
		}
		public string CommentSlice
		{
			get { return Comment.MemberList; }
		}

		public string When
		{
			get { return CommentSerialiser.GetWhenDescription(Comment.Created); }
		}


		private bool _highlighted;
		public bool Highlighted
		{
			get { return _highlighted; }
			set
			{
				if (_highlighted != value)
				{
					_highlighted = value;
					OnPropertyChanged("Highlighted");
				}
			}
		}



		public string ReplyDescription
		{
			get
			{
				// Exactly one reply uses the singular resource string. Any other count, including
				// zero, is formatted into the plural string.
				if (Comments.Count == 1)
					return this.GetString("commentsOneReply");
				else
					return String.Format(this.GetString("commentsReplyCount"), Comments.Count);
			}
		}

		private bool _commentsExpanded = false;
		public bool CommentsExpanded
		{
			get { return _commentsExpanded; }
			set
			{
				if (_commentsExpanded != value)
				{
					_commentsExpanded = value;
					OnPropertyChanged("CommentsExpanded");
				}
			}
		}
		/// <summary>
		/// Computed from the current count on each read.
		/// </summary>
		public bool HasAttachments
		{
			get { return Attachments.Count > 0; }
		}

		public ObservableCollectionEx<CubeCommentAttachmentViewModel> Attachments
		{
			get;
			private set;
		}

		public bool HasComments
		{
			get { return Comments.Count > 0; }
		}

		public ObservableCollectionEx<CubeCommentViewModel> Comments
		{
			get; private set;
		}

		public ICommand ShowAttachment
		{
			get; private set;
		}

		public CubeCommentAttachmentViewModel SelectedAttachment { get; set; }

		public ICommand DeleteAttachment
		{
			get; private set;
		}
		public ICommand SaveAttachment
		{
			get; private set;
		}


		public override string HelpUrl
		{
			get { return "https://help.example/comment-on-cubes-a64c3c78-ee34-4145-a5ae-d21761c2fc89"; }
		}
	}

}
