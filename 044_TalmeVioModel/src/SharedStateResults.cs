using System.Collections.Generic;


namespace TalmeVio.Model
{
    /// <summary>
    /// Layout results shared between the cells of an in-cell chart.
    /// </summary>
    public class SharedStateResults
    {
        /// <summary>
        /// The internal fields are written and read only within this assembly. The arrays start out
        /// null until they are assigned.
        /// </summary>
        internal float LeftPadding;
        internal float[] LabelLeftPadding;
        internal float[] LabelWidth;
        internal bool[] DataLabelBold;

        /// <summary>
        /// Font size used in the cells.
        /// </summary>
        public float CellFontSize;

        internal bool HasLeftPadding
        {
            // Only a strictly positive padding counts. Zero, a negative value or NaN all give
            // false.
            get { return LeftPadding > 0f; }
        }

        /// <summary>
        /// Constructor for the shared state results.
        /// </summary>
        public SharedStateResults()
        {
        }
    }

    /// <summary>
    /// Shared state results for waterfall charts.
    /// </summary>
    public class SharedWaterfallStateResults : SharedStateResults
    {
        /// <summary>
        /// Sub total deltas by index.
        /// </summary>
        public Dictionary<int, double> SubTotalDeltas;

        /// <summary>
        /// Constructor for the shared waterfall state results.
        /// </summary>
        public SharedWaterfallStateResults()
        {
        }
    }
}
