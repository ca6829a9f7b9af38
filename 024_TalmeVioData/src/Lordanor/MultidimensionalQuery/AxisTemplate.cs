using TalmeVio.Data.Lordanor.Queries;

namespace TalmeVio.Data.Lordanor.MultidimensionalQuery
{
}
