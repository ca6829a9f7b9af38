/*
 * Loads an embedded JSON table of cubes, each mapping names to integers, and inverts it so every
 * column name lists the cubes containing it. ReadCubes yields the shape GetConcepts takes as its
 * cubes argument, and the integer values play no part in the inversion.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TalmeVio.Data.Google.Analytics
{
    class JsonUtils
    {
        internal Dictionary<string, Dictionary<string, int>> ReadCubes()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "TalmeVio.Data.Sql.Google.Analytics.cubes.json";

            // If no resource has this exact name the stream is null, and the StreamReader
            // constructor throws ArgumentNullException.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            using (JsonTextReader textReader = new JsonTextReader(reader))
            {
                JsonSerializer jsonSerializer = new JsonSerializer();
                return jsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(textReader);
            }
        }

        internal Dictionary<string, HashSet<string>> GetConcepts(List<Dictionary<string, string>> columns, Dictionary<string, Dictionary<string, int>> cubes)
        {
            Dictionary<string, HashSet<string>> conceptsByDimension = new Dictionary<string, HashSet<string>>();

            // Each column needs an XL3_COLUMN_NAME entry, and a repeated name throws because Add
            // rejects duplicate keys.
            foreach (var column in columns)
            {
                // replacing the colon with a dot fails, because of ga:organicSearches (a metric)
                conceptsByDimension.Add(column["XL3_COLUMN_NAME"], new HashSet<string>());
            }

            foreach (var cube in cubes)
            {
                foreach (var pair in cube.Value)
                {
                    HashSet<string> concepts;
                    // Cube entries matching no column are skipped, and columns found in no cube
                    // keep an empty set; for example, cubes A and B both holding ga:users give
                    // ga:users → {A, B}.
                    if (conceptsByDimension.TryGetValue(pair.Key, out concepts))
                    {
                        concepts.Add(cube.Key);
                    }
                }
            }
            return conceptsByDimension;
        }
    }
}
