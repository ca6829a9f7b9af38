using System.Xml;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
    /// <summary>
    /// A fixed-size collection of <see cref="ViewportWithTrigger"/> objects owned by a <see cref="Service"/>.
    /// </summary>
    public class ViewportWithTriggerCollection : TalmeVio.Model.ViewportWithTriggerCollection
	{
		/// <summary>
		/// Builds spreadsheet trigger viewports when a collection is read from XML, so their inner
		/// viewports are spreadsheet Viewports too.
		/// </summary>
		protected override TalmeVio.Model.ViewportWithTrigger New(XmlReader reader)
        {
            return new ViewportWithTrigger();
        }
    }
}
