using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.AnalysisServices.Mdx
{
    /// <summary>
    /// Mutable generation and writing state carried through MDX generation.
    /// </summary>
    internal class StateInfo
    {
        internal StateInfo()
        {
            Generation = new GenerationInfo();
            Writing = new WritingInfo();
        }

        /// <summary>
        /// Gets the generation state info.
        /// </summary>
        internal GenerationInfo Generation { get; private set; }

        /// <summary>
        /// Gets the writing state info.
        /// </summary>
        internal WritingInfo Writing { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether we're currently generating MDX for WITH Members
        /// </summary>
        /// <remarks>
        /// This state shouldn't be saved.
        /// </remarks>
        internal bool GeneratingMdxForWithMembers { get; set; }

        internal class GenerationInfo
        {
            internal GenerationInfo()
            {
                InGenerate = false;
                CurrentCrossJoin = new List<Dimension>();
            }

            /// <summary>
            /// Gets or sets the whether we're currently in a generate.
            /// </summary>
            public bool InGenerate { get; set; }

            /// <summary>
            /// Gets a stack of dimensions being cross joined.
            /// </summary>
            public List<Dimension> CurrentCrossJoin { get; private set; }

            /// <summary>
            /// Gets an enumeration of the dimensions being cross joined ignoring the
            /// inner most.
            /// </summary>
            public IEnumerable<Dimension> OuterCrossJoin => CurrentCrossJoin.Take(CurrentCrossJoin.Count - 1);
        }

        internal class WritingInfo
        {
            public WritingInfo()
            {
                InSubselect = false;
                // Invalid until an axis is being written.
                Axis = Axes.Unknown;
            }

            /// <summary>
            /// Gets or sets a value indicating whether we're currently in a query subselect.
            /// </summary>
            public bool InSubselect { get; set; }

            /// <summary>
            /// Gets or sets the axis we're currently writing.
            /// </summary>
            public Axes Axis { get; set; }
        }
    }
}
