namespace TalmeVio.Data.Lordanor.Queries
{
}
