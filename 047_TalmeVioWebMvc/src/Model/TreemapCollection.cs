/*
 * Treemap collection whose New ignores the reader and creates this namespace's Treemap.
 */
using System.Xml;

namespace TalmeVio.Web.Mvc.Model
{
    public class TreemapCollection : TalmeVio.Model.TreemapCollection
    {
        protected override TalmeVio.Model.Treemap New(XmlReader reader)
        {
            return new Treemap();
        }
    }
}
