/*
 * Serialisable collection of SendToSchedule items with lookup by Guid.
 */
namespace TalmeVio.Model.Scheduling
{
    using System;
    using System.Linq;
    using System.Xml;
    using TalmeVio.Collections;
    using TalmeVio.Xml.Serialization;

    public class SendToScheduleCollection : SerialisableAbstractObjectCollection<SendToSchedule>, IGuidObjectCollection<SendToSchedule>
    {
        public SendToScheduleCollection() : base("sendtoschedules")
        {
        }

        protected override SendToSchedule New(XmlReader reader)
        {
            // sendtoschedule is the only element accepted; anything else throws an XmlException
            // instead of being skipped.
            if (reader.LocalName == "sendtoschedule")
            {
                return new SendToSchedule();
            }
            throw new XmlException("The element '" + reader.LocalName + "' was not valid for the current XML position.");
        }

        #region IGuidObjectCollection<SendToSchedule> Members

        public SendToSchedule this[Guid ID]
        {
            // Linear scan that returns the first schedule whose Guid matches, or null.
            get { return this.Where(s => s.Guid == ID).FirstOrDefault(); }
        }
        #endregion
    }
}
