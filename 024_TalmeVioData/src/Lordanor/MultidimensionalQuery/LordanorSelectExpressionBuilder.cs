using Newtonsoft.Json;
using System;
using TalmeVio.Data.Lordanor.Queries;
using Type = TalmeVio.Data.Lordanor.Queries.Type;

namespace TalmeVio.Data.Lordanor.MultidimensionalQuery
{
}
