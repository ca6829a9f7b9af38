/*
 * Serves a comment frame's front end through three message routes: it returns the frame's display
 * settings as JSON, runs the view model's detail command on a comment found from incoming JSON,
 * and adds comments from a cell the user picks. A nested comments controller looks up comments. To
 * add comments, the picked cell must lie in the frame's source area or, without one, in the grid's
 * data area. Members are gathered from that cell, then a comments dialog is queued on the
 * dispatcher.
 */
using System.Linq;
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using TalmeVio.Collections;
using TalmeVio.Controller;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.Resources;

namespace TalmeVio.ViewModel.VueControllers
{
	public class CommentFrameVueController : VueController
	{
		private CommentFrameViewModel _vm;
		private CubeCommentsVueController _commentController;

		public CommentFrameVueController(ApplicationContext ctx, IVueController ctrl) : base(ctx, ctrl)
		{
			Handlers.Add("/getcommentframesettings", args =>
			{
				return GetCommentFrameSettings(args.parms);
			});

			Handlers.Add("/showdetail", args =>
			{
				return ShowDetail(args.parms, args.incomingJson);
			});

			Handlers.Add("/addnewcomment", args =>
			{
				return AddNewComment(args.parms);
			});
		}

		/// <summary>
		/// The comments controller is created only here. The two-argument constructor leaves it
		/// null, so /showdetail relies on this constructor having been used.
		/// </summary>
		public CommentFrameVueController(ApplicationContext ctx, IVueController ctrl, CommentFrameViewModel vm) : this(ctx, ctrl)
		{
			_vm = vm;
			_commentController = new CubeCommentsVueController(dhl, vm.CubeComments, _ctrl, null, null);
			Controllers.Add(_commentController);
		}

		/// <summary>
		/// Ignores the query and returns the stored view model. It is virtual, so subclasses may
		/// override it.
		/// </summary>
		public virtual CommentFrameViewModel GetViewModel(Dictionary<string, string> query)
		{
			return _vm;
		}

		private string GetCommentFrameSettings(Dictionary<string, string> query)
		{
			CommentFrameViewModel vm = GetViewModel(query);
			var res = new
			{
				AutoExpandReplies = vm.AutoExpandReplies,
				HideUserName = vm.HideUserName,
				HideTime = vm.HideTime,
				HideCommentSlice = vm.HideCommentSlice,
				ShowDetails = vm.ShowDetails,
				DetailsCaption = vm.DetailsCaption,
				AllowAddComment = vm.AllowAddComment
			};
			return JsonConvert.SerializeObject(res);
		}

		private string ShowDetail(Dictionary<string, string> query, string json)
		{
			var vm = GetViewModel(query);
			var comment = _commentController.FindComment(vm.CubeComments, json);

			vm.ShowDetail.Execute(comment);

			return JsonConvert.SerializeObject("ok");
		}

		private string AddNewComment(Dictionary<string, string> query)
		{
			var vm = GetViewModel(query);
			var newCtrl = new CubeCommentController(dhl.DataEngine, vm.Workbook);

			CubeCommentMemberCollection mems = new CubeCommentMemberCollection();
			var grid = vm.Grid;

			if (vm.CommentFrame.SourceRange != null)
			{
				Range range;

				// add comments from the source section of a frontend component
				bool result = ShowRangePicker(r => vm.CommentFrame.SourceRange.Area.Contains(r.Location), out range, "commentFrameAddFromSourceArea");

				if(result)
				{
					int srcRow = vm.CommentFrame.SourceRange.Row;
					// The picked row's offset from the source range's row selects which row's
					// members are read. For example, source row 4 and picked row 7 give offset 3.
					int tgtRow = range.Row;

					mems = newCtrl.GetCommentMembersFromRow(vm.CommentFrame, tgtRow - srcRow, out List<string> comments);
				}
			}
			else if(grid != null)
			{
				Range range;
				// add comments from the native grid
				if(ShowRangePicker(r => grid.GetDataArea().Contains(r.Location), out range, "commentFrameAddFromGridArea"))
				{
					mems = newCtrl.GetCellMembers(grid, range);
				}
			}

			if (mems.Count > 0)
			{
				bool blnChanged = false;
				// The dialog is queued on the current dispatcher instead of being shown inline, so
				// this handler returns "ok" before the dialog closes. Comments refresh only if the
				// dialog reports a change.
				System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() =>
				{
					FormExtensions.ShowDialog<IVueCubeComments>(f => f.SetContext(vm.Connection, mems, true, false),
								f => blnChanged = f.CommentsChanged);

					if (blnChanged)
					{
						vm.RefreshComments();
					}
				});
			}

			return JsonConvert.SerializeObject("ok");
		}

		/// <summary>
		/// Returns true only when the picker dialog is confirmed and validate accepts the
		/// selection. A rejected selection shows the text resource named by invalidMessage. On
		/// false, range still holds any selection made, or null.
		/// </summary>
		protected virtual bool ShowRangePicker(Func<Range, bool> validate, out Range range, string invalidMessage)
		{
			Range result = null;
			if (
				FormExtensions.ShowDialog<IRangePicker>(
					f =>
					{
						f.SingleSelect = true;
					},
					f =>
					{
						result = f.Selection;
					}).GetValueOrDefault())
			{
				if (validate(result))
				{
					range = result;
					return true;
				}
				else
				{
					// let the user know that he/she did wrong
					FormExtensions.MessageBox(TextResources.GetString(invalidMessage));
				}
			}

			range = result;
			return false;

		}
	}
}
