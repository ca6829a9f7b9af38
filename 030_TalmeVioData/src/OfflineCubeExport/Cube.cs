using System.Xml;
using System.Linq;
using System;
using System.Threading.Tasks;
using Serilog;

using TalmeVio.Data.ReportDefinition;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.OfflineCubeExport
{
    /// <summary>
    /// Offline cube export definition. Its Guid identifies it inside CubeCollection.
    /// </summary>
    public class Cube : SerialisableObject, IGuidObject
    {
        public Cube()
        {
            // A new instance gets a fresh Guid. ReadXml replaces it when the stored element
            // carries a "guid" attribute.
            Guid = Guid.NewGuid();
            HideUnusedHierarchiesInUsedDimensions = false;
            MemberCache = true;
            OlapCache = true;
            CacheData = true;
        }

        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public Report Report { get; set; }
        public bool HideUnusedHierarchiesInUsedDimensions { get; set; }

        /// <summary>
        /// Whether a connection to the built file caches the members of every level of its cube.
        /// </summary>
        public bool MemberCache { get; set; }

        /// <summary>
        /// Whether a connection to the built file caches its cube's structure: dimensions, hierarchies, levels and measures.
        /// </summary>
        public bool OlapCache { get; set; }

        /// <summary>
        /// Whether a connection to the built file keeps what it reads in the cache at all; without it no cache is built.
        /// </summary>
        public bool CacheData { get; set; }

        // Return the connection from report
        public Connection Connection => Report?.Connection;

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("offlinecube");
            {
                writer.WriteAttributeString("guid", Guid.ToString());
                writer.WriteAttributeString("name", Name);
                writer.WriteAttributeString("path", Path);
                writer.WriteAttributeString("hideunusedhiers", BoolToString(HideUnusedHierarchiesInUsedDimensions));

                // With no Report, no "report" child is written, and a later read leaves Report
                // null.
                Report?.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.LocalName != "offlinecube")
                throw new Exception("Unexpected Node");

            // Captured before the attribute walk, which moves the reader off the element node.
            bool isEmpty = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "guid":
                        // An attribute that is not a valid Guid makes the Guid constructor throw,
                        // which aborts the whole load.
                        Guid = new Guid(reader.Value);
                        break;
                    case "name":
                        Name = reader.Value;
                        break;
                    case "path":
                        Path = reader.Value;
                        break;
                    case "hideunusedhiers":
                        // Attributes that are absent leave the constructor defaults in place.
                        HideUnusedHierarchiesInUsedDimensions = SerialisableObject.IsTrue(reader.Value);
                        break;
                }
            }

            if (isEmpty)
            {
                reader.Read();
                return;
            }

            reader.Read();
            // The loop only ends on the closing "offlinecube" node. Report.ReadXml and Skip must
            // each move the reader forward, or this loop never terminates.
            while (true)
            {
                switch (reader.LocalName)
                {
                    // End
                    case "offlinecube":
                        reader.Read();
                        return;

                    // Report
                    case "report":
                        // When several "report" children are present, the last one wins.
                        Report = new Report();
                        Report.ReadXml(reader);
                        break;

                    // Other Skip
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }

    public class CubeCollection : SerialisableObjectCollection<Cube>
    {
        public CubeCollection() : base("offlinecubes")
        {
        }

        /// <summary>
        /// Returns null when no cube has this Guid. With duplicate Guids, the first match is
        /// returned.
        /// </summary>
        public Cube this[Guid guid] => this.FirstOrDefault(c => c.Guid == guid);

        /// <summary>
        /// Builds the cube on a worker task and adds it once the build succeeds. Nothing is built
        /// when a cube already matches <paramref name="blocks"/>; a failed build is logged and the
        /// cube stays out, so IsAdded is false.
        /// </summary>
        public async Task TryAddAsync(Cube cube, Func<Cube, bool> blocks, Action build)
        {
            if (this.Any(blocks))
                return;
            try
            {
                await Task.Run(build);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Offline cube {Name} could not be built", cube.Name);
                return;
            }
            Add(cube);
        }

        public bool IsAdded(Cube cube) => Contains(cube);
    }
}
