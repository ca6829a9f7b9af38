using System.Xml.Serialization;

namespace TalmeVio.Data.Lordanor.Queries
{
}
