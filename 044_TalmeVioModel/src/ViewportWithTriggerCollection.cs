using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{

    /// <summary>
    /// A list of viewports with a range which will cause a refresh if certain range values have changed
    /// </summary>
    public class ViewportWithTriggerCollection : SerialisableObjectCollection<ViewportWithTrigger>
    {
        public ViewportWithTriggerCollection() : base("viewportswithtrigger")
        {

        }

        /// <summary>
        /// Looks up by the inner viewport's guid; returns null when none matches.
        /// </summary>
        public ViewportWithTrigger this[System.Guid guid] { get { return this.FirstOrDefault(vpt => vpt.Viewport.Guid == guid); } }

        /// <summary>
        /// Find a viewport based on it's trigger range rng
        /// </summary>
        public ViewportWithTrigger Find(Range rng)
        {
            // Returns only the first viewport whose trigger overlaps rng, even if several do.
            return this.Where(v => v.TriggerRange != null && v.TriggerRange.Intersect(rng) != null).FirstOrDefault();
        }

    }
}
