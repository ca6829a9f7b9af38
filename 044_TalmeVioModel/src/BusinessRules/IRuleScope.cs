using System.Collections.Generic;
using TalmeVio.Xml.Serialization;
using System.Threading;
using TalmeVio.Data;

namespace TalmeVio.Model.BusinessRules
{
    /// <summary>
    /// Selects the members a rule applies to; members are checked against the cube and cached until Refresh.
    /// </summary>
    public interface IRuleScope : ISerialisableObject
    {
        bool AllowCalculatedMembers { get; }
        bool Applies(string member);
        void CheckMembers(DataEngine de, Connection conn, IEnumerable<string> members);
        IEnumerable<string> GetMemberList(DataEngine de, Connection conn);
        void SetCalculatedMembers(ThreadLocal<HashSet<string>> calcMembers);
        void Refresh();
    }

    /// <summary>
    /// An object that belongs to one database and cube; empty values match any.
    /// </summary>
    public interface ICubeRestrictedObject
    {
        string Database { get; }
        string Cube { get; }
    }

    /// <summary>
    /// A rule scope on one hierarchy of a cube.
    /// </summary>
    public interface ICubeRuleScope : IRuleScope, ICubeRestrictedObject, IRangeDrivenObject
    {
        string Hierarchy { get; }
    }

    /// <summary>
    /// A cube rule scope given as a set of members, searches, MDX sets and MDX members.
    /// </summary>
    public interface ICubeSetRuleScope : ICubeRuleScope
    {
        List<IVariable> Members { get; }
        List<TalmeVio.Data.ReportDefinition.Search> Searches { get; }
        List<string> MdxSets { get; }
        List<string> MdxMembers { get; }
    }
}
