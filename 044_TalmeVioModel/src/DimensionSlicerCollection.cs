using System;
using System.Linq;
using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Model
{
	/// <summary>
	/// A collection of dimension slicers.
	/// </summary>
	public class DimensionSlicerCollection : SerialisableAbstractObjectCollection<DimensionSlicer>, ISlicerCollection
	{
		/// <summary>
		/// Construct a Dimension Slicer Collection.
		/// </summary>
        public DimensionSlicerCollection() : base("dimensionslicers") { }

	    /// <summary>
	    /// Every element is created as a plain DimensionSlicer; the reader is not inspected.
	    /// </summary>
	    protected override DimensionSlicer New(XmlReader reader) => new DimensionSlicer();

		/// <summary>
		/// Get a dimension slicer given a guid
		/// </summary>
		/// <param name="guid">Slicer guid</param>
		/// <returns>The slicer or null if it can not be found.</returns>
	    public DimensionSlicer this[Guid guid] => this.FirstOrDefault(slice => slice.Guid == guid);
        
		/// <summary>
		/// Retrieve a slicer by name.
		/// </summary>
		/// <param name="Name">Slicer name</param>
		/// <returns>The slicer or null if it can not be found.</returns>
        public DimensionSlicer this[string Name] => this.FirstOrDefault(slice => slice.Name == Name);

        #region ISlicerCollection Members

        /// <summary>
        /// Explicit interface members expose the typed indexers as ISlicer.
        /// </summary>
        ISlicer ISlicerCollection.this[int index] => this[index];

	    /// <summary>
	    /// Name matching here is case-sensitive and ordinal, unlike the picture link lookup. If no
	    /// slicer matches, the result is null.
	    /// </summary>
	    ISlicer ISlicerCollection.this[string name] => this[name];

        #endregion
    }
}
