/*
 * Where-clause styles; WithMembers is zero and so the default value.
 */
namespace TalmeVio.Data.ReportDefinition
{
    public enum WhereClauseStyles
    {
        WithMembers,
        Sets,
        SubSelect
    }
}
