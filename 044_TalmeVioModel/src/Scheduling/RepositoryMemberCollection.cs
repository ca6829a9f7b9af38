/*
 * Serialisable list of repository members under the repomembers element that
 * DistributionList.ReadXml recognises.
 */
namespace TalmeVio.Model.Scheduling
{
    using TalmeVio.Xml.Serialization;

    public class RepositoryMemberCollection : SerialisableObjectCollection<RepositoryMember>
    {
        public RepositoryMemberCollection() : base("repomembers")
        {
        }
    }
}
