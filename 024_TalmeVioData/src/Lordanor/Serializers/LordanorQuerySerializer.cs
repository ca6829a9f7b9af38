using System.Xml.Serialization;
using Newtonsoft.Json;
using TalmeVio.Data.Lordanor.Queries; 

namespace TalmeVio.Data.Lordanor.Serializers
{
}
