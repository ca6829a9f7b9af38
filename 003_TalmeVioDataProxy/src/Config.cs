/*
 * Loads one shared configuration from an XML file that sits beside the executing assembly and
 * exposes it through Instance. The static constructor resolves the logger, creates the instance
 * and reads the file while a custom unknown-element reader is in scope. Any exception there is
 * caught and passed to the logger, so Instance may hold only what was read before the failure.
 * ReadXml hands each recognised child element to the matching server section. CreateDataEngine
 * gives callers an engine for a given culture with the standard providers already registered.
 */
#region "Using directives"

using System;
using System.IO;
using System.Reflection;
using System.Xml;

using TalmeVio.Data.Proxy.Connections;
using TalmeVio.Xml;
using TalmeVio.Xml.Serialization;
using TalmeVio;
using TalmeVio.Data.Providers;
using System.Globalization;
using TalmeVio.Data.Access;

#endregion

namespace TalmeVio.Data.Proxy
{
    class Config : SerialisableObject
    {
        //        Static    Member data
        private static readonly TalmeVioLogger _logger;
        /// <summary>
        /// Cached result of ConfigFilePath, worked out on first use and then reused.
        /// </summary>
        private static string m_ConfigFilePath;

        //        Constructor / Destructor

        public Config()
        {
            // Both sections are created up front, so they are never null even when the file lacks
            // the matching element.
            MultidimensionalServer = new Connections.MultidimensionalServer();
            RelationalServer = new Connections.RelationalServer();
        }

        //        Static    Properties
        public static Config Instance { get; private set; }

        //        Properties
        # region MultidimensionalServer

        //        Retrieves/sets    the    MultidimensionalServer value.
        public Connections.MultidimensionalServer MultidimensionalServer { get; private set; }

        #endregion

        #region RelationalServer

        //        Retrieves/sets    the    RelationalServer value.
        public Connections.RelationalServer RelationalServer { get; private set; }

        # endregion

        //        Member    functions
        public DataEngine CreateDataEngine(CultureInfo currentCulture)
        {
            DataEngine de = ServiceProvider.Current.GetInstance<DataEngine>(ServiceProvider.TypedParameter.Create<CultureInfo>(currentCulture));
            // Providers are registered before the engine is returned, so callers receive an engine
            // that is ready to use.
            StandardDataProviders.Register(de);
            return de;
        }

        //        Static    Functions
        static Config()
        {
            try
            {
                _logger = ServiceProvider.Current.GetInstance<TalmeVioLogger>();
                Config.Instance = new Config();
                // The custom reader is active only for this LoadXml call, because the using block
                // ends right after it.
                using (new UnknownElementReader(DefaultUnknownElementReader.ReadCustomXml))
                    Config.Instance.LoadXml(Config.ConfigFilePath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Static constructor TalmeVio.Data.Proxy.Config failed.");
            }
        }

        //        Internal
        internal static string ConfigFilePath
        {
            get
            {
                if (m_ConfigFilePath == null)
                {
                    m_ConfigFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase) + "\\TalmeVio.Data.Proxy.xml";
                    if (m_ConfigFilePath.StartsWith(@"file:\"))
                    {
                        m_ConfigFilePath = m_ConfigFilePath.Substring(@"file:\".Length);
                    }
                }
                return m_ConfigFilePath;
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            throw new NotImplementedException();
        }

        public override void ReadXml(XmlReader reader)
        {
            // The reader must be positioned on the config element when this is called.
            if (reader.LocalName != "config")
                throw new Exception("Unexpected Node");

            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.Read();
            do
            {
                // The loop ends only on the closing config tag, which is read past. Each section's
                // ReadXml is expected to move the reader on, and unknown nodes are skipped so the
                // loop keeps advancing.
                switch (reader.LocalName)
                {
                    case "config":
                        reader.Read();
                        return;
                    case "multidimensionalserver":
                        this.MultidimensionalServer.ReadXml(reader);
                        break;
                    case "relationalserver":
                        this.RelationalServer.ReadXml(reader);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }
            while (true);
        }
    }
}
