/*
 * Gathers cube member coordinates from grids, comment frames and filters, turns them into lookup
 * keys, and fetches matching comments by raising the static GetCommentsEvent, whose subscribers
 * fill the event arguments; the controller itself holds no comments. A key lists member unique
 * names ordered by hierarchy name and joined with "^", prefixed by the workbook's
 * CommentsKeyToUse; inexact comment-frame lookups use an escaped LIKE pattern instead. After
 * retrieval FixupGridComments resolves member captions and flags comments whose members no longer
 * resolve. The CancellationToken property is checked between steps, passed into every event
 * argument, and cancellation surfaces as QueryCancelledException. The rest converts comment HTML
 * into plain text with character-format spans, mail tags, inline HTML and RTF through
 * GemBox.Document, and includes an XmlReader-based parser for a small HTML subset.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.MultidimensionalQuery;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using TalmeVio.Xml.Serialization;
using GemBox.Document;
using System.IO;
using System.Threading;
using System.Runtime.CompilerServices;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Instances are bound to one data engine and one workbook; the comment store is reached only
    /// through the static events, so every instance shares the same subscribers.
    /// </summary>
    public class CubeCommentController
    {
        /// <summary>
        /// Source of all metadata lookups (GetMemberProp, GetHierProp) and of a report's filter
        /// members; these calls can throw for unknown members, and only some call sites catch that.
        /// </summary>
        private readonly DataEngine _de;
        /// <summary>
        /// Provides grids, connections, worksheets and the CommentsKeyToUse prefix that starts
        /// every key built here.
        /// </summary>
        private readonly Workbook _book;

        public CubeCommentController(DataEngine de, Workbook book)
        {
            _de = de;
            _book = book;
        }

        /// <summary>
        /// Static, so a subscriber attached once serves every controller instance; when nothing is
        /// attached, the retrieval methods return empty collections or null instead of querying.
        /// </summary>
        public static event EventHandler<GetCommentEventArgs> GetCommentsEvent;
        public static event EventHandler<GetCommentServerEventArgs> GetCommentServerEvent;

        /// <summary>
        /// Defaults to CancellationToken.None, which can never be cancelled; set it before a
        /// retrieval so ThrowIfCancelled and the event handlers can stop long key generation.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// Maps one worksheet cell to its cube coordinates by converting the absolute cell position
        /// to a zero-based position inside the grid's data area and asking GridController for the
        /// tuple there. Each hierarchy/member pair is added with a flag saying whether it is that
        /// hierarchy's default member.
        /// </summary>
        public CubeCommentMemberCollection GetCellMembers(Grid grid, Range cell)
        {
            CubeCommentMemberCollection result = new CubeCommentMemberCollection();
            Point origin = grid.GetDataOrigin();

            GridController gridController = new GridController(_de, _book, grid);
            // Example: data origin at column 3, row 5 and cell at column 7, row 9 gives data
            // position (4, 4).
            int column = cell.Column - origin.X;
            int row = cell.Row - origin.Y;

            Axes[] axes;
            string[] dims;
            string[] mems;
            gridController.GetTupleCoordinates(column, row, out axes, out dims, out mems, false);

            for (int i = 0; i < dims.Length; i++)
            {
                // The length check skips hierarchies without a matching member, and hierarchies
                // listed in CommentsIgnoreHierarchies are left out, compared without regard to
                // case.
                if (mems.Length > i && !grid.CommentsIgnoreHierarchies.Contains(dims[i], StringComparer.InvariantCultureIgnoreCase))
                {
                    CheckAndAddMember(grid.Report.Connection, result, dims[i], mems[i]);
                }
            }

            return result;
        }

        /// <summary>
        /// Default members are dropped from the key unless showDescendants is set; the
        /// non-short-circuit "|" gives the same result as "||" here. Ordering and joining are done
        /// by the tuple overload.
        /// </summary>
        public static string GetCommentKey(CubeCommentMemberCollection gridmems, bool showDescendants = false)
        {
            return GetCommentKey(gridmems.Where(m => !m.IsDefaultMember | showDescendants).Select(m => new Tuple<string, string>(m.Hierarchy, m.Member)));
        }

        /// <summary>
        /// Only a grid can be a comment source; a frame whose ReportGuid matches no grid yields
        /// null.
        /// </summary>
        public IGuidObject GetCommentSource(CommentFrame commentFrame)
        {
            Grid grid = _book.FindGrid(commentFrame.ReportGuid);
            if (grid != null)
            {
                return grid;
            }

            return null;
        }

        /// <summary>
        /// Both outputs are deferred LINQ queries, so they read the workbook's worksheets when the
        /// caller enumerates them, not when this method returns.
        /// </summary>
        public void GetObjectsToRefreshForConnection(Connection conn, out IEnumerable<CommentFrame> commentFrames, out IEnumerable<Grid> grids)
        {
            var allCFs = _book.Worksheets.SelectMany(ws => ws.CommentFrames, (ws, frame) => frame);
            var commentframesUsingConnection = allCFs.Where(frame => frame.ConnectionID == conn.Id);
            var commentframeBasedOnGrids = allCFs
                .Select(frame => new { commentFrame = frame, commentRep = GetCommentSource(frame) })
                .Select(a => new { a.commentFrame, dso = a.commentRep as IDataSourcedObject })
                .Where(a => a.dso != null && a.dso.DataSourceType == DataSourceTypes.Cube && a.dso.Report.Connection.Id == conn.Id)
                .Select(a => a.commentFrame);
            // A frame that names this connection directly and also takes its source from a cube
            // grid on the same connection matches both queries; Concat keeps both entries.
            commentFrames = commentframesUsingConnection.Concat(commentframeBasedOnGrids);

            // Only grids on this connection that currently show comments need refreshing.
            grids = _book.Worksheets.SelectMany(ws => ws.Grids, (ws, grid) => new { ws, grid })
                .Where(a => a.grid.Report.Connection.Id == conn.Id && a.grid.ShowComments)
                .Select(a => a.grid);
        }

        /// <summary>
        /// Runs the action only when the frame exists and its ReportGuid resolves to a grid;
        /// otherwise nothing happens and no error is raised.
        /// </summary>
        public void ForCommentFrameSource(CommentFrame commentFrame, Action<Grid> gridAction)
        {
            if (commentFrame != null)
            {
                Grid grid = _book.FindGrid(commentFrame.ReportGuid);
                if (grid != null)
                {
                    gridAction(grid);
                }
            }
        }

        /// <summary>
        /// Selects a cell in the source grid that corresponds to the given members, for navigating
        /// from a comment back to its data.
        /// </summary>
        public void ShowCommentFrameSource(CommentFrame commentFrame, CubeCommentMemberCollection members, Action<Range> selectAction)
        {
            ForCommentFrameSource(commentFrame, g =>
            {
                g.GetSlicesByMember(_de, members.Select(m => m.Member).ToList(), out List<int> colSlices, out List<int> rowSlices, out bool inTitle, out bool inFilter);

                // Falls back to the first data row or column when the members are not found in the
                // filter or title; slice positions are offsets from the grid's data origin.
                int rownum = inFilter ? rowSlices.First() : 0;
                int colnum = inTitle ? colSlices.First() : 0;

                Point origin = g.GetDataOrigin();
                selectAction(g.Location.Worksheet.Cells[origin.Y + rownum, origin.X + colnum]);
            });
        }

        /// <summary>
        /// Reads one row of the frame's SourceRange, where each non-empty cell holds a member
        /// unique name, and turns it into a member collection. Members that fail metadata lookup
        /// are dropped, and defaultMems receives those that are their hierarchy's default.
        /// </summary>
        public CubeCommentMemberCollection GetCommentMembersFromRow(CommentFrame commentFrame, int rowNumber, out List<string> defaultMems)
        {
            Connection conn = _book.Connections[commentFrame.ConnectionID];
            List<string> memUnsForRow = new();
            for (int i = 0; i < commentFrame.SourceRange.ColumnCount; i++)
            {
                // Blank and null cells are skipped, so a row with fewer filled cells still
                // produces a valid, shorter member list.
                string memUn = commentFrame.SourceRange[rowNumber, i].Value?.ToString();
                if (!string.IsNullOrEmpty(memUn))
                {
                    memUnsForRow.Add(memUn);
                }
            }

            List<Tuple<string, string>> allMems = new();
            defaultMems = new List<string>();
            foreach (string un in memUnsForRow)
            {
                // With includeDesc false, default members go into defaultMems but are left out of
                // allMems.
                CheckAndAddMember(conn, un, allMems, false, defaultMems);
            }

            CubeCommentMemberCollection gridMembers = new();
            foreach (Tuple<string, string> pair in allMems)
            {
                gridMembers.Add(new CubeCommentMember(pair.Item1, pair.Item2, defaultMems.Contains(pair.Item2)));
            }

            return gridMembers;
        }

        /// <summary>
        /// Collects comments for a comment frame. With a SourceRange, every row becomes its own key
        /// and lookup and results are merged by CommentID; without one, the whole source grid is
        /// queried. conn returns the connection used, which stays null when the frame has no source
        /// range and no grid is found.
        /// </summary>
        public IEnumerable<CubeComment> GetCommentFrameComments(CommentFrame commentFrame, out Connection conn)
        {
            IEnumerable<CubeComment> result = new List<CubeComment>();
            Connection newconn = null;

            //use the sourceRange to determine members
            if (commentFrame.SourceRange != null)
            {
                newconn = _book.Connections[commentFrame.ConnectionID];
                List<CubeComment> results = new();

                // One event round trip per row; rows with no resolvable members are skipped
                // entirely.
                for (int i = 0; i < commentFrame.SourceRange.RowCount; i++)
                {
                    List<string> allMemUns = new();

                    List<string> defaultMems;
                    CubeCommentMemberCollection gridMembers = GetCommentMembersFromRow(commentFrame, i, out defaultMems);

                    if (gridMembers.Count > 0)
                    {
                        string key = "";
                        if (commentFrame.ExactMatch)
                        {
                            // Exact key example: members a1 (hierarchy [A]) and b1 ([B]) with
                            // prefix "K" give "K^a1^b1".
                            key = (_book.CommentsKeyToUse ?? "") + GetCommentKey(gridMembers);
                        }
                        else
                        {
                            // LIKE pattern: each member is escaped and preceded by "%^", so
                            // members in hierarchy order may have any other members between them.
                            // Example: a1 and b1 give "%^a1%^b1%", and prefix "K_" turns it into
                            // "K[_]%^a1%^b1%".
                            key = $"%^{string.Join("%^", gridMembers.OrderBy(a => a.Hierarchy).Select(a => EscapeForLike(a.Member)))}%";
                            if (!string.IsNullOrEmpty(_book.CommentsKeyToUse))
                            {
                                key = $"{EscapeForLike(_book.CommentsKeyToUse)}{key}";
                            }
                        }
                        if (!allMemUns.Contains(key)) allMemUns.Add(key);

                        // allMemUns is rebuilt per row, so it always holds just this row's single
                        // key; the exactMatch flag tells the handler whether to compare keys
                        // directly or as a pattern.
                        foreach (var comment in OnGetCubeCommentsByKey(allMemUns, false, newconn, commentFrame.ExactMatch))
                        {
                            //normally i would evaluate this within the comment database, but if we want to use keys with like statements, need to do additional filtering here
                            bool found = true;
                            if (!commentFrame.ExactMatch)
                            {
                                // A pattern match ignores default members, so for inexact matches
                                // every default member of the row must also appear among the
                                // comment's members; with no default members every match passes.
                                found = defaultMems.Count == defaultMems.Count(m => comment.Members.Exists((cm) => { return cm.Member == m; }));
                            }

                            // Rows can return the same comment, so duplicates are dropped by
                            // CommentID while keeping first-seen order.
                            if (found && !results.Exists(co => co.CommentID == comment.CommentID))
                            {
                                results.Add(comment);
                            }
                        }
                    }
                }

                result = results.AsEnumerable();
            }
            else
            {
                // No source range: comments come from the whole source grid without merging, and
                // the grid's connection is reported back.
                ForCommentFrameSource(commentFrame, g =>
                {
                    newconn = g.Report.Connection;
                    result = GetGridComments(g, null, false, true);
                });
            }

            //filter
            conn = newconn;
            // Keeps only comments created after now minus HourLimit hours; for example HourLimit
            // 24 at 15:00 keeps comments created after 15:00 the previous day. The filter stays
            // deferred.
            if (commentFrame.LimitByHours && commentFrame.HourLimit != null)
            {
                DateTime date = DateTime.Now.AddHours(commentFrame.HourLimit.Value*-1);
                result = result.Where(com => com.Created > date);
            }

            return result;
        }

        /// <summary>
        /// Replaces the comment's tags with the distinct addresses found in "mail" or "mailto"
        /// links; links with any other scheme add nothing.
        /// </summary>
        public static void UpdateTags(CubeComment comment, List<Uri> hyperlinks)
        {
            comment.Tags = new List<string>();
            comment.Tags.Clear();
            foreach (var uri in hyperlinks)
            {
                string tagString = null;
                // For a "mail" URI the address is taken from the path part that Uri parsed.
                if (uri.Scheme == "mail")
                {
                    tagString = uri.AbsolutePath;
                }
                else if (uri.Scheme == "mailto")
                {
                    // For "mailto" the raw text after the prefix is used, so "mailto:name" gives
                    // "name"; a string containing "mailto:" more than once gives more than two
                    // parts and is skipped.
                    var parts = uri.OriginalString.Split("mailto:", StringSplitOptions.None);
                    if (parts.Length == 2)
                    {
                        tagString = parts[1];
                    }
                }

                if (!string.IsNullOrEmpty(tagString))
                {
                    if (!comment.Tags.Contains(tagString))
                    {
                        comment.Tags.Add(tagString);
                    }
                }
            }
        }

        /// <summary>
        /// Escapes LIKE wildcards by wrapping each in brackets, e.g. "a_b%" becomes "a[_]b[%]". "["
        /// is handled first; done later, it would also escape the brackets added around "_" and
        /// "%".
        /// </summary>
        public static string EscapeForLike(string s)
        {
            string[] characters = { "[", "_", "%" };
            foreach (string c in characters)
            {
#pragma warning disable CA1307 // Specify StringComparison for clarity
                s = s.Replace(c, "[" + c + "]");
#pragma warning restore CA1307 // Specify StringComparison for clarity
            }
            return s;
        }

        /// <summary>
        /// Variant whose two virtual lookups always return empty collections, so comments requested
        /// through them never reach the event.
        /// </summary>
        private class NativeCommentController : CubeCommentController
        {
            public NativeCommentController(DataEngine de, Workbook book) : base(de, book)
            {

            }

            public override CubeCommentCollection GetCubeComments(CubeCommentMemberCollection members, Connection conn, bool mergeComments, bool showDescedants = false)
            {
                return new CubeCommentCollection();
            }

            public override CubeCommentCollection GetGridComments(Grid grid, Range cell, bool mergeComments, bool blnWholeGrid)
            {
                return new CubeCommentCollection();
            }
        }

        /// <summary>
        /// Table of HTML font size to point.
        /// </summary>
        private static readonly float[] fontSizeToPt = new float[] { 0, 7, 10, 12, 14, 18, 24, 30 };

        /// <summary>
        /// Maps an HTML font size to points using fontSizeToPt, whose slots 1 to 7 hold 7, 10, 12,
        /// 14, 18, 24 and 30 pt and slot 0 is a placeholder. Out-of-range sizes are clamped, so 0
        /// gives 7 pt and 9 gives 30 pt.
        /// </summary>
        private static float GetFontPtFromSize(int sz)
        {
            // Clamping lets callers step a size up or down by one without checking bounds.
            if (sz < 1) sz = 1;
            if (sz > fontSizeToPt.Length - 1) sz = fontSizeToPt.Length - 1;
            return fontSizeToPt[sz];
        }

        /// <summary>
        /// Returns the first slot whose point value is at least pt, rounding up to the next HTML
        /// size: 11 pt gives 3 (12 pt), 40 pt gives 7. A size of 0 or less returns slot 0, which
        /// GetFontPtFromSize then clamps to 1.
        /// </summary>
        private static int GetFontSizeFromPt(float pt)
        {
            for (int i = 0; i < fontSizeToPt.Length; i++)
            {
                if (fontSizeToPt[i] >= pt) return i;
            }
            return fontSizeToPt.Length - 1;
        }

        /// <summary>
        /// Legacy lookup by member collection instead of precomputed keys; returns whatever
        /// collection the handler sets in args.Comments, or null when nobody subscribes.
        /// </summary>
        private CubeCommentCollection OnGetComments(string commentKey, CubeCommentMemberCollection gridMembers,
            bool showDescendants, bool mergeComments, Workbook book)
        {
            EventHandler<GetCommentEventArgs> evnt = GetCommentsEvent;

            if (evnt != null)
            {
                var args = new GetCommentEventArgs(commentKey, gridMembers, showDescendants, mergeComments, book, CancellationToken);
                RaiseGetComments(evnt, args);
                return args.Comments;
            }
            return null;
        }

        /// <summary>
        /// Invokes a comment handler after a cancellation check, so a cancelled request never
        /// reaches the store.
        /// </summary>
        private void RaiseGetComments(EventHandler<GetCommentEventArgs> handler, GetCommentEventArgs args)
        {
            ThrowIfCancelled(nameof(RaiseGetComments));

            // An exception is converted only when the token is cancelled and FindException locates
            // an OperationCanceledException but no QueryCancelledException, so cancellations
            // become one exception type without wrapping twice; all other exceptions pass through
            // unchanged.
            try
            {
                handler(this, args);
            }
            catch (Exception ex) when (CancellationToken.IsCancellationRequested && ex.FindException<QueryCancelledException>() == null && ex.FindException<OperationCanceledException>() != null)
            {
                throw new QueryCancelledException("Comment retrieval cancelled by user.", ex);
            }
        }

        /// <summary>
        /// CallerMemberName fills caller with the calling method's name for the exception message.
        /// </summary>
        private void ThrowIfCancelled([CallerMemberName] string? caller = null)
        {
            if (CancellationToken.IsCancellationRequested)
            {
                throw new QueryCancelledException($"Comment retrieval cancelled by user in {caller}.");
            }
        }

        /// <summary>
        /// Builds one exact key from a member collection and asks for comments on it; without a
        /// subscriber it returns an empty collection.
        /// </summary>
        public virtual CubeCommentCollection GetCubeComments(CubeCommentMemberCollection members, Connection conn,
            bool mergeComments, bool showDescedants = false)
        {
            if (GetCommentsEvent != null)
            {
                List<string> defaultMembers = new List<string>();
                Dictionary<string, string> allMems = new Dictionary<string, string>();
                foreach (CubeCommentMember member in members)
                {
                    // Default members take part only when showDescedants is set, and are then also
                    // listed in defaultMembers for the handler.
                    if (!member.IsDefaultMember | showDescedants)
                    {
                        // Keyed by hierarchy, so a later member of the same hierarchy replaces an
                        // earlier one and the key holds at most one member per hierarchy.
                        allMems[member.Hierarchy] = member.Member;

                        if (member.IsDefaultMember)
                        {
                            defaultMembers.Add(member.Member);
                        }
                    }
                }

                // String concatenation treats a null CommentsKeyToUse as empty.
                string key = _book.CommentsKeyToUse + GetCommentKey(allMems);
                // The results are fixed up inside this call and again on the next line, so
                // captions are resolved twice.
                CubeCommentCollection results = OnGetCubeCommentsByKey(new List<string> { key }, mergeComments, conn, true, showDescedants, defaultMembers);
                FixupGridComments(conn, results);
                return results;
            }

            return new();
        }

        /// <summary>
        /// Produces every exact key a whole grid could hold, one for each combination of filter
        /// selection, column tuple and row tuple, and fetches all of them in one event call instead
        /// of reading cell data.
        /// </summary>
        public CubeCommentCollection GetGridCommentsByKey(Grid grid, bool mergeComments, bool includeChildren)
        {
            List<string> defaultMems = new List<string>();

            var filterMems = GetFilterMembers(grid);
            var filteredCombined = new List<List<Tuple<string, string>>>();

            // Each combination takes one member from each multi-select filter hierarchy; a grid
            // without filters gets a single empty combination just below, so the cross join still
            // yields keys.
            foreach (var mems in GenerateCombinations(filterMems))
            {
                List<Tuple<string, string>> allMems = new List<Tuple<string, string>>();
                foreach (string un in mems)
                {
                    CheckAndAddMember(grid.Report.Connection, un, allMems, includeChildren, defaultMems);
                }
                filteredCombined.Add(allMems);
            }
            // Without this entry the inner loop would not run and no keys would be produced.
            if (filteredCombined.Count == 0)
            {
                filteredCombined.Add(new List<Tuple<string, string>>());
            }

            // allColMems[i] lists column i's member for every hierarchy on columns, in
            // MembersOnColumns order; allRowMems does the same for rows.
            List<List<Tuple<string, string>>> allColMems = new List<List<Tuple<string, string>>>(grid.DataWidth);
            List<List<Tuple<string, string>>> allRowMems = new List<List<Tuple<string, string>>>(grid.DataHeight);

            for (int i = 0; i < grid.DataWidth; i++)
            {
                ThrowIfCancelled();
                List<Tuple<string, string>> colMems = new List<Tuple<string, string>>();
                foreach (MemberInfoList memlist in grid.MembersOnColumns)
                {
                    // A null placeholder keeps each list position aligned with its hierarchy when
                    // a member is skipped (default, non-cube or invalid), because dimOrder
                    // addresses entries by position.
                    if (!CheckAndAddMember(grid, memlist[i], colMems, includeChildren, defaultMems))
                    {
                        colMems.Add(System.Tuple.Create((string)null, (string)null));
                    }
                }
                allColMems.Add(colMems);
            }

            for (int i = 0; i < grid.DataHeight; i++)
            {
                ThrowIfCancelled();
                List<Tuple<string, string>> rowMems = new List<Tuple<string, string>>();
                foreach (MemberInfoList memlist in grid.MembersOnRows)
                {
                    if (!CheckAndAddMember(grid, memlist[i], rowMems, includeChildren, defaultMems))
                    {
                        rowMems.Add(System.Tuple.Create((string)null, (string)null));
                    }
                }
                allRowMems.Add(rowMems);
            }

            // Tags each hierarchy with its group (0 filter, 1 columns, 2 rows) and position.
            // Filter hierarchy names come from the first combination, and other combinations are
            // indexed at the same positions.
            var colTitles = filteredCombined[0]
                .Select((pair, i) => (pair.Item1, 0, i));
            var columnTitles = grid.MembersOnColumns
                .Select((dim, idx) => (dim.UniqueName, idx))
                .Select((pair) => (pair.UniqueName, 1, pair.idx));
            var rowTitles = grid.MembersOnRows
                .Select((dim, idx) => (dim.UniqueName, idx))
                .Select((pair) => (pair.UniqueName, 2, pair.idx));
            // Sorting by hierarchy name gives an index path that visits members in the same order
            // as the other GetCommentKey overloads, so keys built here match keys stored from
            // them. Example: hierarchies [A] on rows and [B] on columns give the path {2,0} then
            // {1,0}.
            var dimOrder = colTitles
                .Concat(columnTitles)
                .Concat(rowTitles)
                .OrderBy(x => x.Item1)
                .Select(x => new int[] { x.Item2, x.Item3 })
                .ToArray();

            // Capacity is only a hint; the set removes keys that repeat, e.g. when placeholders
            // make two tuples look the same.
            HashSet<string> keys = new HashSet<string>(filteredCombined.Count * allRowMems.Count * allColMems.Count);

            var allMemsParams = new List<Tuple<string, string>>[3];
            // innerarr[0] is read as a column member list and innerarr[1] as a row member list;
            // slot 0 of allMemsParams is refilled for each filter combination.
            foreach (var innerarr in new List<List<Tuple<string, string>>>[] { allColMems, allRowMems }.Crossjoin(true))
            {
                ThrowIfCancelled();
                allMemsParams[1] = innerarr[0];
                allMemsParams[2] = innerarr[1];
                foreach (var mems in filteredCombined)
                {
                    allMemsParams[0] = mems;
                    // Example: prefix "K", filter member f1 on [F], column member c1 on [C] and
                    // row member r1 on [R] give "K^c1^f1^r1".
                    string key = _book.CommentsKeyToUse + GetCommentKey(dimOrder, allMemsParams);
                    keys.Add(key);
                }
            }
            var keysList = new List<string>(keys);

            // includeChildren is forwarded so the handler can also match comments on descendants;
            // defaultMems collects defaults seen across filters, columns and rows.
            return OnGetCubeCommentsByKey(keysList, mergeComments, grid.Report.Connection, true, includeChildren, defaultMems);
        }

        /// <summary>
        /// Returns one member list per filter hierarchy, skipping hierarchies in
        /// CommentsIgnoreHierarchies; this check uses the default string comparison.
        /// </summary>
        private List<List<string>> GetFilterMembers(Grid grid)
        {
            return _de.GetFilterHierarchiesAndMembers(grid.Report, true)
                .Where(pair => !grid.CommentsIgnoreHierarchies.Contains(pair.Item1))
                .Select(pair => pair.Item2)
                .ToList();
        }

        /// <summary>
        /// Sends a batch of keys to the subscribed handler and fixes up whatever collection it
        /// leaves in args.Comments. exactMatch false means the keys are LIKE patterns.
        /// </summary>
        private CubeCommentCollection OnGetCubeCommentsByKey(List<string> keys,
            bool mergeComments, Connection conn, bool exactMatch, bool includeChildren = false, List<string> defaultMembers = null)
        {
            var args = new GetCommentEventArgs(keys, mergeComments, _book, exactMatch, includeChildren, CancellationToken);
            args.DefaultMembers = defaultMembers;
            EventHandler<GetCommentEventArgs> evnt = GetCommentsEvent;
            if (evnt != null)
            {
                RaiseGetComments(evnt, args);
            }

            // If no handler is attached, the collection comes from the event-args constructor as
            // it stands.
            var results = args.Comments;
            FixupGridComments(conn, results);
            return results;
        }

        /// <summary>
        /// Orders members by hierarchy name and joins them with "^" after a leading "^": {[B]: b1,
        /// [A]: a1} gives "^a1^b1", an empty dictionary gives "^".
        /// </summary>
        public static string GetCommentKey(Dictionary<string, string> allMems)
        {
            return $"^{string.Join("^", allMems.OrderBy(a => a.Key).Select(a => a.Value))}";
        }

        public static string GetCommentKey(IEnumerable<Tuple<string, string>> allMems)
        {
            return $"^{string.Join("^", allMems.OrderBy(a => a.Item1).Select(a => a.Item2))}";
        }

        /// <summary>
        /// Each index pair selects a tuple list and a position in it; null placeholders are
        /// skipped. Unlike the other overloads no separate leading "^" is added, so keys agree when
        /// at least one member is present, and no members gives "".
        /// </summary>
        public static string GetCommentKey(int[][] indexes, List<Tuple<string, string>>[] tuples)
        {
            StringBuilder sb = new StringBuilder(256);
            for (int i = 0; i < indexes.Length; i++)
            {
                int[] i2 = indexes[i];
                var pair = tuples[i2[0]][i2[1]];
                if (pair.Item2 != null)
                {
                    sb.Append($"^{pair.Item2}");
                }
            }
            var comment = sb.ToString();
            return comment;
        }

        /// <summary>
        /// Cartesian product of the series in order: [[a, b], [c, d]] gives [[a, c], [a, d], [b,
        /// c], [b, d]]. No series gives no combinations, and an empty series anywhere gives none
        /// either.
        /// </summary>
        private static List<List<T>> GenerateCombinations<T>(List<List<T>> collectionOfSeries)
        {
            if (collectionOfSeries.Count == 0)
            {
                return new List<List<T>>();
            }

            // Seeds one single-item combination per member of the first series.
            var combinations = collectionOfSeries
                            .Take(1)
                            .FirstOrDefault()
                            .Select(i => new T[] { i }.ToList())
                            .ToList();

            foreach (var series in collectionOfSeries.Skip(1))
            {
                // Joining on the constant key true pairs every existing combination with every
                // item of the next series, copying the list each time so combinations never share
                // storage.
                combinations = combinations
                    .Join(series, combination => true, i => true, (combination, i) =>
                        new List<T>(combination) { i }
                    ).ToList();
            }
            return combinations;
        }

        /// <summary>
        /// Resolves a member's hierarchy and that hierarchy's default member. Returns true only
        /// when the pair was added to allMems, which is always for non-default members and for
        /// defaults only when includeDesc is set.
        /// </summary>
        private bool CheckAndAddMember(Connection conn, string un, List<Tuple<string, string>> allMems, bool includeDesc,
            List<string> defaultMembers)
        {
            try
            {
                string hierarchyUn = _de.GetMemberProp(conn, un, "HIERARCHY_UNIQUE_NAME");

                string defaultMem = _de.GetHierProp(conn, hierarchyUn, "DEFAULT_MEMBER");
                // defaultMembers is filled whether or not the member is added, and stays free of
                // duplicates.
                if (defaultMem == un && !defaultMembers.Contains(un))
                {
                    defaultMembers.Add(un);
                }

                // The pair stores the resolved hierarchy unique name, so key ordering uses real
                // hierarchies even when callers only know the member.
                if (defaultMem != un | includeDesc)
                {
                    allMems.Add(new Tuple<string, string>(hierarchyUn, un));
                    return true;
                }
            }
            catch (MetadataException)
            {
                //invalid member - don't add
            }

            return false;
        }

        /// <summary>
        /// Calculated or other non-cube members are never added, and the false result makes callers
        /// insert a placeholder.
        /// </summary>
        private bool CheckAndAddMember(Grid grid, MemberInfo memberInfo, List<Tuple<string, string>> allMems,
            bool includeDesc, List<string> defaultMembers)
        {
            if (memberInfo.IsCubeMember)
            {
                return CheckAndAddMember(grid.Report.Connection, memberInfo.UniqueName, allMems, includeDesc, defaultMembers);
            }
            return false;
        }

        /// <summary>
        /// Whole-grid requests (no range, or a single cell) try the bulk key path first. If the
        /// comment service reports ActionNotSupportedException, they fall back to sending member
        /// collections through the legacy event. Smaller ranges always take the fallback path.
        /// </summary>
        public virtual CubeCommentCollection GetGridComments(Grid grid, Range cell, bool mergeComments, bool blnWholeGrid)
        {
            //Use the comments key and mems on rows and columns to avoid access all the data
            if (blnWholeGrid && (cell == null || cell.Count == 1))
            {
                try
                {
                    // Exceptions other than ActionNotSupportedException propagate to the caller.
                    return GetGridCommentsByKey(grid, mergeComments, grid.ShowChildrenComments);
                }
                catch (System.ServiceModel.ActionNotSupportedException)
                {
                }
                //else fallback to standard call
            }

            // Without a subscriber the fallback yields an empty collection.
            if (GetCommentsEvent != null)
            {
                CubeCommentMemberCollection gridMembers;
                if (blnWholeGrid && (cell == null || cell.Count == 1))
                {
                    gridMembers = GetAllGridMembers(grid);
                }
                else
                {
                    gridMembers = GetRangeGridMembers(grid, cell);
                }

                // Only the prefix is passed as key; the handler matches comments from the member
                // collection itself.
                CubeCommentCollection results = OnGetComments(_book.CommentsKeyToUse, gridMembers, grid.ShowChildrenComments, mergeComments, _book);
                FixupGridComments(grid.Report.Connection, results);
                return results;
            }

            return new();
        }

        /// <summary>
        /// Sets each member's caption through a MEMBER_CAPTION lookup. The first failing lookup
        /// marks the comment with InvalidMembers and skips its remaining members; captions already
        /// set stay.
        /// </summary>
        public void FixupGridComments(Connection conn, IEnumerable<CubeComment> result)
        {
            //resolve member descriptions
            foreach (CubeComment comment in result)
            {
                ThrowIfCancelled();
                // Covers both the current and the original members, so either list can be shown
                // with captions.
                foreach (CubeCommentMember member in comment.Members.Union(comment.OriginalMembers))
                {
                    try
                    {
                        member.Caption = _de.GetMemberProp(conn, member.Member, "MEMBER_CAPTION");
                    }
                    catch
                    {
                        comment.InvalidMembers = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Combines the members of all cells in the range; a member seen in several cells is kept
        /// once, using its first occurrence.
        /// </summary>
        private CubeCommentMemberCollection GetRangeGridMembers(Grid grid, Range range)
        {
            CubeCommentMemberCollection result = new CubeCommentMemberCollection();

            foreach (Range cell in range)
            {
                foreach (CubeCommentMember member in GetCellMembers(grid, cell))
                {
                    if (!result.ContainsMember(member.Member))
                    {
                        result.Add(member);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Filter members plus every member on columns and rows, each flagged as default or not;
        /// repeated members are not removed here.
        /// </summary>
        private CubeCommentMemberCollection GetAllGridMembers(Grid grid)
        {
            CubeCommentMemberCollection result = new CubeCommentMemberCollection();
            AddFilterMembers(grid, result);

            grid.MembersOnColumns.ForEach(memlist =>
            {
                memlist.ForEach(meminfo =>
                {
                    CheckAndAddMember(grid.Report.Connection, result, memlist.UniqueName, meminfo.UniqueName);
                });
            });

            grid.MembersOnRows.ForEach(memlist =>
            {
                memlist.ForEach(meminfo =>
                {
                    CheckAndAddMember(grid.Report.Connection, result, memlist.UniqueName, meminfo.UniqueName);
                });
            });
            return result;
        }

        /// <summary>
        /// Adds every filter member with its hierarchy as looked up from metadata; a failing lookup
        /// here is not caught.
        /// </summary>
        public void AddFilterMembers(Grid grid, CubeCommentMemberCollection result)
        {
            var combs = GetFilterMembers(grid);
            foreach (var mems in combs)
            {
                foreach (var un in mems)
                {
                    string dimun = _de.GetMemberProp(grid.Report.Connection, un, "HIERARCHY_UNIQUE_NAME");
                    CheckAndAddMember(grid.Report.Connection, result, dimun, un);
                }
            }
        }

        /// <summary>
        /// Adds one member, flagged when it equals its hierarchy's DEFAULT_MEMBER.
        /// </summary>
        private void CheckAndAddMember(Connection conn, CubeCommentMemberCollection result, string dim, string mem)
        {
            string defaultMem = _de.GetHierProp(conn, dim, "DEFAULT_MEMBER");
            result.Add(new CubeCommentMember(dim, mem, defaultMem == mem));
        }

        /// <summary>
        /// Builds one highlight slice per valid comment on the whole grid and also refreshes the
        /// grid's LastGridComments list with the comment texts.
        /// </summary>
        public List<GridSliceHighlight> GetGridCommentFormats(Grid grid)
        {
            List<GridSliceHighlight> slices = new List<GridSliceHighlight>();
            CubeCommentCollection comments = GetGridComments(grid, null, true, true);
            if (comments != null)
            {
                // Cleared only when a collection came back, so a null result keeps the previous
                // texts.
                grid.LastGridComments.Clear();

                // Newest comments first, so slices and texts follow creation order from latest to
                // earliest.
                foreach (CubeComment comm in comments.OrderByDescending(comm => comm.Created))
                {
                    if (!comm.InvalidMembers)
                    {
                        // Keeps only members whose hierarchy is on the grid's rows or columns;
                        // filter members can't place a highlight on cells.
                        var members = comm.Members.Where(mem => grid.MembersOnRows.Any(h => h.UniqueName == mem.Hierarchy) || grid.MembersOnColumns.Any(h => h.UniqueName == mem.Hierarchy));

                        // Empty name and default CellFormat objects; the slice carries its
                        // location through the hierarchy and member lists and its content through
                        // Comment.
                        var slice = new GridSliceHighlight("", members.Select(mem => mem.Hierarchy).ToList(), members.Select(mem => mem.Member).ToList(), new CellFormat(), new CellFormat());
                        slice.Comment = comm;
                        slices.Add(slice);

                        grid.LastGridComments.Add(comm.Text);
                    }

                }
            }
            return slices;
        }

        /// <summary>
        /// Lists every ancestor of every member as (member, ancestor, ancestor level), nearest
        /// parent first.
        /// </summary>
        public List<Tuple<string, string, int>> GetParentMembers(Connection conn, CubeCommentMemberCollection members)
        {
            List<Tuple<string, string, int>> result = new List<Tuple<string, string, int>>();

            foreach (CubeCommentMember member in members)
            {
                AddParent(result, conn, member.Member, member.Member);
            }

            return result;
        }

        /// <summary>
        /// Walks up one parent per recursive call until PARENT_UNIQUE_NAME is empty; rootmember
        /// stays fixed so every entry names the member the walk started from.
        /// </summary>
        private void AddParent(List<Tuple<string, string, int>> result, Connection conn, string member, string rootmember)
        {
            string parentmem = _de.GetMemberProp(conn, member, "PARENT_UNIQUE_NAME");
            if (!string.IsNullOrEmpty(parentmem))
            {
                string lvl = _de.GetMemberProp(conn, parentmem, "LEVEL_NUMBER");
                // Example: a member whose parent is at level 2 and grandparent at level 1 adds (m,
                // parent, 2) then (m, grandparent, 1). A null LEVEL_NUMBER converts to 0, and
                // non-numeric text throws.
                result.Add(new Tuple<string, string, int>(rootmember, parentmem, Convert.ToInt32(lvl)));
                AddParent(result, conn, parentmem, rootmember);
            }
        }

        /// <summary>
        /// Uses DefaultCubeCommentFormat, Calibri 11 pt, for text without its own formatting.
        /// </summary>
        public CubeComment ReadHtml(string html)
        {
            return ReadHtml(html, DefaultCubeCommentFormat);
        }

        /// <summary>
        /// Rewrites HTML through GemBox as inline-styled HTML with images embedded in the markup.
        /// Any failure while loading or saving returns the input unchanged.
        /// </summary>
        public static string PrepareMHTML(string html)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(html)))
                {
                    var doc = DocumentModel.Load(stream, LoadOptions.HtmlDefault);

                    HtmlSaveOptions hso = new HtmlSaveOptions();
                    hso.EmbedImages = true;
                    hso.HtmlType = HtmlType.HtmlInline;

                    using (var stream2 = new MemoryStream())
                    {
                        doc.Save(stream2, hso);
                        stream2.Flush();
                        return Encoding.UTF8.GetString(stream2.ToArray());
                    }
                }
            }
            catch
            {
                // Falling back to the original HTML means the caller always receives something to
                // store.
                return html;
            }
        }

        /// <summary>
        /// Turns comment HTML into a CubeComment holding plain text, per-run formats, mail tags,
        /// the original HTML, inline HTML and RTF. Null or empty input gives null.
        /// </summary>
        public CubeComment ReadHtml(string html, CubeCommentFormat defaultFormat)
        {
            if (string.IsNullOrEmpty(html))
            {
                return null;
            }

            CubeComment result = new CubeComment();

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(html)))
            {
                DocumentModel doc = DocumentModel.Load(stream, LoadOptions.HtmlDefault);
                // Set before runs are read, so runs with no explicit formatting take this default.
                doc.DefaultCharacterFormat = defaultFormat.ToGemBoxCharacterFormat();

                string finalText = "";
                var hyperlinks = new List<Uri>();
                PopulateCommentFormats(result.Formats, doc, out finalText, hyperlinks);

                result.Text = finalText;

                UpdateTags(result, hyperlinks);

                result.Html = html;
                // Converted from the original string, not from the loaded document, so a failed
                // conversion still leaves the original HTML here.
                result.MHtml = PrepareMHTML(html);
                using (var stream2 = new MemoryStream())
                {
                    // The RTF bytes are decoded as UTF-8 into the Rtf string.
                    doc.Save(stream2, SaveOptions.RtfDefault);
                    result.Rtf = Encoding.UTF8.GetString(stream2.ToArray());
                }
            }

            return result;
        }

        /// <summary>
        /// Flattens every paragraph in the document, including nested ones, into one string with a
        /// format entry per run, and collects hyperlink targets. formats is appended to and not
        /// cleared, while hyperlinks is cleared first.
        /// </summary>
        public static void PopulateCommentFormats(CubeCommentFormatCollection formats, DocumentModel doc, out string finalText, List<Uri> hyperlinks)
        {
            finalText = "";
            hyperlinks.Clear();
            // Paragraphs are processed in document order, so format Start offsets increase through
            // the text.
            foreach (var p in doc.GetChildElements(true).OfType<Paragraph>())
            {
                foreach (var e in p.Inlines)
                {
                    if (e is Run)
                    {
                        var r = e as Run;
                        finalText = ProcessRun(formats, finalText, p, r);
                    }
                    if (e is GemBox.Document.Hyperlink)
                    {
                        var hl = e as GemBox.Document.Hyperlink;
                        foreach (var r in hl.DisplayInlines.OfType<Run>())
                        {
                            finalText = ProcessRun(formats, finalText, p, r);
                        }

                        // Hyperlink display text is kept, while the address only produces a link
                        // entry; Uri throws for relative or malformed addresses.
                        hyperlinks.Add(new Uri(hl.Address));
                    }
                    else if (e is Field)
                    {
                        var f = e as Field;
                        foreach (var r in f.ResultInlines.OfType<Run>())
                        {
                            finalText = ProcessRun(formats, finalText, p, r);
                        }

                        // For hyperlink fields the target comes from the instruction runs, trimmed
                        // of quotes and spaces, and each instruction run becomes its own Uri.
                        if (f.FieldType == FieldType.Hyperlink)
                        {
                            foreach (var r in f.InstructionInlines.OfType<Run>())
                            {
                                hyperlinks.Add(new Uri(r.Text.Trim(new Char[] { '"', ' ' })));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one run's text and records its format at the current end of finalText. Example:
        /// runs "Hi " and "there" in one paragraph give "Hi there\n" with formats (0, 3) and (3,
        /// 6).
        /// </summary>
        private static string ProcessRun(CubeCommentFormatCollection formats, string finalText, Paragraph p, Run r)
        {
            string text = r.Text;

            // Ending the paragraph's last inline with "\n" keeps paragraphs on separate lines and
            // puts the newline inside that run's format span.
            if (r == p.Inlines.Last())
            {
                text += "\n";
            }

            formats.Add(CubeCommentFormat.FromGemBoxCharacterFormat(r.CharacterFormat, finalText.Length, text.Length));
            finalText += text;
            return finalText;
        }

        /// <summary>
        /// Asks subscribers for the comment web server address; the event is raised with a null
        /// sender, and null is returned when nobody subscribes or none sets it.
        /// </summary>
        public static string GetCommentWebServer(Workbook book)
        {
            EventHandler<GetCommentServerEventArgs> evnt = GetCommentServerEvent;

            if (evnt != null)
            {
                var args = new GetCommentServerEventArgs(book);
                evnt(null, args);
                return args.WebServer;
            }

            return null;
        }

        /// <summary>
        /// A new instance on each read, so callers can modify the returned format without affecting
        /// others.
        /// </summary>
        public static CubeCommentFormat DefaultCubeCommentFormat
        {
            get
            {
                return new CubeCommentFormat
                {
                    FontSize = 11,
                    FontName = "Calibri",
                };
            }
        }

        /// <summary>
        /// Parses a small HTML subset from XML into plain text plus format spans, tracking nested
        /// formatting with a stack. Writing is not supported.
        /// </summary>
        private class HtmlComment : SerialisableObject
        {
            public CubeCommentFormat DefaultFormat { get; set; }
            public String Text { get; private set; }
            public CubeCommentFormatCollection Formats { get; private set; }

            /// <summary>
            /// Must start on an "html" element. A character-format tag pushes a copy of the current
            /// format with one change, its end tag pops it, and each text or whitespace node
            /// records a span in the top format.
            /// </summary>
            public override void ReadXml(XmlReader reader)
            {
                if (reader.LocalName != "html")
                {
                    throw new Exception("Unexpected Node");
                }
                else
                {
                    // An empty html element consumes the node and leaves Text and Formats unset.
                    if (reader.IsEmptyElement)
                    {
                        reader.Read();
                        return;
                    }

                    reader.Read();

                    StringBuilder sb = new StringBuilder();
                    CubeCommentFormatCollection formats = new CubeCommentFormatCollection();
                    Stack<CubeCommentFormat> formatstack = new Stack<CubeCommentFormat>();
                    CubeCommentFormat defFormat = new CubeCommentFormat();
                    defFormat.CopyFormatFrom(DefaultFormat);

                    // The bottom entry is a copy of DefaultFormat, so DefaultFormat must be set
                    // before reading and text outside any formatting tag uses it.
                    formatstack.Push(defFormat);

                    while (true)
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (reader.LocalName)
                                {
                                    case "br":
                                    case "div":
                                    case "p":
                                        // Add a end-of-line before this.
                                        if (formats.Count > 0)
                                        {
                                            // The newline is counted into the previous span's
                                            // length so formats still cover the text exactly;
                                            // line-break tags before any text add nothing,
                                            // avoiding a leading blank line.
                                            CubeCommentFormat last = formats.Last();
                                            last.Length++;
                                            sb.Append("\n");
                                        }
                                        reader.Read();
                                        break;
                                    case "strong":
                                    case "b":
                                        {
                                            // Every tag pushed in this switch has a matching pop
                                            // in the end-element switch; adding a tag to one list
                                            // without the other would unbalance the stack.
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());
                                            newFmt.FontStyle |= FontStyle.Bold;
                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    case "em":
                                    case "i":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());
                                            newFmt.FontStyle |= FontStyle.Italic;
                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    case "u":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());
                                            newFmt.FontStyle |= FontStyle.Underline;
                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    case "strike":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());
                                            newFmt.FontStyle |= FontStyle.Strikeout;
                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    case "big":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());

                                            // Steps up one HTML size from the current size: 11 pt
                                            // rounds to size 3, so one step up gives size 4, 14
                                            // pt.
                                            newFmt.FontSize = GetFontPtFromSize(GetFontSizeFromPt(newFmt.FontSize) + 1);
                                            formatstack.Push(newFmt);

                                            reader.Read();
                                            break;
                                        }
                                    case "small":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());

                                            // Steps down one HTML size: 11 pt rounds to size 3,
                                            // giving size 2, 10 pt; the smallest result is 7 pt.
                                            newFmt.FontSize = GetFontPtFromSize(GetFontSizeFromPt(newFmt.FontSize) - 1);
                                            formatstack.Push(newFmt);

                                            reader.Read();
                                            break;
                                        }
                                    case "span":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());

                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    if (reader.Name == "style")
                                                    {
                                                        // Each declaration is split at its first colon, so
                                                        // values containing colons stay whole; declarations
                                                        // without a colon and unknown properties are
                                                        // ignored.
                                                        string[] styles = reader.Value.Split(';');

                                                        foreach (string s in styles)
                                                        {
                                                            int index = s.IndexOf(":");

                                                            if (index != -1)
                                                            {
                                                                string style = s.Substring(0, index).Trim();
                                                                string value = s.Substring(index + 1).Trim();

                                                                switch (style)
                                                                {
                                                                    // Background colours are left out of the format.
                                                                    case "background":
                                                                    case "background-color":
                                                                        // ignore highlighting
                                                                        break;
                                                                    case "font-size":
                                                                        AdjustSize(newFmt, value);
                                                                        break;
                                                                    case "color":
                                                                        newFmt.Colour = ColorTranslator.FromHtml(value);
                                                                        break;
                                                                    case "font-family":
                                                                        newFmt.FontName = value;
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                            }

                                            // Pushed even without attributes so the closing span's
                                            // pop removes this entry and not an outer one.
                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    case "font":
                                        {
                                            CubeCommentFormat newFmt = new CubeCommentFormat();
                                            newFmt.CopyFormatFrom(formatstack.Peek());

                                            // A font element uses attributes, not styles; size
                                            // goes through AdjustSize, face replaces the font name
                                            // and color is parsed as an HTML colour.
                                            if (reader.MoveToFirstAttribute())
                                            {
                                                do
                                                {
                                                    switch (reader.Name)
                                                    {
                                                        case "size":
                                                            AdjustSize(newFmt, reader.Value);
                                                            break;

                                                        case "color":
                                                            newFmt.Colour = ColorTranslator.FromHtml(reader.Value);
                                                            break;

                                                        case "face":
                                                            newFmt.FontName = reader.Value;
                                                            break;
                                                    }
                                                }
                                                while (reader.MoveToNextAttribute());
                                            }

                                            formatstack.Push(newFmt);
                                            reader.Read();
                                            break;
                                        }
                                    default:
                                        reader.Read();
                                        break;
                                }

                                break;
                            case XmlNodeType.Text:
                            case XmlNodeType.Whitespace:
                                {
                                    // Each text node gets its own span starting at the current
                                    // text length, even when its format equals the previous
                                    // span's.
                                    CubeCommentFormat fmt = new CubeCommentFormat();
                                    fmt.CopyFormatFrom(formatstack.Peek());

                                    fmt.Start = sb.Length;
                                    fmt.Length = reader.Value.Length;
                                    formats.Add(fmt);

                                    sb.Append(reader.Value);
                                    reader.Read();
                                    break;
                                }
                            case XmlNodeType.EndElement:
                                switch (reader.LocalName)
                                {
                                    // The closing html tag is the only exit: Text and Formats are
                                    // set only here, and the reader moves past the element.
                                    case "html":
                                        // End the loop.
                                        Text = sb.ToString();
                                        Formats = formats;
                                        reader.Read();
                                        return;
                                    case "span":
                                    case "font":
                                    case "strong":
                                    case "strike":
                                    case "em":
                                    case "big":
                                    case "small":
                                    case "b":
                                    case "i":
                                    case "u":
                                        {
                                            // Restores the format that applied before the matching
                                            // start tag; end tags of other elements such as p or
                                            // div leave the stack alone.
                                            formatstack.Pop();
                                            reader.Read();
                                            break;
                                        }

                                    default:
                                        reader.Read();
                                        break;
                                }
                                break;
                            // Comments, processing instructions and other node types are skipped.
                            default:
                                reader.Read();
                                break;
                        }
                    }
                }
            }

            /// <summary>
            /// Sets newfmt.FontSize from a CSS or HTML size: keywords map to HTML sizes 1 to 7,
            /// smaller and larger step relative to the current size, and anything else is read as
            /// points.
            /// </summary>
            private static void AdjustSize(CubeCommentFormat newfmt, string size)
            {
                // size should be in pt (point) - see CSS 2 spec.
                // Some Word HTML uses X-Small etc.
                // Some Tiny MCE HTML uses xx-small, smaller or larger etc.
                switch (size)
                {
                    // xx-small to xx-large map to 7, 10, 12, 14, 18, 24 and 30 pt.
                    case "xx-small":
                        newfmt.FontSize = GetFontPtFromSize(1); break;
                    case "x-small":
                        newfmt.FontSize = GetFontPtFromSize(2); break;
                    case "small":
                        newfmt.FontSize = GetFontPtFromSize(3); break;
                    case "medium":
                        newfmt.FontSize = GetFontPtFromSize(4); break;
                    case "large":
                        newfmt.FontSize = GetFontPtFromSize(5); break;
                    case "x-large":
                        newfmt.FontSize = GetFontPtFromSize(6); break;
                    case "xx-large":
                        newfmt.FontSize = GetFontPtFromSize(7); break;

                    // Relative steps go through the size table, so from 11 pt "smaller" gives 10
                    // pt and "larger" gives 14 pt.
                    case "smaller":
                        newfmt.FontSize = GetFontPtFromSize(GetFontSizeFromPt(newfmt.FontSize) - 1);
                        break;
                    case "larger":
                        newfmt.FontSize = GetFontPtFromSize(GetFontSizeFromPt(newfmt.FontSize) + 1);
                        break;
                    default:
                        //If the tiny is incorrectly configured we may have sizes like 15.0 - parse to a float and round it to an int
                        if (!size.IsNullOrEmpty() && size.EndsWith("pt"))
                        {
                            // A trailing "pt" is removed first, so "15pt" parses as 15.
                            size = size.Substring(0, size.Length - 2);
                        }
                        // Whole numbers are taken directly as points.
                        if (int.TryParse(size, out int intSize))
                        {
                            newfmt.FontSize = intSize;
                        }
                        else
                        {
                            // Decimal values such as "15.0" are read with the current culture's
                            // number format; text that parses as neither, such as "14px", leaves
                            // the size unchanged.
                            if (double.TryParse(size, out double doubleSize))
                            {
                                newfmt.FontSize = (float)doubleSize;
                            }
                        }
                        break;
                }
            }

            /// <summary>
            /// Only reading is implemented; serialising throws NotSupportedException.
            /// </summary>
            public override void WriteXml(XmlWriter writer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
