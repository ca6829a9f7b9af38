/*
 * Declares a data container that holds a CommentFrame, with RefreshComments and a SetShapeSize
 * event that carries a SizeF.
 */
using System;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.ViewModel.Interfaces
{
	public interface ICommentFrame : IDataContainer
	{
		CommentFrame CommentFrame { get; set; }
		event EventHandler<EventArgs<System.Drawing.SizeF>> SetShapeSize;
		void RefreshComments();
	}
}
