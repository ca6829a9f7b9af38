/*
 * Four comment view choices, numbered zero (AllComments) through three (MyComments).
 */
using TalmeVio.Resources;

namespace TalmeVio.Model.WorkbookComments
{
	public enum CommentViewType
	{
		AllComments,
		ActiveSheet,
		CurrentSlice,
		MyComments
	} 

}
