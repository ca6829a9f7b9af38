using System.Collections.Generic;
using System.Drawing;
using static TalmeVio.Model.Borders;

namespace TalmeVio.Model
{
    /// <summary>
    /// One border line described by its colour, weight and style.
    /// </summary>
    public interface IBorder
    {
        /// <summary>
        /// The line colour.
        /// </summary>
        Color Color { get; set; }

        /// <summary>
        /// The line weight
        /// </summary>
        BorderWeights Weight { get; set; }

        /// <summary>
        /// The line style
        /// </summary>
        BorderStyles Style { get; set; }
    }

    /// <summary>
    /// The set of borders for a cell or range. Each border can be read through the indexer, and the
    /// write-only properties apply one value to all of them at once.
    /// </summary>
    public interface IBorders : IEnumerable<IBorder>
    {
        /// <summary>
        /// Gets border details for a specific border definition.
        /// </summary>
        /// <param name="border">Border position to get.</param>
        /// <returns>IBorder object with details  of border.</returns>
        IBorder this[BorderPositions border] { get; }

        /// <summary>
        /// Sets the Color of all borders
        /// </summary>
        Color Color { set; }

        /// <summary>
        /// Sets the Weight of all weights.
        /// </summary>
        BorderWeights Weight { set; }

        /// <summary>
        /// Sets the Style of all borders
        /// </summary>
        BorderStyles Style { set; }
    }
}
