/*
 * Serialisable list of repository users, passing repousers to the base as its node name.
 */
namespace TalmeVio.Model.Scheduling
{
    using TalmeVio.Xml.Serialization;

    public class RepositoryUserCollection : SerialisableObjectCollection<RepositoryUser>
    {
        public RepositoryUserCollection() : base("repousers")
        {
        }
    }
}
