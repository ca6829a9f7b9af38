/*
 * Keeps one view model per comment frame, keyed by the frame's Guid, and answers two client
 * requests through the handler table. Setting up a frame creates its view model on first use,
 * reloads its comments from the repository and returns the frame's report, connection and
 * source-range geometry as JSON. The row request turns an absolute row into an offset within the
 * frame's source range and returns the comment members for that row as JSON. Every handler reads
 * the frame id from the query key "frameid", which must parse as a Guid.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

using TalmeVio.Controller;
using TalmeVio.ViewModel;
using TalmeVio.ViewModel.Interfaces;
using TalmeVio.ViewModel.VueControllers;
using TalmeVio.Web.Repository;

namespace TalmeVio.Web.Site.ViewModel
{
    public class CommentFrameVueController : TalmeVio.ViewModel.VueControllers.CommentFrameVueController
    {
        public CommentFrameVueController(ApplicationContext ctx, IVueController ctrl)
            : base(ctx, ctrl)
        {
            this.Frames = new Dictionary<Guid, TalmeVio.ViewModel.CommentFrameViewModel>();
            // Each route receives the request's parms dictionary as its query.
            this.Handlers.Add("/setupcommentframe", args => this.SetUpCommentFrame(args.parms));
            this.Handlers.Add("/getcommentmembersfromrange", args => this.GetCommentMembersFromRange(args.parms));
        }

        public Dictionary<Guid, CommentFrameViewModel> Frames { get; private set; }

        public override CommentFrameViewModel GetViewModel(Dictionary<string, string> query)
        {
            var frameid = new Guid(query["frameid"]);

            // Returns null rather than throwing for a frame that has not been set up, so
            // RefreshViewModel does nothing until SetUpCommentFrame has run.
            return this.Frames.ContainsKey(frameid) ? this.Frames[frameid] : null;
        }

        public void RefreshViewModel(Dictionary<string, string> query)
        {
            var vm = this.GetViewModel(query);
            if (vm != null)
            {
                var frame = this.GetCommentFrame(query);
                if (frame != null)
                {
                    var repository = new Web.Repository.Repository();
                    // The list is cleared before it is refilled so that repeated refreshes replace
                    // the comments instead of appending duplicates.
                    vm.CubeComments.Comments.Clear();
                    CubeCommentsVueController.GetComments(
                        this.dhl,
                        repository,
                        -1,
                        frame.RetrievedComments,
                        vm.CubeComments.Comments);
                }
            }
        }

        private Web.Mvc.Model.CommentFrame GetCommentFrame(Dictionary<string, string> query)
        {
            var workbook = this._ctrl.GetWorkbook(query);
            var frameid = new Guid(query["frameid"]);
            // The frame is looked up on the active worksheet only.
            return (Web.Mvc.Model.CommentFrame)workbook.ActiveWorksheet.CommentFrames[frameid];
        }

        private string SetUpCommentFrame(Dictionary<string, string> query)
        {
            var frame = this.GetCommentFrame(query);
            // An existing view model is reused, but the refresh below still runs on every call so
            // its comments follow the frame's current retrieved comments.
            if (!this.Frames.ContainsKey(frame.Guid))
            {
                var vm = new TalmeVio.ViewModel.CommentFrameViewModel(this.dhl);
                vm.SetCommentFrame(frame);
                this.Frames.Add(frame.Guid, vm);
            }

            this.RefreshViewModel(query);

            return JsonConvert.SerializeObject(new
            {
                report = frame.ReportGuid,
                connectionId = frame.ConnectionID,
                frameGuid = frame.Guid,
                sourceRange = frame.SourceRange == null ? null : new
                {
                    Address = frame.SourceRange.AddressForFormula,
                    Area = new
                    {
                        x = frame.SourceRange.Area.X,
                        y = frame.SourceRange.Area.Y,
                        height = frame.SourceRange.Area.Height,
                        width = frame.SourceRange.Area.Width
                    }
                }
            });
        }

        private string GetCommentMembersFromRange(Dictionary<string, string> query)
        {
            // y is an absolute row, and int.Parse throws if it is missing or not numeric.
            var y = int.Parse(query["y"]);
            var frame = this.GetCommentFrame(query);
            var retrievedComments = new CubeCommentController(this.dhl.DataEngine, this._ctrl.GetWorkbook(query));
            List<string> connectionReportsToRetrieve;
            // The row is made relative to the source range: y = 12 with a source range starting at
            // row 10 asks for row offset 2.
            var cubeComments = retrievedComments.GetCommentMembersFromRow(frame, y - frame.SourceRange.Row, out connectionReportsToRetrieve);
            return JsonConvert.SerializeObject(cubeComments);
        }
    }
}
