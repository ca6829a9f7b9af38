/*
 * Member merging modes; None is 0 and the default, ByName is 1.
 */
using System.Xml.Serialization;

namespace TalmeVio.Data.Lordanor.Queries
{
    public enum MemberMergingModes
    {
        None,
        ByName
    }
}
