/*
 * Holds Map objects serialised under a "maps" element and lets callers find one by Guid.
 */
using TalmeVio.Xml.Serialization;
using System;
namespace TalmeVio.Model
{
    public class MapCollection:SerialisableObjectCollection<Map>
	{
		public MapCollection():base("maps")
		{}
        
        public Map this[Guid Guid]
        {
            // A linear scan that returns the first map whose Guid matches, or null when none does.
            get {
                foreach (Map map in this)
                    if (map.Guid == Guid)
                        return map;
                return null;
            }
        }
    }
}
