/*
 * Abstract collection of small multiple charts that serialises under a "smallmultiplecharts"
 * element and can look a chart up by Guid.
 */
using System;
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model
{
   public abstract class SmallMultipleChartCollection : SerialisableAbstractObjectCollection<SmallMultipleChart>
   {
     

       public SmallMultipleChartCollection()
           : base("smallmultiplecharts")
       {
       }


       /// <summary>
       /// Linear search that returns the first chart with that Guid, or null when none matches.
       /// </summary>
       public SmallMultipleChart this[Guid guid]
       {
           get
           {
               return 
                   this.FirstOrDefault(item => item.Guid == guid);
           }
       }
   }
}
