/*
 * Turns a column query or an aggregate query into a rewritten command string.
 */
namespace TalmeVio.Data.Relational
{
    public interface IQueryRewriter
    {
        string Rewrite(ColumnQuery query);
        string Rewrite(AggregateQuery query);
    }
}
