/*
 * Holds an immutable snapshot of one dimension row: unique name, caption, description, ordinal and
 * display folder. A missing name or caption becomes an empty string, a missing description stays
 * null, and the ordinal is set only when it parses as an integer. A row never supplies a display
 * folder; only the copy constructor assigns one.
 */
using System.Collections.Generic;

namespace TalmeVio.View
{
    public class DimensionMetadata : IOrderedMetadata, IDisplayFolderedMetadata
    {
        private readonly string _uniqueName;
        private readonly string _caption;
        private readonly string _description;
        private readonly string _displayFolder;
        private readonly int? _ordinal;

        public string UniqueName { get { return _uniqueName; } }
        public string Caption { get { return _caption; } }
        public string Description { get { return _description; } }
        public string DisplayFolder { get { return _displayFolder; } }
        public int? Ordinal { get { return _ordinal; } }

        internal DimensionMetadata(Dictionary<string, string> metadata)
        {
            // On a miss, TryGetValue writes null to the field, so the empty-string fallback has to
            // follow.
            if (!metadata.TryGetValue("DIMENSION_UNIQUE_NAME", out _uniqueName))
            {
                _uniqueName = string.Empty;
            }

            if (!metadata.TryGetValue("DIMENSION_CAPTION", out _caption))
            {
                _caption = string.Empty;
            }

            metadata.TryGetValue("DESCRIPTION", out _description);

            // The ordinal stays null when the key is missing or not an integer: "3" gives 3, while
            // "abc" or "" gives null.
            if (metadata.TryGetValue("DIMENSION_ORDINAL", out string sValue) && int.TryParse(sValue, out int iValue))
            {
                _ordinal = iValue;
            }

            _displayFolder = string.Empty;
        }

        /// <summary>
        /// Copies identity and ordinal from another instance but places it in newDisplayFolder.
        /// </summary>
        internal DimensionMetadata(DimensionMetadata source, string newDisplayFolder)
        {
            _uniqueName = source._uniqueName;
            _caption = source._caption;
            _displayFolder = newDisplayFolder;
            _ordinal = source._ordinal;
        }

        /// <summary>
        /// Lets a raw metadata row be used wherever a DimensionMetadata is expected.
        /// </summary>
        public static implicit operator DimensionMetadata(Dictionary<string, string> metadata)
        {
            return new DimensionMetadata(metadata);
        }
    }
}
