using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TalmeVio.Web.Mvc.Model.Extensions
{
    /// <summary>
    /// A folder of the map server's place name set tree (read from ~/Xml/Maps.xml).
    /// </summary>
    [DataContract]
    public class PlaceNameSetFolder
    {
        public PlaceNameSetFolder(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<PlaceNameSetFolder> SubFolders { get; set; } = new List<PlaceNameSetFolder>();

        [DataMember]
        public List<PlaceNameSet> Files { get; set; } = new List<PlaceNameSet>();
    }

    /// <summary>
    /// One place name set: its path on the server and its display caption.
    /// </summary>
    [DataContract]
    public class PlaceNameSet
    {
        public PlaceNameSet(string path, string description)
        {
            Path = path;
            Description = description;
        }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Description { get; set; }
    }

    /// <summary>
    /// A marker creator extension the map server offers (it offers none).
    /// </summary>
    [DataContract]
    public class MarkerCreatorType
    {
    }

    /// <summary>
    /// An info window extension the map server offers (it offers none).
    /// </summary>
    [DataContract]
    public class InfoWindowType
    {
    }
}
