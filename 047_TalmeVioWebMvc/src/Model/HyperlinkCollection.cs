/*
 * Exposes a SpreadsheetGear range's hyperlinks through the application's HyperlinkCollection
 * model. It wraps items in Hyperlink on read and unwraps the anchor range on add.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    public class HyperlinkCollection : TalmeVio.Model.HyperlinkCollection
    {
        private IHyperlinks _hyperlinks;

        internal HyperlinkCollection(IRange rng)
        {
            this._hyperlinks = rng.Hyperlinks;
        }

        public override int Count
        {
            get { return this._hyperlinks.Count; }
        }

        public override TalmeVio.Model.Hyperlink this[int index]
        {
            get
            {
                // A new wrapper is built on every access, so two reads of the same index give
                // separate objects over one hyperlink.
                return new Hyperlink(this._hyperlinks[index]);
            }
        }

        public override TalmeVio.Model.Hyperlink Add(TalmeVio.Model.Range anchor, string address, string subaddress, string screenTip, string textToDisplay)
        {
            // The cast throws InvalidCastException if the anchor is not this assembly's Range
            // type.
            return new Hyperlink(this._hyperlinks.Add(((Range)anchor).UnwrapRange(), address, subaddress, screenTip, textToDisplay));
        }

        public override void Delete()
        {
            this._hyperlinks.Delete();
        }
    }
}
