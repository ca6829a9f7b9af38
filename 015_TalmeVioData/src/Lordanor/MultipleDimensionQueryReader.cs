/*
 * Walks one JSON stream that holds one array per requested hierarchy. For each array it hands the
 * shared reader to a DimensionQueryReader and collects that reader's HierarchyMembers. Read and
 * ReadToFlatList share one loop and differ only in which read the inner reader runs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.Lordanor
{
    /// <summary>
    /// Maps the JSON returned in member selection queries to the internal MemberInfo structure
    /// and to return member properties
    /// </summary>
    class MultipleDimensionQueryReader
    {

        DataAccessor _accessor;
        Connection _conn;
        List<string> _hierarchies;
        JsonTextReader _reader;

        /// <summary>
        /// Results are appended, so a second call adds to earlier entries instead of replacing
        /// them.
        /// </summary>
        public List<HierarchyMembers> HierarchyMembers { get; private set; } = new List<HierarchyMembers>();

        public MultipleDimensionQueryReader(DataAccessor accessor, Connection conn, List<string> hierarchies, JsonTextReader reader)
        {
            _accessor = accessor;
            _conn = conn;
            _hierarchies = hierarchies;
            _reader = reader;
        }

        internal void Read()
        {
            Read(false);
        }  

        internal void ReadToFlatList()
        {
            Read(true);
        }  

        private void Read(bool readFlatList)
        {
            int hierarchyCount = 0;

            if (_reader.Read())
            {
                // The i-th array pairs with the i-th hierarchy name. The loop stops once every
                // name has a result, or when the inner reader leaves a token that is neither an
                // array start nor an array end. An empty stream leaves the list empty.
                while (hierarchyCount < _hierarchies.Count && (_reader.TokenType == JsonToken.StartArray || _reader.TokenType == JsonToken.EndArray))
                {
                    var r = new DimensionQueryReader(_accessor, _conn, _hierarchies[hierarchyCount], _reader);
                    if (readFlatList)
                    {
                        r.ReadToFlatList();
                    }
                    else
                    {
                        r.Read();
                    }

                    HierarchyMembers.Add(r.HierarchyMembers);
                    ++hierarchyCount;
                }
            }
        }
    }
}
