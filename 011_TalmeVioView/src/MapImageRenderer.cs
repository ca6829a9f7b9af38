/*
 * Builds a printable bitmap from one or more map images fetched from the Google Static Maps API,
 * drawing each place as a marker dot or as its place-code polygons. The constructor can load
 * polygon outlines and centre points for the active overlay's place codes from a script file. It
 * encodes each outline once and caches both by place code. GetImage serialises the map through
 * MapSerialiser and builds a shared base URL. It then adds per-place path parameters for each map
 * entry, downloads each image, and lays the images out left to right in wrapping rows under their
 * titles.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TalmeVio.Extensions;

namespace TalmeVio.View
{
    public class MapImageRenderer
    {
        private readonly Model.Map _map;
        private readonly CultureInfo _culture;
        private readonly int _dpi;
        private readonly float _ptToPx;
        private readonly bool _useDefaultCredentialsForProxy;
        /// <summary>
        /// Pre-encoded polyline strings for each place code, one per polygon, filled only by the
        /// constructor.
        /// </summary>
        private readonly Dictionary<string, List<string>> _placecodePolygons;
        /// <summary>
        /// Centre point for each place code, used for markers when a place has no usable
        /// coordinates of its own.
        /// </summary>
        private readonly Dictionary<string, MapPoint> _placecodeCentres;
        /// <summary>
        /// Horizontal margin in points, applied on both sides of each map image.
        /// </summary>
        private const int XSpacing = 5;
        private const int YSpacing = 8;

        private readonly string _mapkey;
        /// <summary>
        /// Cap on the unsigned request path; places whose paths would push it past this are not
        /// added.
        /// </summary>
        private const int MaxRequestLength = 7000;
        
        public MapImageRenderer(Model.Map map, CultureInfo culture, int dpi, string mappath, string mapkey, bool useDefaultCredentialsForProxy)
        {
            _map = map;
            _culture = culture;
            _dpi = dpi;
            // Converts points to pixels at 72 points per inch, e.g. 144 dpi gives 2 pixels per
            // point.
            _ptToPx = dpi / 72f;
            _placecodePolygons = new Dictionary<string, List<string>>();
            _placecodeCentres = new Dictionary<string, MapPoint>();
            _mapkey = mapkey;
            _useDefaultCredentialsForProxy = useDefaultCredentialsForProxy;
            var overlay = map.ActiveOverlay;
            // With no active overlay the null-conditional yields null and the ?? false skips
            // loading entirely.
            if (!overlay?.PlaceCodeSet.IsNullOrEmpty() ?? false)
            {
                var poly = File.ReadAllText(mappath + '\\' + overlay.PlaceCodeSet + ".js");
                // Keeps only the text from the first '{' to the last '}', dropping any script
                // wrapper so the rest parses as JSON.
                poly = poly.Substring(poly.IndexOf('{'));
                poly = poly.Substring(0, poly.LastIndexOf('}') + 1);
                dynamic jstuff = JsonConvert.DeserializeObject(poly);
                foreach (var place in jstuff.places)
                {
                    string key = place.Value.key;
                    var polysstr = new List<string>();
                    // Each polygon is a flat array alternating latitude and longitude, e.g. [51.5,
                    // -0.1, 51.6, -0.2] gives two points.
                    foreach (var polys in place.Value.polys)
                    {
                        var points = new List<MapPoint>();
                        var odd = false;
                        decimal lat = 0;
                        foreach (var poly2L in polys)
                        {
                            if (odd)
                                points.Add(new MapPoint { Latitude = lat, Longitude = (decimal)poly2L });
                            else
                                lat = (decimal)poly2L;
                            odd = !odd;
                        }
                        // The overlay's print sample rate thins the outline before encoding,
                        // keeping request URLs shorter.
                        polysstr.Add(EncodePolygonPoints(points, map.Polygons.PrintSampleRate));
                    }
                    // Dictionary.Add throws if the file repeats a place key, which aborts
                    // construction.
                    _placecodePolygons.Add(key, polysstr);
                    // center holds latitude at index 0 and longitude at index 1.
                    _placecodeCentres.Add(key, new MapPoint { Latitude = place.Value.center[0], Longitude = place.Value.center[1] });
                }
            }
        }

        /// <summary>
        /// Produces the encoded polyline text read by the enc: path parameter. Each coordinate is
        /// scaled by 1e5 and sent as a difference from the previous kept point, starting from zero.
        /// With sampleRate 3 and 10 points, only indices 0, 3, 6 and 9 are encoded.
        /// </summary>
        private static string EncodePolygonPoints(IList<MapPoint> points, int sampleRate = 1)
        {
            sampleRate = Math.Max(sampleRate, 1);
            var result = new StringBuilder();
            Action<int> encode = diff =>
            {
                // Zigzag step: left shift by one, inverted for negatives, so -3 becomes -6 and
                // then 5.
                var shifted = diff << 1;
                if (diff < 0)
                {
                    shifted = ~shifted;
                }
                int rem = shifted;
                // Emits 5-bit groups from the low end, setting bit 32 on all but the last. For
                // diff 100, shifted is 200, giving (32|8)+63 = 'g', then 6+63 = 'E', so "gE".
                while (rem >= 32)
                {
                    result.Append((char)((32 | (rem & 31)) + 63));
                    rem >>= 5;
                }
                result.Append((char)(rem + 63));
            };
            var lastLat = 0;
            var lastLng = 0;

            for (var i = 0; i < points.Count; i += sampleRate)
            {
                var point = points[i];
                var lat = (int)Math.Round(point.Latitude * 1E5M);
                var lng = (int)Math.Round(point.Longitude * 1E5M); ;

                encode(lat - lastLat);
                encode(lng - lastLng);

                lastLat = lat;
                lastLng = lng;
            }
            return result.ToString();
        }

        /// <summary>
        /// Formats as 0xRRGGBBAA, so opaque red becomes 0xFF0000FF.
        /// </summary>
        private static string ToHexString(Color c)
        {
            return string.Format("0x{0:X2}{1:X2}{2:X2}{3:X2}", c.R, c.G, c.B, c.A);
        }

        public Bitmap GetImage()
        {
            // Page size in pixels, e.g. 300 pt at 144 dpi is 600 px wide.
            var b = new Bitmap((int)(_map.Width * _ptToPx), (int)(_map.Height * _ptToPx));
            using (var g = Graphics.FromImage(b))
            {
                using (var p = new Pen(_map.BorderColor, _ptToPx))
                    g.DrawRectangle(p, 0, 0, b.Width - _ptToPx, b.Height - _ptToPx);
                var ms = new MapSerialiser(_map, _culture);
                var result = ms.GetJsonFromRange();
                dynamic jmap = JsonConvert.DeserializeObject(result.Json);
                SizeF size;
                if (_map.AutoSize)
                    size = ms.GetMapSize(result, _dpi);
                else
                    size = new SizeF(_map.MapWidth, _map.MapHeight);

                // Each image loses the side margins in width and a 16-point title band in height.
                // A 200 pt wide map at 72 dpi becomes 190 px.
                var size2 = new SizeF((size.Width - XSpacing * 2) * _ptToPx, (size.Height - 16) * _ptToPx);
                var urlbase = "/maps/api/staticmap?size=%mapwidth%x%mapheight%";
                float? useLat = _map.Center.Latitude;
                float? useLong = _map.Center.Longitude;
                int? useZoom = _map.Zoom;
                // Dropping centre and zoom lets the service fit the view to the supplied paths.
                if (_map.StartupViewType == Model.Map.StartupViewTypes.ZoomToFit || _map.ZoomToFitRange != null)
                {
                    useLat = null;
                    useLong = null;
                    useZoom = null;
                }
                if (useLat.HasValue && useLong.HasValue)
                {
                    urlbase += "&center=" + useLat.Value.ToString(CultureInfo.InvariantCulture) + "," + useLong.Value.ToString(CultureInfo.InvariantCulture);
                }
                if (useZoom.HasValue)
                {
                    urlbase += "&zoom=" + useZoom.Value.ToString(CultureInfo.InvariantCulture);
                }
                // Placeholders are filled once. Every map entry copies this base and only adds its
                // own paths.
                urlbase = urlbase.Replace("%mapheight%", ((int)size2.Height).ToString(CultureInfo.InvariantCulture))
                    .Replace("%mapwidth%", ((int)size2.Width).ToString(CultureInfo.InvariantCulture));

                var tx = XSpacing * _ptToPx;
                var ty = 16 * _ptToPx;
                foreach (var map in jmap.maps)
                {
                    var urlbase2 = new StringBuilder(urlbase);
                    foreach (var place in map.places)
                    {
                        string polys = null;
                        // place.color is an OLE colour integer, converted back to a Color.
                        var color = ColorTranslator.FromOle((int)place.color); ;
                        if (_map.Markers.MarkerShape == Model.Map.MarkerInfo.MarkerShapes.Circle)
                            color = Color.FromArgb(50, color);
                        if (_map.Markers.Enabled)
                        {
                            var lat = place.lat;
                            var lng = place.lng;
                            string placecode = (string)place.pc;
                            MapPoint point = null;
                            // A latitude or longitude of zero counts as missing, and the
                            // place-code centre is used instead.
                            if (lat != null && lng != null && lat != 0 && lng != 0)
                            {
                                point = new MapPoint { Latitude = lat, Longitude = lng };
                            }
                            else if (placecode != null)
                            {
                                _placecodeCentres.TryGetValue(placecode, out point);
                            }

                            if (point != null)
                            {
                                // A two-point path only 0.00001 degrees long renders as a dot
                                // whose diameter is the line weight, taken from place.size.
                                var points = new[] { point, new MapPoint { Latitude = point.Latitude, Longitude = point.Longitude + 0.00001M } };
                                polys = "&path=color:" + ToHexString(color) + "|weight:" + place.size + "|enc:" + EncodePolygonPoints(points);
                            }
                        }
                        else
                        {
                            // Polygon fill takes its alpha from the overlay setting and keeps the
                            // place colour for the outline.
                            var fillcolor = Color.FromArgb(_map.Polygons.FillAlpha, color);
                            var placecode = (string)place.pc;
                            if (placecode != null && _placecodePolygons.ContainsKey(placecode))
                            {
                                polys = null;
                                foreach (var poly in _placecodePolygons[placecode])
                                    polys += "&path=color:" + ToHexString(color) + "|fillcolor:" + ToHexString(fillcolor)
                                        + "|weight:1|enc:" + poly;
                            }
                        }
                        if (polys != null)
                        {
                            // Stops adding places for this map once the next path would exceed the
                            // length cap, so later places in the list are omitted from that image.
                            if (urlbase2.Length + polys.Length > MaxRequestLength)
                                break;
                            urlbase2.Append(polys);
                        }
                    }
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            if (_useDefaultCredentialsForProxy)
                            {
                                if (wc.Proxy != null)
                                {
                                    // Only replaces credentials on the proxy the WebClient already
                                    // has.
                                    wc.Proxy.Credentials = CredentialCache.DefaultCredentials;
                                }
                            }

                            // The API key is added to the request before download. Any failure here
                            // or in decoding skips this map's tile and title, and the next map
                            // takes its place.
                            var download = wc.DownloadData(GoogleMapExtensions.SignGoogleRequest("https://maps.googleapis.com", urlbase2.ToString(), _mapkey));
                            using (var ms2 = new MemoryStream(download))
                            {
                                using (var f = Image.FromStream(ms2))
                                {
                                    using (var fo = new Font("Verdana", 8 * _ptToPx, GraphicsUnit.Pixel))
                                    {
                                        string title = map.name;
                                        var measure = g.MeasureString(title, fo);
                                        // The title is centred over the image slot, starting 9
                                        // points above the image top.
                                        g.DrawString(title, fo, Brushes.Black, new RectangleF(tx + size2.Width / 2 - measure.Width / 2, ty - 9 * _ptToPx, size2.Width, 20 * _ptToPx));
                                    }
                                    g.DrawImage(f, new RectangleF(tx, ty, size2.Width, size2.Height));
                                    // Advances by the image width plus a 5-point gap. It wraps to
                                    // a new row when the next image would not fit within the
                                    // bitmap width.
                                    tx += size2.Width + 5 * _ptToPx;
                                    if (tx + size2.Width + 5 * _ptToPx > b.Width)
                                    {
                                        tx = 5 * _ptToPx;
                                        ty += size2.Height + 8 * _ptToPx;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            // The caller receives the bitmap undisposed and is responsible for it.
            return b;
        }
    }
}
