using TalmeVio.Model;

using System.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Collection override to return a <see cref="CommentFrame"/>
	/// </summary>
	public class CommentFrameCollection : TalmeVio.Model.CommentFrameCollection
	{
		protected override TalmeVio.Model.CommentFrame New(XmlReader reader)
		{
            // The reader is ignored; every loaded comment frame is the web type, which carries
            // ZIndex and the bounding rectangle.
            return new CommentFrame();
        }
	}
}
