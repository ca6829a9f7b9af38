using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
    /// <summary>
    /// Collection of tracked-change areas, serialised under the "trackchangesareas" element.
    /// </summary>
    public class TrackChangesAreaCollection : SerialisableObjectCollection<TrackChangesArea>
    {
        public TrackChangesAreaCollection() : base("trackchangesareas") { }

        /// <summary>
        /// This method checks the formula for the FormulaSource attribute of each element
        /// of TrackChangesAreaCollection. If it finds a bad formula that might have been
        /// placed there by mistake, it removes that element from the TrackChangesAreaCollection.
        /// </summary>
        public void RemoveInvalidAreas()
        {
            // An area is kept only if its formula source exists, is valid and mentions
            // XL3TRACKCHANGES in any letter case; all others are removed.
            RemoveAll(area =>
            {
                return area.FormulaSource == null || !area.FormulaSource.IsValid
                    || !area.FormulaSource.Formula.ToUpper().Contains("XL3TRACKCHANGES");
            });
        }

        /// <summary>
        /// Matches on Location of valid formula sources only; returns null when no area matches.
        /// The argument must not be null.
        /// </summary>
        public TrackChangesArea this[Range FormulaSource]
        {
            get
            {
                return this.FirstOrDefault(fp => fp.FormulaSource != null && fp.FormulaSource.IsValid
                    && fp.FormulaSource.Location == FormulaSource.Location);
            }
        }

        /// <summary>
        /// True when the indexer finds an area whose valid formula source has the same location.
        /// </summary>
        public bool Contains(Range FormulaSource)
        {
            return this[FormulaSource] != null;
        }
    }
}
