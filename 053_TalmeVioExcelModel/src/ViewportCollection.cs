using System.Xml;
using TalmeVio.Model;

namespace TalmeVio.Excel.Model
{
	/// <summary>
	/// A fixed-size collection of Viewports owned by a <see cref="Service"/>.
	/// </summary>
	public class ViewportCollection : TalmeVio.Model.ViewportCollection
    {
        #region Viewport Construction

        /// <summary>
        /// Both XML loading and explicit creation produce spreadsheet Viewports, which the Viewport
        /// casts and shape lookups rely on.
        /// </summary>
        protected override TalmeVio.Model.Viewport New(XmlReader reader)
        {
            return new Viewport();
        }

        public override TalmeVio.Model.Viewport NewViewport()
        {
            return new Viewport();
        }

        #endregion
    }
}
