/*
 * Abstract counted, indexed hyperlink collection: Add anchors a new link to a range, and Delete
 * acts on the whole collection.
 */
using System;

namespace TalmeVio.Model
{
	public abstract class HyperlinkCollection
	{
		public abstract int Count { get; }

		public abstract Hyperlink this[int index] { get; }

		public abstract Hyperlink Add(Range anchor, string address, string subaddress, string screenTip, string textToDisplay);
		public abstract void Delete();
	}
}
