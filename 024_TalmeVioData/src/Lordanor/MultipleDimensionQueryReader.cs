/*
 * Reads a JSON stream holding one array per requested hierarchy, in the order of the hierarchy
 * list, and collects one HierarchyMembers result per array. Read and ReadToFlatList share one
 * private loop. That loop hands the shared reader to a DimensionQueryReader for each hierarchy in
 * turn and picks its flat or normal mode.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TalmeVio.Data.Lordanor {
  class MultipleDimensionQueryReader {
    readonly LordanorDataAccessor _accessor;
    readonly Connection _conn;
    readonly List<string> _hierarchies;
    readonly JsonTextReader _reader;
    public List<HierarchyMembers> HierarchyMembers { get; private set; } = new List<HierarchyMembers>();
    public MultipleDimensionQueryReader (
      LordanorDataAccessor accessor,
      Connection conn,
      List<string> hierarchies,
      JsonTextReader reader
      ) {
      _accessor = accessor;
      _conn = conn;
      _hierarchies = hierarchies;
      _reader = reader;
    }
    internal void Read () {
      Read(false);
    }
    internal void ReadToFlatList() {
      Read(true);
    }
    void Read(bool readFlatList) {
      int dimIndex = 0;
      // An empty stream returns at once and leaves HierarchyMembers empty.
      if (!_reader.Read()) return;
      
      // Arrays are paired with hierarchies by position. The loop stops when the hierarchies run
      // out or when the current token is neither StartArray nor EndArray.
      while (dimIndex < _hierarchies.Count && (_reader.TokenType == JsonToken.StartArray || _reader.TokenType == JsonToken.EndArray)) {
        DimensionQueryReader read = new(_accessor, _conn, _hierarchies[dimIndex], _reader);
        if (readFlatList) read.ReadToFlatList(); else read.Read();
        HierarchyMembers.Add(read.HierarchyMembers);
        dimIndex++;
      }
    }
  }
}
