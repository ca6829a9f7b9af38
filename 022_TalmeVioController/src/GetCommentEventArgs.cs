using System;
using System.Collections.Generic;
using TalmeVio.Model;
using TalmeVio.Model.CubeComments;
using System.Threading;

namespace TalmeVio.Controller
{
	/// <summary>
	/// Carries a comment request either for a list of keys or for a single key with grid members;
	/// the constructor used decides which fields are set.
	/// </summary>
	public class GetCommentEventArgs : EventArgs
	{
		public CubeCommentCollection Comments { get; set; }

		/// <summary>
		/// The comment keys requested
		/// </summary>
		public List<string> CommentKeys { get; private set; }

		public string CommentKey { get; private set; }
		/// <summary>
		/// The current members the comments are being requested for
		/// </summary>
		public CubeCommentMemberCollection GridMembers { get; private set; }

		/// <summary>
		/// Retreive comments belonging to descendents of specified members
		/// </summary>
		public bool IncludeDescendents { get; private set; }

		/// <summary>
		/// Comments Returned are to be treated as default
		/// </summary>
		public List<string> DefaultMembers { get; set; }

		/// <summary>
		/// Merge comments in with any members that have defaults
		/// </summary>
		public bool MergeComments { get; private set; }

		public Workbook Workbook { get; private set; }

		/// <summary>
		/// True only for requests built from a list of keys; single-key requests leave the list
		/// null.
		/// </summary>
		public bool HasCommentKeys { get { return CommentKeys != null; } }

		/// <summary>
		/// Only set by the key-list constructor; single-key requests always see false.
		/// </summary>
		public bool ExactMatch { get; private set; }

		/// <summary>
		/// Handlers should check this token so a long comment fetch can be abandoned.
		/// </summary>
		public CancellationToken CancellationToken { get; private set; }

		public GetCommentEventArgs( List<string> commentKeys, bool mergeComments, Workbook book, bool exactMatch, bool includeChildren, CancellationToken cancellationToken )
		{
			CommentKeys = commentKeys;
			MergeComments = mergeComments;
			Workbook = book;
			ExactMatch = exactMatch;
			IncludeDescendents = includeChildren;
			CancellationToken = cancellationToken;
		}

		public GetCommentEventArgs( string commentKey, CubeCommentMemberCollection gridMembers, bool includeDescendants, bool mergeComments, Workbook book, CancellationToken cancellationToken )
		{
			CommentKey = commentKey;
			GridMembers = gridMembers;
			IncludeDescendents = includeDescendants;
			MergeComments = mergeComments;
			Workbook = book;
			CancellationToken = cancellationToken;
		}
	}
}
