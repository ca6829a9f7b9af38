/*
 * Holds an immutable snapshot of one measure row: name, caption, folder, description, measure
 * group and defining expression. A measure counts as calculated when its row carries a non-empty
 * EXPRESSION. Every string except Expression falls back to an empty string.
 */
using System.Collections.Generic;

namespace TalmeVio.View
{
    public class MeasureMetadata : IMeasureBaseMetadata, IDisplayFolderedMetadata
    {
        private readonly string _uniqueName;
        private readonly string _caption;
        private readonly string _displayFolder;
        private readonly string _description;
        private readonly string _measureGroup;
        private readonly bool? _isCalculated;
        private string _expression;

        public string UniqueName { get { return _uniqueName; } }
        public string Caption { get { return _caption; } }
        public string DisplayFolder { get { return _displayFolder; } }
        public string Description { get { return _description; } }
        public string MeasureGroup { get { return _measureGroup; } }
        public bool? IsCalculated { get { return _isCalculated; } }
        public string Expression { get { return _expression; } }

        internal MeasureMetadata(Dictionary<string, string> metadata)
        {
            if (!metadata.TryGetValue("MEASURE_UNIQUE_NAME", out _uniqueName))
            {
                _uniqueName = string.Empty;
            }

            if (!metadata.TryGetValue("MEASURE_CAPTION", out _caption))
            {
                _caption = string.Empty;
            }

            if (!metadata.TryGetValue("MEASURE_DISPLAY_FOLDER", out _displayFolder) || _displayFolder == null)
            {
                _displayFolder = string.Empty;
            }

            if (!metadata.TryGetValue("MEASUREGROUP_NAME", out _measureGroup))
            {
                _measureGroup = string.Empty;
            }

            // Unlike dimensions and hierarchies, a missing description becomes an empty string
            // rather than null.
            if (!metadata.TryGetValue("DESCRIPTION", out _description))
            {
                _description = string.Empty;
            }

            // Always true or false, never null: a missing, null or "" EXPRESSION gives false, and
            // any other text gives true.
            _isCalculated = metadata.TryGetValue("EXPRESSION", out var expression) && !string.IsNullOrEmpty(expression);
            // The raw expression is kept as is and may be null or empty.
            metadata.TryGetValue("EXPRESSION", out _expression);
        }

        public static implicit operator MeasureMetadata(Dictionary<string, string> metadata)
        {
            return new MeasureMetadata(metadata);
        }
    }
}
