/*
 * Holds an immutable snapshot of one KPI row: name, caption, display folder and parent KPI name. A
 * missing caption falls back to the name, and the other missing values become empty strings.
 */
using System.Collections.Generic;

namespace TalmeVio.View
{
    public class KpiMetadata : IDisplayFolderedMetadata
    {
        private readonly string _name;
        private readonly string _caption;
        private readonly string _displayFolder;
        private readonly string _parentKpi;

        public string Name { get { return _name; } }
        public string Caption { get { return _caption; } }
        public string DisplayFolder { get { return _displayFolder; } }
        public string ParentKpi { get { return _parentKpi; } }

        internal KpiMetadata(Dictionary<string, string> metadata)
        {
            if (!metadata.TryGetValue("KPI_NAME", out _name))
            {
                _name = string.Empty;
            }

            // A KPI without a caption displays its name, or an empty string when the name is
            // missing too.
            if (!metadata.TryGetValue("KPI_CAPTION", out _caption))
            {
                _caption = _name;
            }

            // A null folder value is treated the same as a missing key.
            if (!metadata.TryGetValue("KPI_DISPLAY_FOLDER", out _displayFolder) || _displayFolder == null)
            {
                _displayFolder = string.Empty;
            }

            if (!metadata.TryGetValue("KPI_PARENT_KPI_NAME", out _parentKpi))
            {
                _parentKpi = string.Empty;
            }
        }

        public static implicit operator KpiMetadata(Dictionary<string, string> metadata)
        {
            return new KpiMetadata(metadata);
        }
    }
}
