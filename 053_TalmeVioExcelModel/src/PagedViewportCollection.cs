/*
 * Makes the base collection build the Excel-specific PagedViewport for each entry read from XML.
 */
using System.Xml;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
	public class PagedViewportCollection : TalmeVio.Model.PagedViewportCollection
    {
        protected override TalmeVio.Model.PagedViewport New(XmlReader reader)
        {
            return new PagedViewport();
        }
	}
}
