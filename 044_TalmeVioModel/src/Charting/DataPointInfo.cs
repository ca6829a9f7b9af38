using System.Diagnostics;

namespace TalmeVio.Model.Charting
{
    /// <summary>
    /// Names a data point by its series name and its index in the series, so that it can be kept
    /// (for example as highlighted) while the chart's series are rebuilt.
    /// </summary>
    [DebuggerDisplay("{Series}[{Index}]")]
    public class DataPointInfo
    {
        public DataPointInfo(string series, int index)
        {
            Series = series;
            Index = index;
        }

        public string Series { get; private set; }

        public int Index { get; private set; }
    }
}
