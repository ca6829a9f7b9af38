/*
 * Holds plain data shapes read and written as JSON with Newtonsoft.Json: dimension members,
 * subsets, file-system entries, calc-script results and SignalR connection settings. MemberInfo
 * keeps a member's serialized fields and exposes them to query code through explicit IMember<int>
 * members. Fields marked JsonIgnore are not filled by deserialization, so the parent and children
 * links stay null until something sets them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using TalmeVio.Data.MultidimensionalQuery;

namespace TalmeVio.Data.Lordanor
{
    [System.Diagnostics.DebuggerDisplay("{Key} - {Name} ({Caption})")]
    class MemberInfo : IMember<int>
    {
        public int Key;
        public string Name;
        public string Caption;
        public int Level;
        public int? ParentKey;
        public bool IsLeaf;
        public int? Operator;
        public DateTime? StartDate;
        public DateTime? EndDate;
        public bool CanSelect;
        public int? BaseKey;

        /// <summary>
        /// OriginalName, parent and children are skipped by the serializer, while properties is
        /// read and written.
        /// </summary>
        [JsonIgnore]
        public string OriginalName;
        [JsonIgnore]
        public MemberInfo parent;
        [JsonIgnore]
        public List<MemberInfo> children;
        public Dictionary<string, object> properties;

        /// <summary>
        /// Zero-based form of Level, e.g. Level 1 gives LevelNumber 0.
        /// </summary>
        [JsonIgnore]
        public int LevelNumber => Level - 1;

        // interface implementations struggle with the there being different aliases for the return type 
        // and the generic type
        int IMember<int>.Key => this.Key;
        string IMember<int>.Name => this.Name;
        string IMember<int>.Caption => this.Caption;
        IMember<int> IMember<int>.Parent => parent;
        /// <summary>
        /// Interface covariance lets the List&lt;MemberInfo&gt; be returned as
        /// IReadOnlyList&lt;IMember&lt;int&gt;&gt; as the same object; it is null when children was
        /// never set.
        /// </summary>
        System.Collections.Generic.IReadOnlyList<IMember<int>> IMember<int>.Children => children;
        int IMember<int>.LevelNumber => this.LevelNumber;
        Dictionary<string, object> IMember<int>.Properties => properties;
        /// <summary>
        /// Ordering values stored only behind the interface, with no public field on the class.
        /// </summary>
        int IMember<int>.HierarchizeOrder { get ; set ; }
        int IMember<int>.HierarchizePostOrder { get ; set; }

        public override string ToString()
        {
            // e.g. Key 42 with Caption Total prints 42 (Total).
            return $"{Key.ToString()} ({Caption})";
        }
    }

    [System.Diagnostics.DebuggerDisplay("{subsetName}")]
    class SubsetInfo
    {
        public string dimensionName;
        public string hierarchyName;
        public string subsetName;
        public string[] members;
    }

    [System.Diagnostics.DebuggerDisplay("{name} - {fullPath}")]
    class FileSystemObject
    {
        public FileSystemObject[] folderContent;
        public int textContentSize;
        public int binaryContentSize;
        public int id;
        public bool isGlobal;
        public string name;
        public string path;
        public bool isRoot;
        public int parentId;
        public string lastModified;
        public int objectRights;
        public int folderRights;
        public string fullPath;
        public FileSystemType objectType;
    }

    public class CalcScriptResult
    {
        public string BatchId;
    }

    public class SignalRConnfig
    {
        public string url;
        public string token;
    }
}
