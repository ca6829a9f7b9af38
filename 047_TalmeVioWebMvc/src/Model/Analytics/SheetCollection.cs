/*
 * Makes the sheet collection create this assembly's Sheet when deserialising; the reader is not
 * consulted.
 */
using System.Xml;

namespace TalmeVio.Web.Mvc.Model.Analytics
{
	public class SheetCollection : TalmeVio.Model.Analytics.SheetCollection
	{
		protected override TalmeVio.Model.Analytics.Sheet New(XmlReader reader)
		{
			return new Sheet();
		}
	}
}
