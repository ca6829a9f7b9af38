/*
 * Holds an attachment's name together with its raw content as bytes.
 */
namespace TalmeVio.Web.Mvc.Model.CubeComments
{
	public class Attachment
	{
		public string Name { get; set; }
		
		public byte[] Content { get; set; }
	}
}
