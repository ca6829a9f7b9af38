using Newtonsoft.Json;
using System;
using TalmeVio.Data.Lordanor.Queries;

namespace TalmeVio.Data.Lordanor.MultidimensionalQuery
{
}
