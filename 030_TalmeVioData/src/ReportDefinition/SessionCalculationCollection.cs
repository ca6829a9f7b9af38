/*
 * Holds the session-level calculations (members, sets, MDX scripts and DAX measures) for one
 * connection, identified by id and type, together with optional time settings. ReadXml rebuilds
 * the list from a "connectionsessioncalculations" element. It reads the connection attributes, an
 * optional settings child, and "sessioncalculation" children whose type attribute chooses which
 * factory method creates the object. Every factory method stamps an Order one above the current
 * maximum, so items read in sequence get increasing orders. WriteXml emits the same shape back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Derives from List, so calculations can also be added directly with Add without passing
    /// through the factory methods that assign Order.
    /// </summary>
    public class SessionCalculationCollection : List<ISessionCalculation>, ISerialisableObject, IXmlSerializable
    {
        public SessionCalculationCollection()
        {

        }
        public SessionCalculationCollection(int connId, ConnectionType type)
        {
            ConnectionID = connId;
            ConnectionType = type;
        }
        /// <summary>
        /// Copies only the connection's Id and Type; the connection object itself is not kept.
        /// </summary>
        public SessionCalculationCollection(Connection conn) : this(conn.Id, conn.Type)
        {
        }

        public int ConnectionID { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public SessionCalculationSettings Settings { get; set; }

        #region Flat File
        /// <summary>
        /// Getting or setting this string serialises or deserialises the whole collection through
        /// ReadXml and WriteXml.
        /// </summary>
        public string Xml
        {
            get => SerialisableObject.GetXml(this); set => SerialisableObject.SetXml(this, value);
        }
        public void LoadXml(string Path) => SerialisableObject.LoadXml(this, Path);
        public void SaveXml(string Path) => SerialisableObject.SaveXml(this, Path);
        #endregion

        public XmlSchema GetSchema() => null;
        public void ReadXml(XmlReader reader)
        {
            // Clearing first makes reading into an existing instance replace its contents rather
            // than append to them.
            Clear();
            Settings = null;

            if (reader.LocalName != "connectionsessioncalculations") throw new Exception("Unexpected Node");

            // Captured before moving onto the attributes, because on an attribute node
            // IsEmptyElement no longer describes the element.
            bool IsEmptyElement = reader.IsEmptyElement;

            while (reader.MoveToNextAttribute())
            {
                switch (reader.Name)
                {
                    case "connectionid":
                        // Convert.ToInt32 throws on a non-numeric value; an absent attribute
                        // leaves ConnectionID unchanged.
                        ConnectionID = Convert.ToInt32(reader.Value);
                        break;
                    case "connectiontype":
                        ConnectionType = Enum.ParseEnum<ConnectionType>(reader.Value);
                        break;
                }
            }

            if (IsEmptyElement)
            {
                reader.Read();
                return;
            }

            // Moves off the start element, or off its last attribute, to the first child node.
            reader.Read();

            while (true)
            {
                if (reader.LocalName == "connectionsessioncalculations")
                {
                    reader.Read();
                    return;
                }
                if (reader.LocalName == "sessioncalculationsettings")
                {
                    Settings = new SessionCalculationSettings();
                    Settings.ReadXml(reader);
                    // Continues without Skip because SessionCalculationSettings.ReadXml already
                    // advances past its own element.
                    continue;
                }
                if (reader.LocalName == "sessioncalculation")
                {
                    // ReadScript has already consumed or skipped the element either way. Unknown
                    // types come back null and are dropped.
                    var calc = ReadScript(reader);
                    if (calc != null)
                    {
                        Add(calc);
                    }
                    continue;
                }
                reader.Skip();
            }
        }
        /// <summary>
        /// Parses a single "sessioncalculation" element from a string and returns null for null or
        /// empty input. The new object is not added to this collection, although its Order is
        /// computed from the current items.
        /// </summary>
        public ISessionCalculation ReadScript(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            var readerSettings = SerialisableObject.GetDefaultReadSettings();

            using var s = new StringReader(xml);
            using var serialisation = SerialisationCulture.BeginSerialisation();
            using var r = XmlReader.Create(s, readerSettings);

            r.MoveToContent();
            return ReadScript(r);
        }

        /// <summary>
        /// Chooses the type from the "type" attribute without moving the reader. A missing or
        /// unknown type returns null after skipping the element. Because the factory methods are
        /// used, reading items a, b and c into an empty list gives them orders 0, 1 and 2.
        /// </summary>
        private ISessionCalculation ReadScript(XmlReader reader)
        {
            ISessionCalculation calc;

            var type = reader.GetAttribute("type");
            
            switch (type)
            {
                case "usermember":
                    calc = CreateSessionMember();
                    break;
                case "userset":
                    calc = CreateSessionSet();
                    break;
                case "userscript":
                    calc = CreateSessionScript();
                    break;
                case "userdaxmeasure":
                    calc = CreateSessionDaxMeasure();
                    break;
                default:
                    calc = null;
                    break;
            }

            if (calc == null)
            {
                reader.Skip();
            }
            else
            {
                (calc as IXmlSerializable).ReadXml(reader);
            }
            return calc;
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("connectionsessioncalculations");
            writer.WriteAttributeString("connectionid", ConnectionID.ToString());
            writer.WriteAttributeString("connectiontype", ConnectionType.ToString());
            // Settings is written only when present, so a null Settings round-trips as null.
            Settings?.WriteXml(writer);

            foreach (var e in this)
            {
                (e as IXmlSerializable).WriteXml(writer);
            }
            writer.WriteEndElement();
        }

        public SessionMember CreateSessionMember()
        {
            var m = new SessionMember();
            InitSessionCalc(m);
            return m;
        }
        public SessionSet CreateSessionSet()
        {
            var s = new SessionSet();
            InitSessionCalc(s);
            return s;
        }
        public SessionScript CreateSessionScript()
        {
            var s = new SessionScript();
            InitSessionCalc(s);
            return s;
        }
        public SessionDaxMeasure CreateSessionDaxMeasure()
        {
            var s = new SessionDaxMeasure();
            InitSessionCalc(s);
            return s;
        }

        private void InitSessionCalc(ISessionCalculation calc)
        {
            // The order is the current maximum plus one, not the count. For example, orders {0, 3}
            // give 4, and an empty list gives 0. The value is fixed when the object is created, so
            // creating two items before adding either gives both the same order.
            calc.Order = Count == 0 ? 0 : this.Select(c => c.Order).Max() + 1;
        }
    }
}
