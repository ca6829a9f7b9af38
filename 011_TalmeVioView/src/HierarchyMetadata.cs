/*
 * Holds an immutable snapshot of one hierarchy row, including its dimension, ordinal, origin and
 * whether it is its dimension's default hierarchy. Missing strings become empty, except the
 * description, which may stay null. The numeric fields are null unless their value parses as an
 * integer.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalmeVio.View
{
    public class HierarchyMetadata : IOrderedMetadata, IDisplayFolderedMetadata
    {
        private readonly string _uniqueName;
        private readonly string _caption;
        private readonly string _description;
        private readonly string _displayFolder;
        private readonly string _dimensionUniqueName;
        private readonly int? _ordinal;
        private readonly int? _origin;
        private readonly bool _isDefaultHierarchy;

        public string UniqueName { get { return _uniqueName; } }
        public string Caption { get { return _caption; } }
        public string Description { get { return _description; } }
        public string DisplayFolder { get { return _displayFolder; } }
        public string DimensionUniqueName { get { return _dimensionUniqueName; } }
        public int? Ordinal { get { return _ordinal; } }
        public int? Origin { get { return _origin; } }
        public bool IsDefaultHierarchy { get { return _isDefaultHierarchy; } }

        internal HierarchyMetadata(Dictionary<string, string> metadata, string defaultHierarchyUniqueName)
        {
            if (!metadata.TryGetValue("HIERARCHY_UNIQUE_NAME", out _uniqueName))
            {
                _uniqueName = string.Empty;
            }

            // Ordinal string equality with the name passed in by the caller. With a null default,
            // as the implicit conversion supplies, this is false unless the row itself holds a
            // null unique name.
            _isDefaultHierarchy = _uniqueName == defaultHierarchyUniqueName;

            if (!metadata.TryGetValue("HIERARCHY_CAPTION", out _caption))
            {
                _caption = string.Empty;
            }

            // Unlike caption, a key present with a null value is also replaced by an empty string.
            if (!metadata.TryGetValue("HIERARCHY_DISPLAY_FOLDER", out _displayFolder) || _displayFolder == null)
            {
                _displayFolder = string.Empty;
            }

            if (!metadata.TryGetValue("DIMENSION_UNIQUE_NAME", out _dimensionUniqueName))
            {
                _dimensionUniqueName = string.Empty;
            }

            metadata.TryGetValue("DESCRIPTION", out _description);

            // sValue and iValue are reused for the origin parse below.
            if (metadata.TryGetValue("HIERARCHY_ORDINAL", out string sValue) && int.TryParse(sValue, out int iValue))
            {
                _ordinal = iValue;
            }

            if (metadata.TryGetValue("HIERARCHY_ORIGIN", out sValue) && int.TryParse(sValue, out iValue))
            {
                _origin = iValue;
            }
        }

        /// <summary>
        /// Has no default hierarchy to compare against, so IsDefaultHierarchy comes out false for
        /// rows with a non-null unique name.
        /// </summary>
        public static implicit operator HierarchyMetadata(Dictionary<string, string> metadata)
        {
            return new HierarchyMetadata(metadata, null);
        }
    }
}
