/*
 * Holds the description and default flag of a connection choice; the constructor sets both.
 */
namespace TalmeVio.Model.PowerBI
{
    public class PbiConnection
    {
        public string Description { get; set; }
        public bool IsDefault { get; set; }

        public PbiConnection(string description, string odcFile, bool isDefault)
        {
            Description = description;
            IsDefault = isDefault;
        }
    }
}
