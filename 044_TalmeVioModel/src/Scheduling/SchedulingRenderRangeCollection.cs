/*
 * A serialisable list of render ranges stored under a schedulingrenderranges element.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.Scheduling
{
    public class SchedulingRenderRangeCollection : SerialisableObjectCollection<SchedulingRenderRange>
    {
        public SchedulingRenderRangeCollection() 
            : base("schedulingrenderranges")
        {
        }
    }
}
