/*
 * Gathers first-column values from a rowset into Members in the order the rows arrive; only string
 * values are captured, since this is the only OnData overload overridden here.
 */
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Google.Analytics
{
    class MemberReaderHandler : RowsetReaderHandler
    {
        public override bool ReadHeaders
        {
            get { return true; }
        }

        public override bool ReadData
        {
            get { return true; }
        }

        public override void OnData(int Column, int Row, string Value)
        {
            // Values from other columns are dropped.
            if (Column == 0)
            {
                Members.Add(Value);
            }
        }

        public System.Collections.Generic.List<string> Members { get; private set; } = new System.Collections.Generic.List<string>();
    }
}
