using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;

namespace TalmeVio.WebServiceClient
{
    /// <summary>
    /// Looks up the latitude and longitude of place names with the licensed map provider's geocoding service
    /// (GOOGLE or BING, the licence's map type).
    /// </summary>
    public static class MapExtensions
    {
        /// <summary>
        /// Geocodes each location in turn, reporting progress on the worker and stopping when it is cancelled. A
        /// location that is empty or not found gives a null entry.
        /// </summary>
        public static Tuple<double, double>[] GeocodeLocations(string mapType, string apiKey, string region, CultureInfo culture, string[] locations, BackgroundWorker worker)
        {
            // The array has one slot per location. Slots for blank or unfound locations stay null.
            var results = new Tuple<double, double>[locations.Length];
            // One client is reused for every request. UTF-8 decoding keeps non-ASCII place names
            // in the responses intact.
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
            {
                for (int i = 0; i < locations.Length; i++)
                {
                    // Cancelling returns null for the whole run, so results already found are
                    // dropped.
                    if (worker != null && worker.CancellationPending)
                        return null;
                    if (!string.IsNullOrWhiteSpace(locations[i]))
                        results[i] = Geocode(client, mapType, apiKey, region, culture, locations[i]);
                    // The product is taken before dividing so the percentage is not truncated to
                    // zero. For example, 3 locations report 33, 66 and then 100.
                    worker?.ReportProgress((i + 1) * 100 / locations.Length);
                }
            }
            return results;
        }

        static Tuple<double, double> Geocode(WebClient client, string mapType, string apiKey, string region, CultureInfo culture, string location)
        {
            string query = Uri.EscapeDataString(location);
            // A null culture sends an empty language parameter.
            string lang = culture?.Name ?? "";
            // The provider name is case-insensitive. An unknown name throws only once a non-blank
            // location reaches this point.
            switch ((mapType ?? "").ToUpperInvariant())
            {
                case "GOOGLE":
                    {
                        string url = "https://maps.googleapis.com/maps/api/geocode/json?address=" + query + "&language=" + lang
                            + (string.IsNullOrEmpty(region) ? "" : "&region=" + Uri.EscapeDataString(region))
                            + GoogleMapExtensions.GetApiKeyQueryStringParameter(apiKey);
                        var json = JObject.Parse(client.DownloadString(url));
                        var loc = json["results"]?.First?["geometry"]?["location"];
                        // Only the first match is used.
                        return loc == null ? null : Tuple.Create((double)loc["lat"], (double)loc["lng"]);
                    }
                case "BING":
                    {
                        string url = "https://dev.virtualearth.net/REST/v1/Locations?query=" + query + "&culture=" + lang
                            + "&key=" + Uri.EscapeDataString(apiKey ?? "");
                        var json = JObject.Parse(client.DownloadString(url));
                        var coords = json["resourceSets"]?.First?["resources"]?.First?["point"]?["coordinates"];
                        // The point is given as latitude then longitude, so Item1 is the latitude
                        // for both providers.
                        return coords == null ? null : Tuple.Create((double)coords[0], (double)coords[1]);
                    }
                default:
                    throw new NotSupportedException("Unknown map provider: " + mapType);
            }
        }
    }
}
