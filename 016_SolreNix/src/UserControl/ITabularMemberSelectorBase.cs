/*
 * Declares settable Connection, Column and Report properties for tabular member selectors to
 * implement.
 */
using TalmeVio.Data;
using TalmeVio.Data.TabularDefinition;

namespace SolreNix.UserControl
{
    public interface ITabularMemberSelectorBase
    {
        Connection Connection { get; set; }

        MemberColumn Column { get; set; }

        TabularReport Report { get; set; }
    }
}
