/*
 * Groups session calculation collections by connection and writes them all under one
 * "workbookcalculationdefinitions" element. Lookup by connection compares only the connection id.
 * GetOrAdd and MergeCalculations create and append a new collection for a connection that has
 * none. Merging replaces calculations whose declarations match and appends the rest.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    public class SessionCalculationCollectionByConnection : List<SessionCalculationCollection>, ISerialisableObject, IXmlSerializable
    {
        #region Flat File
        public string Xml
        {
            get => SerialisableObject.GetXml(this); set => SerialisableObject.SetXml(this, value);
        }
        public void LoadXml(string Path) => SerialisableObject.LoadXml(this, Path);
        public void SaveXml(string Path) => SerialisableObject.SaveXml(this, Path);
        #endregion

        public XmlSchema GetSchema() => null;
        public void ReadXml(XmlReader reader) => throw new System.NotImplementedException();
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("workbookcalculationdefinitions");

            foreach (var e in this)
            {
                e.WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the first collection whose ConnectionID equals the connection's Id, or null if
        /// there is none. ConnectionType is not compared.
        /// </summary>
        public SessionCalculationCollection this[Connection connection]
        {
            get
            {
                return Find((s) => { return s.ConnectionID == connection.Id; });
            }
        }

        public SessionCalculationCollection GetOrAdd(Connection connection)
        {
            var rc = this[connection];
            if (rc == null)
            {
                rc = new SessionCalculationCollection(connection);
                Add(rc);
            }

            return rc;
        }

        /// <summary>
        /// Null or empty newCalcs changes nothing and returns the existing collection, which may be
        /// null. Otherwise the connection's collection is created if needed. Each new calculation
        /// then either replaces the first existing one with a matching declaration, keeping its
        /// list position, or is appended. The incoming objects are stored by reference, and their
        /// Order values are kept as they are.
        /// </summary>
        public SessionCalculationCollection MergeCalculations(Connection connection,  SessionCalculationCollection newCalcs)
        {
            var rc = this[connection];

            if (newCalcs != null && newCalcs.Count > 0)
            {
                if (rc == null)
                {
                    rc = new SessionCalculationCollection(connection);
                    Add(rc);
                }

                foreach (var newCalc in newCalcs)
                {
                    // Matching is delegated to each calculation's DeclarationMatches, which first
                    // requires the same calculation type.
                    int existingIndex = rc.FindIndex(c => c.DeclarationMatches(newCalc));
                    if (existingIndex == -1)
                    {
                        rc.Add(newCalc);
                    } 
                    else
                    {
                        rc[existingIndex] = newCalc;
                    }
                }

            }
            return rc;
        }
    }
}
