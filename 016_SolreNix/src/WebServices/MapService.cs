/*
 * Two WCF services expose map data to web clients. MapServer builds a folder tree of place-name
 * sets from ~/Xml/Maps.xml and returns empty extension lists. MapService works on a map found
 * through the tab's open workbook. It returns the markers inside a rectangle as a hand-built JSON
 * string, together with the zoom band they apply to. It also looks up a member's coordinates, and
 * points the markers' info window at a member before rendering that window as HTML or text. Close
 * removes the tab's entry from OpenWorkbooks, which every other MapService operation reads.
 */
using System;
using System.Xml;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Xml.Serialization;
using TalmeVio.Web.Mvc;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.View.Maps;
using TalmeVio.Web.Site.WebControls;
using TalmeVio.Model;
using System.Xml.Schema;
using System.Drawing;
using TalmeVio.Web.Site;

namespace SolreNix.WebServices
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class MapServer : TalmeVio.Web.Site.WebServices.WcfService , IMapServer
    {
        /// <summary>
        /// Loads Maps.xml from disk on every call and returns a new tree. The XPath expects a
        /// polygons element under the document element, holding a folder whose name is 'root'. If
        /// that node is absent, SelectSingleNode returns null and the recursive load throws.
        /// </summary>
        public TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder GetPlaceNameSets(string CompanyName , string CultureName)
        {
            string filepath = System.Web.Hosting.HostingEnvironment.MapPath("~/Xml/Maps.xml");
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.Load(filepath);
            XmlNode rootnode = xDoc.DocumentElement.SelectSingleNode("polygons/folder[@name='root']");

            TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder rootfolder = new TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder("root");

            LoadPlaceNameSets(rootnode, rootfolder);

            return rootfolder;
        }

        /// <summary>
        /// Works depth-first: each child folder is filled recursively before it is attached to its
        /// parent. All folders of a node are added before its files, and document order is kept
        /// within each kind. Every folder and file element needs a name attribute, or
        /// Attributes["name"] is null and .Value throws.
        /// </summary>
        private void LoadPlaceNameSets(XmlNode foldernode , TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder folder)
        {
            XmlNodeList childfolders = foldernode.SelectNodes("folder");
            XmlNodeList childfiles = foldernode.SelectNodes("file");

            foreach (XmlElement childfolder in childfolders)
            {
                TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder newfolder = new TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSetFolder(childfolder.Attributes["name"].Value);
                LoadPlaceNameSets(childfolder , newfolder);
                folder.SubFolders.Add(newfolder);
            }

            foreach (XmlElement childfile in childfiles)
            {
                // The name attribute is both the set's identifier and the resource key for its
                // display text, so a file named X gets TextResources.GetString("X") as its
                // caption.
                TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSet newfile = new TalmeVio.Web.Mvc.Model.Extensions.PlaceNameSet(childfile.Attributes["name"].Value , TalmeVio.Resources.TextResources.GetString(childfile.Attributes["name"].Value));

                folder.Files.Add(newfile);
            }
        }

        /// <summary>
        /// Returns a new empty list on each call, so no marker creator types are reported.
        /// </summary>
        public List<TalmeVio.Web.Mvc.Model.Extensions.MarkerCreatorType> GetMarkerExtensions()
        {
            return new List<TalmeVio.Web.Mvc.Model.Extensions.MarkerCreatorType>();
        }

        /// <summary>
        /// Returns a new empty list on each call, so no info window types are reported.
        /// </summary>
        public List<TalmeVio.Web.Mvc.Model.Extensions.InfoWindowType> GetInfoWindowExtensions()
        {
            return new List<TalmeVio.Web.Mvc.Model.Extensions.InfoWindowType>();
        }

    }

    /// <summary>
    /// The service contract sits directly on the class, so each [OperationContract] method below is
    /// a web operation. Every one of them runs inside a BeginRequest scope and finds its map
    /// through OpenWorkbooks[TabID].
    /// </summary>
    [ServiceContract(Namespace = "TalmeVio")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class MapService : TalmeVio.Web.Site.WebServices.WcfService
    {
        [OperationContract]
        public void Close(Guid TabID)
        {
            using (BeginRequest())
            {
                OpenWorkbooks.Remove(TabID);
            }
        }

        /// <summary>
        /// Carries the HTTP context and culture to the map extension code. This class passes the
        /// type "marker" from FindMembers and "infowin" from GetMarkerInfoWindow.
        /// </summary>
        private class WebInfoWindowContext : TalmeVio.Web.Mvc.Model.Map.IMapExtensionContext
        {
            private Guid TabID;
            private Guid MapID;
            private string Type;

            public WebInfoWindowContext(HttpContext context , CultureInfo currentculture , Guid tabid , Guid mapid , string type)
            {
                this.Context = context;
                this.CurrentCulture = currentculture;
                this.TabID = tabid;
                this.MapID = mapid;
                this.Type = type;
            }

            public HttpContext Context { get; private set; }

            public CultureInfo CurrentCulture { get; private set; }
        }

        /// <summary>
        /// rect holds two corner points, rect[0],rect[1] and rect[2],rect[3], so it needs at least
        /// four values. zoom is passed to MapBuilder and is also used to derive the band of zooms
        /// that share one marker level.
        /// </summary>
        [OperationContract]
        public string FindMembers(Guid TabID , Guid MapID , float[] rect , int zoom)
        {
            using (BeginRequest())
            {
                TalmeVio.Model.Map map = this.OpenWorkbooks[TabID].Book.FindMap(MapID);

                int minzoom = zoom;

                // Walks down from zoom to the nearest zoom that has its own marker level. With
                // levels {5, 10} and zoom 8 it stops at 5. With no level at or below zoom it ends
                // at 0.
                for (; minzoom > 0; minzoom--)
                {
                    if (map.Markers.Levels.ContainsKey(minzoom))
                    {
                        break;
                    }
                }

                int maxzoom = zoom;

                // Walks up until the next zoom has its own marker level, capped at 19. With levels
                // {5, 10} and zoom 8 it stops at 9, so the reported band is 5 to 9.
                for (; maxzoom < 19; maxzoom++)
                {
                    if (map.Markers.Levels.ContainsKey(maxzoom + 1))
                    {
                        break;
                    }
                }

                var ctx = new WebInfoWindowContext(this.Context , CurrentCulture , TabID , MapID , "marker");

                List<TalmeVio.Model.Map.MemberMarker> members = new MapBuilder().FindMembers(DataEngine , map , new PointF(rect[0] , rect[1]) , new PointF(rect[2] , rect[3]) , zoom , ctx);

                StringBuilder result = new StringBuilder();

                // Empty before the first member and a comma after it, so members are separated
                // with no leading or trailing comma.
                string comma = "";

                // JSON is built by hand; lat and lng are formatted with the invariant culture,
                // so their decimal separator is always a dot.
                result.Append("{\"zoom\":" + zoom.ToString() + ",\"minzoom\":" + minzoom.ToString() + ",\"maxzoom\":" + maxzoom.ToString() + ",");
                result.Append("\"members\":[");

                foreach (TalmeVio.Model.Map.MemberMarker member in members)
                {
                    // UniqueName and Caption pass through JavaScriptStringEncode, so quotes or
                    // backslashes in them stay inside the JSON strings.
                    result.Append(comma + "{\"un\":\"" + HttpUtility.JavaScriptStringEncode(member.UniqueName) + "\",\"cap\":\"" + HttpUtility.JavaScriptStringEncode(member.Caption) + "\",\"lat\":" + member.Location.Latitude.ToString(CultureInfo.InvariantCulture) + ",\"lng\":" + member.Location.Longitude.ToString(CultureInfo.InvariantCulture));

                    // The icon object is written only when the member has a marker with a
                    // non-empty image URL. w and h are added only for a non-empty size, otherwise
                    // the icon carries just the url.
                    if (member.Marker != null && !string.IsNullOrEmpty(member.Marker.ImageUrl))
                    {
                        result.Append(",\"icon\":{\"url\":\"" + member.Marker.ImageUrl + "\"");

                        if (member.Marker.Size != System.Drawing.Size.Empty)
                        {
                            result.Append(",\"w\":" + member.Marker.Size.Width.ToString() + ",\"h\":" + member.Marker.Size.Height.ToString());
                        }

                        result.Append("}");
                    }

                    result.Append("}");

                    comma = ",";
                }

                result.Append("]}");

                return result.ToString();
            }
        }


        /// <summary>
        /// Returns three floats: latitude, longitude, and the zoom of the member's marker level.
        /// </summary>
        [OperationContract]
        public float[] GetMemberLocation(Guid TabID , Guid MapID , string UniqueName)
        {
            using (BeginRequest())
            {
                TalmeVio.Model.Map map = this.OpenWorkbooks[TabID].Book.FindMap(MapID);

                // Members outside the hierarchy the markers are built on are rejected, because
                // only that hierarchy's levels name latitude and longitude attributes.
                if (DataEngine.GetMemberProp(map.Connection , UniqueName , "HIERARCHY_UNIQUE_NAME") != map.Markers.Hierarchy)
                {
                    throw new ArgumentException("Member is in wrong hierarchy");
                }

                string level = DataEngine.GetMemberProp(map.Connection , UniqueName , "LEVEL_UNIQUE_NAME");

                // Picks the marker level whose LevelUniqueName equals the member's level. Its
                // attribute names tell which member properties hold the coordinates.
                TalmeVio.Model.Map.MarkerLevel ml = map.Markers.Levels.Values.ToList().Find(ml2 => ml2.LevelUniqueName == level);

                string latstr = DataEngine.GetMemberProp(map.Connection , UniqueName , ml.LatitudeAttribute);
                string lngstr = DataEngine.GetMemberProp(map.Connection , UniqueName , ml.LongitudeAttribute);

                // Convert.ToSingle parses the property strings with the current thread culture.
                return new float[] { Convert.ToSingle(latstr) , Convert.ToSingle(lngstr) , Convert.ToSingle(ml.Zoom) };
            }
        }

        [OperationContract]
        public void SetSlicer(Guid TabID , Guid MapID , string UniqueName)
        {
            using (BeginRequest())
            {
                TalmeVio.Model.Map map = this.OpenWorkbooks[TabID].Book.FindMap(MapID);

                SetSlicer(map , UniqueName);
            }
        }

        /// <summary>
        /// Shared by the SetSlicer operation and GetMarkerInfoWindow. The info window named by the
        /// markers' InfoWindowName gets the member as its slicer on the map's connection.
        /// </summary>
        private void SetSlicer(Map map , string UniqueName)
        {
            map.InfoWindows[map.Markers.InfoWindowName].SetSlicer(DataEngine , map.Connection , UniqueName);
        }

        [OperationContract]
        public string GetMarkerInfoWindow(Guid TabID , Guid MapID , string UniqueName)
        {
            using (BeginRequest())
            {
                TalmeVio.Model.Map map = this.OpenWorkbooks[TabID].Book.FindMap(MapID);

                // Casting through object lets this compile whatever the static type is. At run
                // time the window must implement IWebInfoWindow, or an InvalidCastException is
                // thrown.
                TalmeVio.Web.Mvc.Model.Map.IWebInfoWindow wiw = (TalmeVio.Web.Mvc.Model.Map.IWebInfoWindow)(object)map.InfoWindows[map.Markers.InfoWindowName];

                // The slicer is set before rendering so the window shows data for UniqueName.
                SetSlicer(map , UniqueName);

                var ctx = new WebInfoWindowContext(this.Context , CurrentCulture , TabID , MapID , "infowin");

                object result = wiw.RenderWindow(ctx , DataEngine , map.Connection);

                // RenderWindow's result is mapped by kind: null gives an empty string, a web
                // control gives its rendered HTML, and any other object gives its ToString.
                if (result == null)
                {
                    return "";
                }

                if (result is System.Web.UI.Control)
                {
                    return WebControlMethods.ToHtml((System.Web.UI.Control)result);
                }

                return result.ToString();
            }
        }
    }
}
