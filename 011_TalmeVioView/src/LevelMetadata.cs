/*
 * Holds an immutable snapshot of one hierarchy level: unique name, caption, owning hierarchy,
 * member cardinality and level number. It exposes the level number as its ordinal, so levels sort
 * in cube-defined order by depth.
 */
using System.Collections.Generic;
using TalmeVio.View;

namespace TalmeVio.View
{
    public class LevelMetadata : IOrderedMetadata
    {
        private readonly string _uniqueName;
        private readonly string _caption;
        private readonly int _childCount;
        private readonly int? _number;
        private readonly string _hierarchyUniqueName;

        public string UniqueName { get { return _uniqueName; } }
        public string Caption { get { return _caption; } }
        public int ChildCount { get { return _childCount; } }
        public int? Number { get { return _number; } }
        public string HierarchyUniqueName { get { return _hierarchyUniqueName; } }

        internal LevelMetadata(Dictionary<string, string> metadata)
        {
            if (!metadata.TryGetValue("LEVEL_UNIQUE_NAME", out _uniqueName))
            {
                _uniqueName = string.Empty;
            }

            if (!metadata.TryGetValue("LEVEL_CAPTION", out _caption))
            {
                _caption = string.Empty;
            }

            if (!metadata.TryGetValue("HIERARCHY_UNIQUE_NAME", out _hierarchyUniqueName))
            {
                _hierarchyUniqueName = string.Empty;
            }

            // ChildCount is taken from LEVEL_CARDINALITY and stays 0 when the value is missing or
            // unparseable. Number, by contrast, stays null.
            if (metadata.TryGetValue("LEVEL_CARDINALITY", out string sValue) && int.TryParse(sValue, out int iValue))
            {
                _childCount = iValue;
            }

            if (metadata.TryGetValue("LEVEL_NUMBER", out sValue) && int.TryParse(sValue, out iValue))
            {
                _number = iValue;
            }
        }

        public static implicit operator LevelMetadata(Dictionary<string, string> metadata)
        {
            return new LevelMetadata(metadata);
        }

        /// <summary>
        /// Explicit interface implementation: sorting sees Number as the ordinal, and a null Number
        /// sorts as 0 in cube-defined order.
        /// </summary>
        int? IOrderedMetadata.Ordinal
        {
            get
            {
                return this.Number;
            }
        }
    }
}
