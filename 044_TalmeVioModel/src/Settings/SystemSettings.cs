/*
 * Holds the screen resolution and derives point and pixel conversion factors from it, using 72
 * points per inch. It also keeps a list of recently used web servers that serialises to XML.
 * RecentWebServers adds lookup, add, insert and removal by URL on top of its base list, comparing
 * URLs case-insensitively.
 */
namespace TalmeVio.Model.Settings
{
    public class SystemSettings
    {
        public SystemSettings(float dpiX, float dpiY)
        {
            DpiX = dpiX;
            DpiY = dpiY;
        }

        public float DpiX { get; private set; }
        public float DpiY { get; private set; }

        /// <summary>
        /// Points per pixel: at 96 DPI this is 72 / 96 = 0.75. A DPI of zero gives infinity rather
        /// than an exception, because this is float division.
        /// </summary>
        public float XUnitScaling { get { return 72F / DpiX; } }
        public float YUnitScaling { get { return 72F / DpiY; } }

        /// <summary>
        /// Pixels per point, the reciprocal of the scaling above. At 96 DPI it is 96 / 72 ≈ 1.333,
        /// so a 12-point size spans 16 pixels.
        /// </summary>
        public float PointToPixelRatioX { get { return DpiX / 72F; } }
        public float PointToPixelRatioY { get { return DpiY / 72F; } }
    }

    public class RecentWebServer : TalmeVio.Xml.Serialization.SerialisableObject
    {
        public string URL { get; set; }
        public bool   IsSharePoint { get; set; }

        public RecentWebServer()
        {
        }

        public RecentWebServer(string url)
        {
            URL = url;
            IsSharePoint = false;
        }

        /// <summary>
        /// Runs the url constructor first, which sets IsSharePoint to false, and then overrides it.
        /// </summary>
        public RecentWebServer(string url, bool isSharepoint) : this(url)
        {
            IsSharePoint = isSharepoint;
        }

        public override string ToString()
        {
            return URL;
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement("recentwebserver");
            writer.WriteElementString("url", URL);
            // bool.ToString writes True or False, and ReadXml turns the text back through IsTrue.
            writer.WriteElementString("issharepoint", IsSharePoint.ToString());
            writer.WriteEndElement();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.LocalName != "recentwebserver")
            {
                throw new System.Exception("Unexpected Node");
            }
            // There is no attribute loop here, so IsEmptyElement is read straight off the element.
            // An empty element leaves URL and IsSharePoint unchanged.
            if( reader.IsEmptyElement )
            {   // Must not skip an empty element, doesn't advance the read pointer
                reader.Read();
                return;
            }

            reader.Read();
            while (true)
            {
                // Children may come in any order. Unknown ones are skipped, and the loop ends at
                // the closing recentwebserver tag.
                switch(reader.LocalName)
                {
                    case "recentwebserver":
                        reader.Read();
                        return;     // Done!
                    case "url":
                        URL = reader.ReadElementContentAsString();
                        continue;
                    case "issharepoint":
                        IsSharePoint = IsTrue(reader.ReadElementContentAsString());
                        continue;
                    default:
                        reader.Skip();
                        break;
                }
            }
        }
    }

    public class RecentWebServers : TalmeVio.Xml.Serialization.SerialisableObjectCollection<RecentWebServer>
    {
        public RecentWebServers() : base("webservers")
        {
        }

        /// <summary>
        /// Compares lower-cased URLs, so "ABC" matches "abc". A null url, or a stored entry with a
        /// null URL, throws.
        /// </summary>
        public bool Contains(string url)
        {
            return this.Exists((ws) => { return ws.URL.ToLower() == url.ToLower(); });
        }

        /// <summary>
        /// Adds without checking Contains, so the same URL can be listed twice.
        /// </summary>
        public RecentWebServer Add(string url)
        {
            return Add(url, false);
        }

        public RecentWebServer Add(string url, bool isSharepoint)
        {
            RecentWebServer server = new RecentWebServer(url, isSharepoint);
            Add(server);
            return server;
        }

        public RecentWebServer Insert(int index, string url, bool isSharepoint)
        {
            RecentWebServer server = new RecentWebServer(url, isSharepoint);
            Insert(index, server);
            return server;
        }

        /// <summary>
        /// Removes every entry whose URL matches case-insensitively, so duplicates are removed too.
        /// </summary>
        public void Remove(string url)
        {
            this.RemoveAll((ws) => { return ws.URL.ToLower() == url.ToLower(); });
        }
    }
}
